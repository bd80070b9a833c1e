/*
 * Shows one camera's RTSP stream in a VlcControl that the constructor builds in code. Playback
 * first starts one second after construction, from a System.Timers.Timer whose Elapsed runs on a
 * thread-pool thread. vlcControl_Log keeps the latest VLC error in errorLog. TimerLoading_Tick, on
 * the UI timer, shows a loading label while the stream opens, restarts the stream when an error is
 * recorded, and shows an error label once the restarts are used up. Closing works together with
 * MainForm: the first close only stops playback and sets HasCloseRequest, and the later Close from
 * DequeueCamera finishes it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Timers;
using System.Windows.Forms;
using Vlc.DotNet.Core;
using Vlc.DotNet.Core.Interops.Signatures;
using Vlc.DotNet.Forms;
using Timer = System.Windows.Forms.Timer;

namespace CamManager.player
{
    public partial class PlayerForm : Form
    {
        private const string PROTO_RTSP = "rtsp://";
        private const int TIMER_INITIAL_DELAY_MS = 1000;
        /// <summary>
        /// Limits restarts over the whole life of the form. playRTSErrorCounter is set to zero only
        /// in the constructor.
        /// </summary>
        private const int STREAM_PLAY_RETRY_ATTEMPTS = 5;
        private bool isShown = false;
        /// <summary>
        /// Set by a user's first close attempt, or by MainForm before it calls Close. While this is
        /// false, PlayerForm_FormClosing cancels the close.
        /// </summary>
        private bool hasCloseRequest = false;

        private Guid cameraId;
        private string cameraUrl;
        private string rtspUsername;
        private string rtspPassword;
        private string cameraName;
        private System.Timers.Timer loadVideoTimer;

        private string errorLog;
        private int playRTSErrorCounter;

        public Guid CameraID
        {
            get { return cameraId; }
            set { cameraId = value; }
        }

        public string CameraUrl
        {
            get { return cameraUrl; }
            set { cameraUrl = value; }
        }

        public string Username
        {
            get { return rtspUsername; }
            set { rtspUsername = value; }
        }

        public string Password
        {
            get { return rtspPassword; }
            set { rtspPassword = value; }
        }

        public string CameraName
        {
            get { return cameraName; }
            set { cameraName = value; }
        }

        public bool IsShown
        {
            get { return isShown; }
            set { isShown = value; }
        }

        /// <summary>
        /// MainForm.MaintainChildClose polls this every 100 ms to find windows that are waiting to
        /// be removed.
        /// </summary>
        public bool HasCloseRequest
        {
            get { return hasCloseRequest; }
            set { hasCloseRequest = value; }
        }

        /// <summary>
        /// Read-only. It is reset to "" before each restart, so readers see it empty between
        /// retries.
        /// </summary>
        public string ErrorLog
        {
            get { return errorLog; }
        }

        bool IsReadyToPlay()
        {
            return !String.IsNullOrEmpty(CameraUrl);
        }

        string FormPlayRequest()
        {
            string request = PROTO_RTSP;
            string url = CameraUrl;
            if (url.StartsWith(PROTO_RTSP))
                url = url.Substring(PROTO_RTSP.Length);
            if (!string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password))
            {
                request = request + Username + ":" + Password + "@";
                
            }
            request += url;
            Utils.LogToFile("Will now play " + CameraUrl + "\r\n");

            return request;
        }

        /// <summary>
        /// AutoReset is true by default, so TimerElapsed stops the timer to make Play run only
        /// once.
        /// </summary>
        private void SetupTimer()
        {
            loadVideoTimer = new System.Timers.Timer(TIMER_INITIAL_DELAY_MS);
            loadVideoTimer.Elapsed += TimerElapsed;
            loadVideoTimer.Start();
        }

        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            loadVideoTimer.Stop();
            Play();
        }

        /// <summary>
        /// Stops any current playback, then sets the new media and plays it. The result is
        /// RETURN_CODE_OK only when the URL is non-empty and the VLC calls did not throw; an empty
        /// URL or an exception gives RETURN_CODE_FAILED.
        /// </summary>
        int Play()
        {
            try
            {
                if (IsReadyToPlay())
                {
                    if (vlcControl.IsPlaying)
                    {
                        vlcControl.Stop();
                    }
                    vlcControl.SetMedia(this.FormPlayRequest());
                    vlcControl.Play();
                    return Utils.RETURN_CODE_OK;
                }
            }
            catch (Exception ex)
            {
                Utils.LogToFile(ex.Message + "\r\n" + ex.StackTrace);
            }

            return Utils.RETURN_CODE_FAILED;
        }

        int Stop()
        {
            try
            {
                if (vlcControl.IsPlaying)
                {
                    vlcControl.Stop();
                }
                return Utils.RETURN_CODE_OK;
            }
            catch (Exception ex)
            {
                Utils.LogToFile(ex.Message + "\r\n" + ex.StackTrace);
            }
            return Utils.RETURN_CODE_FAILED;
        }

        /// <summary>
        /// vlcControl is declared in the designer file but created here. The library directory and
        /// options are set between BeginInit and EndInit. The native library folder is chosen by
        /// operating-system bitness: "libs" on a 64-bit system, otherwise "libs32". Exceptions are
        /// logged and the constructor returns normally.
        /// </summary>
        public PlayerForm(Guid id, string name, string url, string uname, string pwd)
        {
            try
            {
                this.InitializeComponent();

                vlcControl = new VlcControl();
                vlcControl.BeginInit();

                vlcControl.BackColor = System.Drawing.Color.Black;
                vlcControl.Spu = -1;
                vlcControl.Name = "vlcControl";
                vlcControl.Location = new System.Drawing.Point(0, 0);
                vlcControl.Text = "vlcControl";
                vlcControl.Dock = System.Windows.Forms.DockStyle.Fill;
                vlcControl.MinimumSize = new System.Drawing.Size(480, 320);
                vlcControl.Margin = new System.Windows.Forms.Padding(3);

                vlcControl.VlcMediaplayerOptions = new string[] { "--autoscale", "--no-plugins-scan", "--high-priority" };
                vlcControl.Log += vlcControl_Log;
                vlcControl.VlcLibDirectory = Environment.Is64BitOperatingSystem ? new System.IO.DirectoryInfo("libs") : new System.IO.DirectoryInfo("libs32");
                vlcControl.EndInit();
                Controls.Add(vlcControl);

                //neccessary info
                cameraId = id;
                cameraName = name;
                rtspUsername = uname;
                rtspPassword = pwd;
                cameraUrl = url;

                //play stream delayed by a second
                SetupTimer();

                //setup info for player
                Text = name + " / " + url;

                playRTSErrorCounter = 0;
            }
            catch(Exception e)
            {
                Utils.LogToFile(e.Message + "\r\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Stop runs on every close attempt. The first attempt is cancelled and only raises the
        /// flag, and the next Close, normally from MainForm.DequeueCamera, goes through.
        /// </summary>
        private void PlayerForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            Stop();
            if (!hasCloseRequest)
            {
                hasCloseRequest = true;
                e.Cancel = true;
            }
        }

        /// <summary>
        /// RequestFocus can make a player topmost, and minimizing drops that so the window does not
        /// stay above others when restored by hand.
        /// </summary>
        private void PlayerForm_Resize(object sender, EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.TopMost = false;
            }
        }

        /// <summary>
        /// The designer enables this Forms timer without setting Interval, so it ticks on the UI
        /// thread at the default 100 ms. Example: an error is logged, so the next tick stops
        /// playback, clears errorLog, plays again and raises the counter to 1. After the fifth
        /// restart, a further error stays in errorLog and the label is shown, with its text set
        /// only the first time.
        /// </summary>
        private void TimerLoading_Tick(object sender, EventArgs e)
        {
            if (vlcControl.State == MediaStates.Opening)
            {
                labelLoading.Visible = true;
            }
            else
            {
                labelLoading.Visible = false;
            }
            if (playRTSErrorCounter < STREAM_PLAY_RETRY_ATTEMPTS)
            {
                if (!String.IsNullOrEmpty(errorLog))
                {
                    Stop();
                    errorLog = "";
                    Play();
                    playRTSErrorCounter++;
                    return;
                }
            }
            if (!String.IsNullOrEmpty(errorLog))//show the error only after unsuccessful retries
            {
                if (!labelError.Visible)
                {
                    labelError.Visible = true;
                    labelError.Text = "Error playing stream from camera " + Text;
                }               
            }
        }

        private void vlcControl_Click(object sender, EventArgs e)
        {
        }

        private void vlcControl_DoubleClick(object sender, EventArgs e)
        {
            vlcControl_Click(sender, e);
        }

        /// <summary>
        /// The level is matched by its name, ignoring case, and messages containing "buffer
        /// deadlock prevented" are skipped. Each later error overwrites errorLog.
        /// </summary>
        private void vlcControl_Log(object sender, VlcMediaPlayerLogEventArgs e)
        {
            if (e.Level.ToString().ToLower().Equals("error"))
            {
                if (!e.Message.Contains("buffer deadlock prevented"))
                {
                    errorLog = e.Message;
                    Utils.LogToFile(this.Text + "\r\n" + errorLog);
                }
            }
        }
    }
}
