/*
 * Plain fields that carry one camera request from the network command parser to
 * MainForm.EnqueueCamera.
 */
using System;

namespace CamManager.model
{
    public class CameraDTO
    {
        public Guid id;
        public string name;
        public string username;
        public string password;
        public string url;
    }
}
