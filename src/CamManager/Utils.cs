/*
 * Defines the status names reported over the network, the integer return codes, the command
 * prefixes of the text protocol and a file logger. LogToFile makes sure log/cam_controler.txt
 * exists relative to the working directory, then lets RotateLog move a file last written on an
 * earlier day to a dated name, and finally appends a timestamped line. Any failure is swallowed,
 * so logging never throws to its callers.
 */
using System;

namespace CamManager
{
    /// <summary>
    /// The names go over the wire through ToString, so renaming a member changes the replies that
    /// clients receive.
    /// </summary>
    public enum CameraStatus
    {
        RUNNING,
        STOPPED,
        ERROR,
        NO_SUCH_CAMERA
    }

    public class Utils
    {
        public const int RETURN_CODE_OK = 0;
        public const int RETURN_CODE_FAILED = 1;

        /// <summary>
        /// Every request must start with this header. The command constants below are matched
        /// against the text that follows it, and replies start with "ok:" or the wrong-protocol
        /// string.
        /// </summary>
        public const string NETWORK_COMMAND_HEADER = "cmd:";
        public const string NETWORK_COMMAND_CREATE = "create:";
        public const string NETWORK_COMMAND_CREATE_DIRECT = "create-direct:";
        public const string NETWORK_COMMAND_STOP = "stop:";
        public const string NETWORK_COMMAND_FOCUS = "focus:";
        public const string NETWORK_COMMAND_STATUS = "status:";
        public const string NETWORK_COMMAND_SHUT = "shutdown";
        public const string NETWORK_COMMAND_OK = "ok:";
        public const string NETWORK_COMMAND_WRONG_PROTO = "error:wrong protocol";

        public const string LOG_FILENAME = "cam_controler.txt";

        /// <summary>
        /// Compares the calendar day of the log's last write with today. If they differ, the log is
        /// copied to the base name followed by yesterday's year, month and day, appended as plain
        /// numbers with no separators or padding, and the original is deleted. The archive name
        /// always uses yesterday, whatever the last write date was. If that archive already exists,
        /// the current file is left in place and keeps growing.
        /// </summary>
        private static void RotateLog()
        {
            if (!System.IO.File.Exists("log/" + LOG_FILENAME))
            {
                return;
            }
            var now = DateTime.Now;
            try
            {
                //close the previous day log into a new file
                var lastWriteTime = System.IO.File.GetLastWriteTime("log/" + LOG_FILENAME);
                if (lastWriteTime.Year != now.Year || lastWriteTime.Month != now.Month || lastWriteTime.Day != now.Day)
                {//is written on a different day
                    var previousDay = now.AddDays(-1);
                    var previousDayLogName = "log/" + LOG_FILENAME.Replace(".txt", "") + previousDay.Year + previousDay.Month + previousDay.Day + ".txt";
                    if (!System.IO.File.Exists(previousDayLogName))
                    {//move
                        System.IO.File.Copy("log/" + LOG_FILENAME, previousDayLogName);
                        System.IO.File.Delete("log/" + LOG_FILENAME);
                    }
                }
            }
            catch(Exception e) { }
        }

        public static void LogToFile(string message)
        {
            try
            {
                if (!System.IO.Directory.Exists("log"))
                {
                    System.IO.Directory.CreateDirectory("log");
                }
                if (!System.IO.File.Exists("log/" + LOG_FILENAME))
                {
                    // Dispose releases the handle that File.Create returns, so the later copy and
                    // append can open the file.
                    System.IO.File.Create("log/" + LOG_FILENAME).Dispose();
                }
                // This may delete the log. AppendAllText below creates the file again when it is
                // missing.
                RotateLog();
                string msg = DateTime.Now.ToString();
                msg += " : " + message + "\r\n";
                System.IO.File.AppendAllText("log/" + LOG_FILENAME, msg);
            }
            catch { }
        }
    }
}
