/*
 * Starts MainForm normally, but given "--apply-update", a pid and a path, it instead waits for
 * that process to exit, moves its own executable onto the path and launches it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace HBLauncher {
    static class Program {
        [STAThread]
        static void Main() {
            var args = Environment.GetCommandLineArgs();
            // args[0] is the executable, so four entries are needed for pid and path; anything
            // shorter starts normally.
            if (args.Length >= 4 && args[1] == "--apply-update") {
                ApplyUpdate(args[2], args[3]);
                return;
            }

            System.Net.ServicePointManager.DefaultConnectionLimit = 16;
            System.Net.ServicePointManager.Expect100Continue = false;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        static void ApplyUpdate(string pidArg, string targetPath) {
            try {
                int pid;
                if (int.TryParse(pidArg, out pid)) {
                    try {
                        // GetProcessById throws ArgumentException for an already-exited pid, which
                        // counts as done; otherwise waiting stops after 15 seconds.
                        var p = Process.GetProcessById(pid);
                        p.WaitForExit(15000);
                    } catch (ArgumentException) { }
                }
                var self = Application.ExecutablePath;
                // Up to ten tries, 500 ms apart, about five seconds in all, while the target may
                // still be in use.
                for (int i = 0; i < 10; i++) {
                    try {
                        if (File.Exists(targetPath)) File.Delete(targetPath);
                        File.Move(self, targetPath);
                        break;
                    } catch (IOException) {
                        Thread.Sleep(500);
                    }
                }
                // Runs even if every move attempt failed; any exception here ends the updater
                // quietly.
                Process.Start(targetPath);
            } catch { }
        }
    }
}
