using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace FentaVex.Tests
{
    // The built launcher run as a user runs it: in a fresh game folder whose Launcher.ini points at the portal
    // stand-in, with a HOME of its own (Mono keeps the registry there); the page's part is typed on its standard input.
    sealed class Launcher : IDisposable
    {
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        /// <summary>
        /// Assumes the launcher builds into the same output path under src/FentaVex as these tests
        /// do under tests/FentaVex.Tests.
        /// </summary>
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "FentaVex.Tests"), Path.Combine("src", "FentaVex")), "FentaVex.exe");

        public readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fentavex-" + Guid.NewGuid().ToString("N"))).FullName;
        public readonly string Game, Www;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        Process portal, app;

        // www is a copy of the portal stand-in's files; with portalUp false nothing answers at Base=.
        public Launcher(bool portalUp = true)
        {
            Game = Directory.CreateDirectory(Path.Combine(Dir, "game")).FullName;
            Www = Path.Combine(Dir, "www");
            Copy(Path.Combine(Repo, "stubs/portal/www"), Www);
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            File.WriteAllText(Path.Combine(Game, "Launcher.ini"), "Base=http://127.0.0.1:" + port + "/\n");
            if (!portalUp) return;
            portal = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs/portal/server.py") + "\" " + port + " \"" + Www + "\"")
                                   { UseShellExecute = false, RedirectStandardError = true });
            portal.BeginErrorReadLine();   // its request log, drained so it never blocks
            // Waits up to about 10 seconds (100 tries, 100 ms apart) for the portal to accept
            // connections; if it never does, the constructor still returns.
            for (int i = 0; i < 100; i++)
                try { new TcpClient("127.0.0.1", port).Close(); break; } catch { Thread.Sleep(100); }
        }

        static void Copy(string from, string to)
        {
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // from has no trailing separator, so the rest keeps its leading one:
                // stubs/portal/www/patch/x gives Www + "/patch/x".
                string t = to + f.Substring(from.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(t));
                File.Copy(f, t);
            }
        }

        public void Start(string args = "", string exe = null, params string[] env)
        {
            var si = new ProcessStartInfo(exe ?? Exe, args)
            { UseShellExecute = false, WorkingDirectory = Game, RedirectStandardInput = true, RedirectStandardOutput = true };
            si.EnvironmentVariables["HOME"] = Path.Combine(Dir, "home");
            // Removed so Mono's data folders fall back under the HOME above.
            si.EnvironmentVariables.Remove("XDG_DATA_HOME");
            // env holds name, value pairs; an odd count throws on the last name.
            for (int i = 0; i < env.Length; i += 2) si.EnvironmentVariables[env[i]] = env[i + 1];
            app = Process.Start(si);
            // Output is read on its own thread so the child never blocks on a full pipe and Expect
            // can wait with a timeout.
            new Thread(() => { for (string s; (s = app.StandardOutput.ReadLine()) != null; ) lines.Add(s); }) { IsBackground = true }.Start();
        }

        public void Send(string line) { app.StandardInput.WriteLine(line); app.StandardInput.Flush(); }

        // The next line of output that starts with the given text.
        public string Expect(string start, int seconds = 60)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            string s;
            // Lines that don't match are taken and dropped, so a later Expect never sees them. The
            // wait is clamped to 0 because a negative timeout other than -1 throws.
            while (lines.TryTake(out s, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
                if (s.StartsWith(start)) return s;
            throw new TimeoutException("no line starting with " + start);
        }

        // Sends a bridge message and returns its reply.
        public string Call(int id, string method, string args = "{}")
        {
            Send("{\"id\":" + id + ",\"method\":\"" + method + "\",\"args\":" + args + "}");
            // The comma after the id keeps a call with id 1 from taking the reply to id 10.
            return Expect("{\"id\":" + id + ",");
        }

        public bool Exited(int seconds) { return app.WaitForExit(seconds * 1000); }

        // The --result report, once the launcher has written it.
        public static string Result(string path)
        {
            Until(() => File.Exists(path) && new FileInfo(path).Length > 0);
            return File.ReadAllText(path);
        }

        public static void Until(Func<bool> done, int seconds = 60)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(200))
                Assert.True(DateTime.UtcNow < end, "timed out");
        }

        public void Dispose()
        {
            // Either process may be null or already gone; each Kill is tried on its own so the
            // folder is still removed.
            foreach (var p in new[] { app, portal }) try { p.Kill(); } catch { }
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
