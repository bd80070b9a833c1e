/*
 * These tests drive a separately running CamManager over TCP with text requests of the form
 * "cmd:...~" and check three things: the answers, the window titles on the X display, and whether
 * the player connected to a fake camera. Camera is a loopback listener whose Reached accepts one
 * player connection per call. JobTests share one RunningProgram through the xUnit class fixture,
 * so each test makes its ids from new Guids and stops every camera it opens. ShutdownTest starts a
 * program of its own, since shutdown ends that process. LogTest calls Utils.LogToFile inside the
 * test process after changing the current directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CamManager.Tests
{
    // A camera that answers: a TCP listener on 127.0.0.1 that takes each player's connection.
    public class Camera : IDisposable
    {
        /// <summary>
        /// Port 0 passed to the constructor lets the system pick a free port, which Port then reads
        /// back from the bound endpoint.
        /// </summary>
        private readonly TcpListener listener;
        /// <summary>
        /// Accepted connections are kept so that Released can inspect them and Dispose can close
        /// them.
        /// </summary>
        private readonly List<TcpClient> players = new List<TcpClient>();

        public Camera(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public bool Reached()
        {
            // Polls for up to about 15 seconds. Each call accepts exactly one pending connection,
            // so a camera reached by eleven players needs eleven calls.
            if (!RunningProgram.WaitFor(listener.Pending))
            {
                return false;
            }
            players.Add(listener.AcceptTcpClient());
            return true;
        }

        // Whether every player that reached the camera has closed its connection.
        public bool Released()
        {
            // Poll with SelectRead is true when data is waiting or the peer has closed, and
            // Available == 0 rules out data, so both together mean closed. The check runs once
            // with no waiting, and an empty list gives true.
            return players.TrueForAll(player => player.Client.Poll(0, SelectMode.SelectRead) && player.Available == 0);
        }

        public void Dispose()
        {
            players.ForEach(player => player.Close());
            listener.Stop();
        }
    }

    public class JobTests : IClassFixture<RunningProgram>
    {
        private readonly RunningProgram program;

        /// <summary>
        /// The fixture is created once for the class and passed to every test, so cameras left open
        /// by one test would still be open in the next.
        /// </summary>
        public JobTests(RunningProgram program)
        {
            this.program = program;
        }

        // Sends a create whose {0} is a new id and {1} the camera's port; the player must reach the camera.
        private string Open(string request, Camera camera)
        {
            // The create must answer "ok:<id>~". The player must then connect to the camera before
            // status is asked, and status must report RUNNING.
            string id = Guid.NewGuid().ToString();
            Assert.Equal("ok:" + id + "~", program.Send(string.Format(request, id, camera.Port)));
            Assert.True(camera.Reached(), "the player did not reach the camera");
            Assert.Equal("ok:RUNNING~", program.Send("cmd:status:" + id + "~"));
            return id;
        }

        private void Stop(string id)
        {
            Assert.Equal("ok:" + id + "~", program.Send("cmd:stop:" + id + "~"));
        }

        [Fact]
        public void CreateDirectOpensAWindowOnTheWholeUrl()
        {
            using (Camera camera = new Camera())
            {
                string id = Open("cmd:create-direct:{0}:Direct:rtsp://127.0.0.1:{1}/cam~", camera);
                // Windows count exact titles of the form "<name> / <url>", so a count of 1 shows
                // that the whole URL reached the title.
                Assert.Equal(1, RunningProgram.Windows("Direct / rtsp://127.0.0.1:" + camera.Port + "/cam"));
                Stop(id);
            }
        }

        [Fact]
        public void CreateWithLoginPlaysTheCamera()
        {
            using (Camera camera = new Camera())
            {
                // A login create has the fields id, name, user, password and host:port/path, with
                // no scheme.
                Stop(Open("cmd:create:{0}:Login:user:secret:127.0.0.1:{1}/live~", camera));
            }
            // An address without a port, given with its scheme, is played on RTSP's own port.
            using (Camera camera = new Camera(554))
            {
                Stop(Open("cmd:create:{0}:Login:user:secret:rtsp://127.0.0.1/live~", camera));
            }
        }

        [Fact]
        public void CreateWithoutLoginPlaysTheCamera()
        {
            using (Camera camera = new Camera())
            {
                Stop(Open("cmd:create:{0}:Plain:127.0.0.1:{1}/live~", camera));
            }
        }

        [Fact]
        public void ACreateOfAnOpenIdOpensNoSecondWindow()
        {
            using (Camera camera = new Camera())
            {
                string create = "cmd:create-direct:{0}:Once:rtsp://127.0.0.1:{1}/cam~";
                string id = Open(create, camera);
                // Repeating a create with an id that is already open still answers "ok:<id>~", but
                // the window count below stays at 1.
                Assert.Equal("ok:" + id + "~", program.Send(string.Format(create, id, camera.Port)));
                Assert.Equal(1, RunningProgram.Windows("Once / rtsp://127.0.0.1:" + camera.Port + "/cam"));
                Stop(id);
            }
        }

        [Fact]
        public void TheEleventhCameraClosesTheOldest()
        {
            using (Camera camera = new Camera())
            {
                List<string> ids = new List<string>();
                // i runs from 0 to 10, which opens 11 cameras on the same listener.
                for (int i = 0; i <= 10; i++)
                {
                    ids.Add(Open("cmd:create-direct:{0}:Limit" + i + ":rtsp://127.0.0.1:{1}/cam~", camera));
                }
                // After the eleventh open, the first id is unknown. GetRange(1, 10) then stops ids
                // 1 through 10, the ones still open.
                Assert.Equal("ok:NO_SUCH_CAMERA~", program.Send("cmd:status:" + ids[0] + "~"));
                // The window closes some time after the answer, so the count is polled until it
                // reaches zero.
                Assert.True(RunningProgram.WaitFor(() => RunningProgram.Windows("Limit0 / rtsp://127.0.0.1:" + camera.Port + "/cam") == 0),
                    "the oldest window stays on the screen");
                ids.GetRange(1, 10).ForEach(Stop);
            }
        }

        [Fact]
        public void StopClosesTheWindow()
        {
            using (Camera camera = new Camera())
            {
                string id = Open("cmd:create-direct:{0}:Stopped:rtsp://127.0.0.1:{1}/cam~", camera);
                Stop(id);
                Assert.Equal("ok:NO_SUCH_CAMERA~", program.Send("cmd:status:" + id + "~"));
                Assert.True(RunningProgram.WaitFor(() => RunningProgram.Windows("Stopped / rtsp://127.0.0.1:" + camera.Port + "/cam") == 0),
                    "the window stays on the screen");
            }
        }

        [Fact]
        public void FocusAnswersWithTheId()
        {
            using (Camera camera = new Camera())
            {
                string id = Open("cmd:create-direct:{0}:Focused:rtsp://127.0.0.1:{1}/cam~", camera);
                Assert.Equal("ok:" + id + "~", program.Send("cmd:focus:" + id + "~"));
                Stop(id);
            }
        }

        [Fact]
        public void StatusTellsTheErrorAfterTheRetriesAndNoSuchCamera()
        {
            string id = Guid.NewGuid().ToString();
            // FreePort gives a port whose listener has just stopped, so the player's connection is
            // refused and it ends in its error state.
            string url = "rtsp://127.0.0.1:" + RunningProgram.FreePort() + "/cam";
            Assert.Equal("ok:" + id + "~", program.Send("cmd:create-direct:" + id + ":Dead:" + url + "~"));
            Assert.True(RunningProgram.WaitFor(() => RunningProgram.Windows("Error playing stream from camera Dead / " + url) == 1),
                "the player shows no error");
            // After the error, the status answer starts with this exact text.
            Assert.StartsWith("error:wrong protocolERROR:", program.Send("cmd:status:" + id + "~"));
            Stop(id);
            Assert.Equal("ok:NO_SUCH_CAMERA~", program.Send("cmd:status:" + id + "~"));
        }

        [Fact]
        public void AWrongRequestIsRefused()
        {
            // Four requests are refused in turn: one missing the "cmd:" header, an unknown verb, a
            // create with too few fields and a create-direct with too few fields.
            Assert.Equal("error:wrong protocol~", program.Send("create-direct:" + Guid.NewGuid() + ":No header:rtsp://127.0.0.1:1/cam~"));
            Assert.Equal("error:wrong protocol~", program.Send("cmd:play:" + Guid.NewGuid() + "~"));
            Assert.Equal("error:wrong protocol~", program.Send("cmd:create:" + Guid.NewGuid() + ":Few:127.0.0.1~"));
            Assert.Equal("error:wrong protocol~", program.Send("cmd:create-direct:" + Guid.NewGuid() + ":Few~"));
            // For an id that is not a Guid, the program closes the connection without writing, so
            // ReadToEnd gives an empty string.
            Assert.Equal("", program.Send("cmd:stop:not-a-guid~"));
        }
    }

    public class ShutdownTest
    {
        [Fact]
        public void ShutdownAnswersThenTheProgramExits()
        {
            using (RunningProgram program = new RunningProgram())
            using (Camera camera = new Camera())
            {
                for (int i = 0; i < 2; i++)
                {
                    // The create answers are not checked here; both players are only required to
                    // reach the one camera.
                    program.Send("cmd:create-direct:" + Guid.NewGuid() + ":Shut" + i + ":rtsp://127.0.0.1:" + camera.Port + "/cam~");
                    Assert.True(camera.Reached(), "the player did not reach the camera");
                }
                Assert.Equal("ok:~", program.Send("cmd:shutdown~"));
                // Checked right after the shutdown answer, with no waiting, so both player
                // connections must already be closed by then.
                Assert.True(camera.Released(), "a player goes on playing");
                Assert.True(program.Process.WaitForExit(10000), "the program goes on");
                // "cmd:shutdown~" is 13 UTF-8 bytes (4 for "cmd:", 8 for "shutdown" and 1 for
                // "~"), so the log records that request being read.
                Assert.Contains("Read 13 bytes from socket.", File.ReadAllText(Path.Combine(program.Folder, "log", "cam_controler.txt")));
            }
        }
    }

    public class LogTest
    {
        [Fact]
        public void ALogOfAnEarlierDayMovesToYesterdaysName()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cammanager-log-" + Guid.NewGuid());
            string log = Path.Combine(folder, "log", "cam_controler.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            File.WriteAllText(log, "earlier day\r\n");
            // Backdating the file by three days makes it belong to an earlier day. The test then
            // expects it to be renamed with yesterday's date anyway.
            File.SetLastWriteTime(log, DateTime.Now.AddDays(-3));
            string workingDirectory = Environment.CurrentDirectory;
            // LogToFile writes under the current directory's log folder, so the current directory
            // is pointed at the temp folder and restored in finally.
            Environment.CurrentDirectory = folder;
            try
            {
                Utils.LogToFile("today");
            }
            finally
            {
                Environment.CurrentDirectory = workingDirectory;
            }
            DateTime yesterday = DateTime.Now.AddDays(-1);
            // The name joins year, month and day with no zero padding, so month 3 gives "3", not
            // "03".
            string moved = Path.Combine(folder, "log", "cam_controler" + yesterday.Year + yesterday.Month + yesterday.Day + ".txt");
            Assert.Equal("earlier day\r\n", File.ReadAllText(moved));
            Assert.EndsWith(" : today\r\n", File.ReadAllText(log));
            Assert.DoesNotContain("earlier day", File.ReadAllText(log));
            // The folder is only deleted when every assert above has passed.
            Directory.Delete(folder, true);
        }
    }
}
