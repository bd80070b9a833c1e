/*
 * Hosts a hidden window whose thread owns up to ten camera player windows that are opened and
 * controlled by network commands. The constructor captures this thread's Dispatcher in the static
 * dsp and then starts two background threads: one runs the socket listener, and the other polls
 * every 100 ms for players that asked to close. Most public methods pass their work through
 * dsp.Invoke, which runs it on the form's thread and blocks the caller until it finishes.
 * RequestStatus instead reads the list on the caller's thread. Every later access to camerasQueue
 * happens under queueLock. Closing a player takes two steps: the player only raises
 * HasCloseRequest, and MaintainChildClose then calls DequeueCamera to remove it and really close
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Windows.Threading;
using CamManager.model;
using CamManager.network;
using CamManager.player;

namespace CamManager
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The limit is compared with == against camerasQueue.Count just before each add, so the
        /// list stays at or below ten entries. Index 0 is the oldest entry because new players are
        /// appended.
        /// </summary>
        private const int MAX_CAMERAS_IN_QUEUE = 10; //when the limit is reached, the oldest stream is closed
        /// <summary>
        /// Controls the loop in MaintainChildClose. It is volatile so that the polling thread sees
        /// StopThreads clear it.
        /// </summary>
        private volatile bool isThreadWorking = false;

        private Thread serverListenerThread;
        private Thread childCloseListenerThread;
        /// <summary>
        /// Player windows in the order they were opened. Eviction always takes index 0.
        /// </summary>
        private List<PlayerForm> camerasQueue;

        private volatile object queueLock;

        /// <summary>
        /// The Dispatcher of the thread that built this form. It is static and set in the
        /// constructor, so it holds the most recently constructed MainForm's thread.
        /// </summary>
        public static Dispatcher dsp;

        public MainForm()
        {
            InitializeComponent();

            queueLock = new object();
            camerasQueue = new List<PlayerForm>();

            // This must be assigned before either thread starts, because both threads reach dsp
            // through the listener's command handlers and MaintainChildClose.
            dsp = Dispatcher.CurrentDispatcher;
            serverListenerThread = new Thread(() =>
            {
                // Background threads do not keep the process alive, so the process can end once
                // Application.Run returns, even though the listener loop never exits on its own.
                Thread.CurrentThread.IsBackground = true;
                AsynchronousSocketListener.StartListening();
            });

            childCloseListenerThread = new Thread(() =>
            {
                Thread.CurrentThread.IsBackground = true;
                MaintainChildClose();
            });

            // The flag is set before Start so that the poller's while check is true on its first
            // pass.
            isThreadWorking = true;
            serverListenerThread.Start();
            childCloseListenerThread.Start();
        }


        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Every visibility change is immediately reverted. The form therefore stays hidden and
            // only provides the thread and message loop that player windows are created on.
            Visible = false;
            return;
        }

        /// <summary>
        /// Opens a player for cam unless a player with the same id is already in the list, in which
        /// case nothing happens and the window is not refocused. When ten players are open, the
        /// oldest one is closed first, so an eleventh request still leaves ten. Exceptions are
        /// logged and not rethrown, so the network reply stays "ok:".
        /// </summary>
        public void EnqueueCamera(CameraDTO cam)
        {
            try
            {
                dsp.Invoke(DispatcherPriority.Normal, (Action)delegate
                {
                    try
                    {
                        bool found = false;
                        lock (queueLock)
                        {
                            for (int i = 0; i < camerasQueue.Count; i++)
                            {
                                if (camerasQueue.ElementAt(i).CameraID.Equals(cam.id))
                                {
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                            {
                                if (MAX_CAMERAS_IN_QUEUE == camerasQueue.Count)
                                {
                                    try
                                    {
                                        PlayerForm f = camerasQueue.ElementAt(0);
                                        camerasQueue.Remove(f);
                                        // The flag must be set before Close. Otherwise
                                        // PlayerForm_FormClosing cancels the close and only raises
                                        // the flag.
                                        f.HasCloseRequest = true;
                                        f.Close();
                                    }
                                    catch (Exception ex)
                                    {
                                        Utils.LogToFile(ex.Message + "\r\n" + ex.StackTrace);
                                    }
                                }

                                // Playback is delayed by the player's own one-second timer, so
                                // Show returns before the stream starts opening.
                                PlayerForm pf = new PlayerForm(cam.id, cam.name, cam.url, cam.username, cam.password);
                                pf.Show();
                                // RequestStatus reports STOPPED for a player while this is false.
                                pf.IsShown = true;
                                camerasQueue.Add(pf);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.LogToFile(ex.Message + "\r\n" + ex.StackTrace);
                    }
                });
            }
            catch (Exception ex)
            {
                Utils.LogToFile(ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Removes the first player whose CameraID matches and closes it for good. An unknown id
        /// changes nothing. This is reached from the stop command and from MaintainChildClose when
        /// a user has closed a window.
        /// </summary>
        public void DequeueCamera(Guid id)
        {
            dsp.Invoke(DispatcherPriority.Normal, (Action)delegate
            {
                try
                {
                    lock (queueLock)
                    {
                        for (int i = 0; i < camerasQueue.Count; i++)
                        {
                            PlayerForm pf = camerasQueue.ElementAt(i);
                            if (pf.CameraID.Equals(id))
                            {
                                camerasQueue.Remove(pf);
                                // For a window the user closed, the flag is already true, so this
                                // second Close passes PlayerForm_FormClosing without being
                                // cancelled.
                                pf.HasCloseRequest = true;
                                pf.Close();
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogToFile(ex.Message + "\r\n" + ex.StackTrace);
                }
            });
        }

        /// <summary>
        /// Clears TopMost on every player first, then restores the matching one from minimized,
        /// makes it topmost and gives it focus. Clearing first leaves at most one player topmost.
        /// An unknown id leaves all players non-topmost.
        /// </summary>
        public void RequestFocus(Guid id)
        {
            dsp.Invoke(DispatcherPriority.Normal, (Action)delegate
            {
                try
                {
                    int i;
                    lock (queueLock)
                    {
                        for (i = 0; i < camerasQueue.Count; i++)
                        {
                            camerasQueue.ElementAt(i).TopMost = false;
                        }
                        for (i = 0; i < camerasQueue.Count; i++)
                        {
                            PlayerForm pf = camerasQueue.ElementAt(i);
                            if (pf.CameraID.Equals(id))
                            {
                                pf.WindowState = FormWindowState.Normal;
                                pf.TopMost = true;
                                pf.Focus();
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogToFile(ex.Message + "\r\n" + ex.StackTrace);
                }
            });
        }

        /// <summary>
        /// Runs on the calling socket thread, not through dsp. The result is an enum name: RUNNING
        /// for a shown player with no error text, "ERROR:" plus the last VLC error while that text
        /// is set, STOPPED for a player not shown, and NO_SUCH_CAMERA when no player matches or an
        /// exception occurs. PlayerForm clears ErrorLog before each restart, so the status can
        /// return to RUNNING between retries.
        /// </summary>
        public string RequestStatus(Guid id)
        {
            PlayerForm pf = null;

            try
            {
                lock (queueLock)
                {
                    for (int i = 0; i < camerasQueue.Count; i++)
                    {
                        if (camerasQueue.ElementAt(i).CameraID.Equals(id))
                        {
                            pf = camerasQueue.ElementAt(i);
                            if (pf.IsShown)
                            {
                                if (string.IsNullOrEmpty(pf.ErrorLog))
                                {
                                    return CameraStatus.RUNNING.ToString();
                                }
                                else
                                {
                                    return CameraStatus.ERROR.ToString() + ":" + pf.ErrorLog;
                                }
                            }
                            else
                            {
                                return CameraStatus.STOPPED.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utils.LogToFile(e.Message + "\r\n" + e.StackTrace);
            }

            return CameraStatus.NO_SUCH_CAMERA.ToString();
        }

        public void StopAll()
        {
            dsp.Invoke(DispatcherPriority.Normal, (Action)delegate
            {
                try
                {
                    lock (queueLock)
                    {
                        // The loop walks from the last index down, so each Remove leaves the
                        // indices still to be visited unchanged.
                        for (int i = camerasQueue.Count - 1; i >= 0; i--)
                        {
                            PlayerForm pf = camerasQueue.ElementAt(i);
                            camerasQueue.Remove(pf);
                            pf.Close();
                        }
                    }
                    // Closing the main form raises MainForm_FormClosing, which runs StopThreads,
                    // and it ends Application.Run in Program.Main.
                    Close();
                }
                catch (Exception e)
                {
                    Utils.LogToFile(e.Message + "\r\n" + e.StackTrace);
                }
            });
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            StopThreads();
        }

        /// <summary>
        /// Clearing isThreadWorking ends MaintainChildClose after its current pass. The listener
        /// loop does not read the flag, and Join(200) returns after at most 200 ms either way.
        /// Exceptions are discarded.
        /// </summary>
        private void StopThreads()
        {
            try
            {
                if (isThreadWorking)
                {
                    isThreadWorking = false;
                    serverListenerThread.Join(200);
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Every 100 ms it finds, on the form's thread, the first player whose HasCloseRequest is
        /// set and passes that player's id to DequeueCamera, which removes and closes it. Only one
        /// player is handled per pass, so several pending closes take several passes. The id is
        /// copied out and the lock is released before DequeueCamera, which takes queueLock again.
        /// </summary>
        private void MaintainChildClose()
        {
            while (isThreadWorking)
            {
                dsp.Invoke(DispatcherPriority.Normal, (Action)delegate
                {
                    try
                    {
                        Guid camGuid = Guid.Empty;
                        lock (queueLock)
                        {
                            for (int i = 0; i < camerasQueue.Count; i++)
                            {
                                if (camerasQueue.ElementAt(i).HasCloseRequest == true)
                                {
                                    camGuid = camerasQueue.ElementAt(i).CameraID;
                                    break;
                                }
                            }
                        }

                        if (Guid.Empty != camGuid)
                        {
                            DequeueCamera(camGuid);
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.LogToFile(ex.Message + "\r\n" + ex.StackTrace);
                    }
                });

                // This sleep sets how long a window the user closed stays open after playback has
                // stopped.
                Thread.Sleep(100);
            }
        }
    }
}
