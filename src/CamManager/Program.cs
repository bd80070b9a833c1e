using System;
using System.Diagnostics;
using System.Windows.Forms;
using CamManager;

namespace CamManager
{
    /// <summary>
    /// Holds the single MainForm that the network code reaches through GetMainForm.
    /// </summary>
    static class Program
    {

        private static MainForm mainForm;
        /// <summary>
        /// Provides another instance of the running process, if any. If not,  null is returned.
        /// </summary>
        public static Process PriorProcess()
        {
            // Matches by process name only, so any other process with the same executable name
            // counts as a prior instance.
            Process curr = Process.GetCurrentProcess();
            Process[] procs = Process.GetProcessesByName(curr.ProcessName);
            foreach (Process p in procs)
            {
                if (p.Id != curr.Id) return p;
            }
            return null;
        }

        /// <summary>
        /// Returns null until Main has created the form.
        /// </summary>
        public static MainForm GetMainForm()
        {
            return mainForm;
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // A second instance exits at once, so only one process binds the listener port.
            if (PriorProcess() != null)
            {
                return;
            }
            else
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                mainForm = new MainForm();
                Application.Run(mainForm);
            }
        }
    }
}
