// Stand-in for the Vlc.DotNet player control (Vlc.DotNet.Forms and Vlc.DotNet.Core), which NuGet
// does not serve here and whose libvlc can't play RTSP on this machine. It decodes and draws no
// video: Play() only opens a TCP connection to the host and port of the media's address, so a
// camera that answers plays and one that doesn't raises an error in the Log event.
using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Vlc.DotNet.Core;
using Vlc.DotNet.Core.Interops.Signatures;

namespace Vlc.DotNet.Core.Interops.Signatures
{
    public enum MediaStates
    {
        NothingSpecial,
        Opening,
        Playing,
        Stopped,
        Error
    }
}

namespace Vlc.DotNet.Core
{
    public enum VlcLogLevel
    {
        Error
    }

    public class VlcMediaPlayerLogEventArgs : EventArgs
    {
        public VlcMediaPlayerLogEventArgs(VlcLogLevel level, string message)
        {
            Level = level;
            Message = message;
        }

        public VlcLogLevel Level { get; private set; }
        public string Message { get; private set; }
    }
}

namespace Vlc.DotNet.Forms
{
    public class VlcControl : Control, ISupportInitialize
    {
        private const int DEFAULT_RTSP_PORT = 554;
        private readonly object connectionLock = new object();
        private TcpClient connection;
        private string media;

        public int Spu { get; set; }
        public string[] VlcMediaplayerOptions { get; set; }
        public System.IO.DirectoryInfo VlcLibDirectory { get; set; }
        public MediaStates State { get; private set; }

        public bool IsPlaying
        {
            get { return State == MediaStates.Playing; }
        }

        public event EventHandler<VlcMediaPlayerLogEventArgs> Log;

        public void BeginInit()
        {
        }

        /// <summary>
        /// Empty here, so VlcLibDirectory and VlcMediaplayerOptions are never read and no libvlc is
        /// loaded, unlike the Vlc.DotNet control, whose EndInit builds its media player from them
        /// and throws when no library folder is set.
        /// </summary>
        public void EndInit()
        {
        }

        public void SetMedia(string mrl)
        {
            media = mrl;
        }

        public void Play()
        {
            TcpClient client = new TcpClient();
            Stop();
            lock (connectionLock)
            {
                connection = client;
                State = MediaStates.Opening;
            }
            string mrl = media;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    Uri uri = new Uri(mrl);
                    client.Connect(uri.Host, uri.Port < 0 ? DEFAULT_RTSP_PORT : uri.Port);
                    SetStateOf(client, MediaStates.Playing);
                }
                catch (Exception e)
                {
                    if (SetStateOf(client, MediaStates.Error) && Log != null)
                    {
                        Log(this, new VlcMediaPlayerLogEventArgs(VlcLogLevel.Error, e.Message));
                    }
                }
            });
        }

        public void Stop()
        {
            lock (connectionLock)
            {
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
                State = MediaStates.Stopped;
            }
        }

        private bool SetStateOf(TcpClient client, MediaStates state)
        {
            lock (connectionLock)
            {
                if (client != connection)
                {
                    return false;
                }
                State = state;
                return true;
            }
        }
    }
}
