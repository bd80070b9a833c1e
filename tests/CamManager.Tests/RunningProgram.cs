/*
 * Starts a copy of the built program under mono in a fresh temp folder, with a config file that
 * sets a free port, and waits until that port accepts connections. Tests then talk to the program
 * through Send, one connection per request. WaitFor, FreePort and Windows are static helpers for
 * polling, picking ports and counting X windows. Dispose kills the process if it is still running,
 * waits for it to exit and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CamManager.Tests
{
    // The built CamManager.exe in a folder of its own, on a port of its own, run by mono as users do.
    public class RunningProgram : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so Folder and Port are set by the
        /// time the files and config are written.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "cammanager-" + Guid.NewGuid());
        public readonly int Port = FreePort();
        public readonly Process Process;

        public RunningProgram()
        {
            Directory.CreateDirectory(Folder);
            foreach (string file in new[] { "CamManager.exe", "Stubs.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(Folder, file));
            }
            File.WriteAllText(Path.Combine(Folder, "CamManager.exe.config"),
                "<configuration><appSettings><add key=\"port\" value=\"" + Port + "\" /></appSettings></configuration>");
            Process = Process.Start(new ProcessStartInfo("mono", "CamManager.exe") { WorkingDirectory = Folder, UseShellExecute = false });
            Assert.True(WaitFor(Listens), "the program does not listen on its port");
        }

        private bool Listens()
        {
            try
            {
                // Each probe opens a real connection and closes it at once, so the program sees
                // empty requests while the constructor waits.
                new TcpClient("127.0.0.1", Port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Each request uses its own connection. ReadToEnd returns once the program closes the
        /// connection, and a read that waits more than 20 seconds fails.
        /// </summary>
        public string Send(string request)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", Port))
            {
                client.ReceiveTimeout = 20000;
                byte[] bytes = Encoding.UTF8.GetBytes(request);
                client.GetStream().Write(bytes, 0, bytes.Length);
                return new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEnd();
            }
        }

        public static bool WaitFor(Func<bool> condition)
        {
            // Up to 150 checks, with a 100 ms sleep after each failed one, so a condition gets
            // about 15 seconds.
            for (int i = 0; i < 150; i++, Thread.Sleep(100))
            {
                if (condition())
                {
                    return true;
                }
            }
            return false;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // How many windows on the display have this title, as xwininfo lists them.
        public static int Windows(string title)
        {
            Process xwininfo = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true });
            string tree = xwininfo.StandardOutput.ReadToEnd();
            xwininfo.WaitForExit();
            string needle = "\"" + title + "\"";
            // Counts the quoted title by how much the tree shrinks when it is removed. Two matches
            // of a 7-character needle shorten the tree by 14, and 14 / 7 = 2. The quotes keep
            // "Limit1 / url" from matching inside "Limit10 / url".
            return (tree.Length - tree.Replace(needle, "").Length) / needle.Length;
        }

        public void Dispose()
        {
            if (!Process.HasExited)
            {
                Process.Kill();
            }
            // Waiting for exit, even after a kill, makes sure the process is gone before its
            // folder is deleted.
            Process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
