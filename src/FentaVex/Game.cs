using System;
using System.Diagnostics;
using System.IO;

namespace FentaVex
{
    /// <summary>
    /// Exited fires only because EnableRaisingEvents is set, on a thread-pool thread; the exit code
    /// is read before the process is disposed.
    /// </summary>
    static class Game
    {
        // Starts Main.exe in the game folder: null when it started, "missing" without it, else why not.
        public static string Start(string gameDir, Action<int> exited)
        {
            string exe = Path.Combine(gameDir, "Main.exe");
            if (!File.Exists(exe)) return "missing";
            try
            {
                var p = new Process { StartInfo = new ProcessStartInfo(exe) { WorkingDirectory = gameDir, UseShellExecute = false },
                                      EnableRaisingEvents = true };
                p.Exited += delegate { if (exited != null) exited(p.ExitCode); p.Dispose(); };
                p.Start();
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }
    }
}
