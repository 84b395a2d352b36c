/*
 * Brings the game folder in line with the portal's manifest on a background thread and sends
 * progress as key/value dictionaries through the report callback, on that thread. Run reads the
 * manifest and takes out the entry named like the running exe. When that entry's MD5 differs, and
 * neither NoSelfUpdate nor dry run is set, it swaps the exe, sets Replaced, calls Restart and
 * stops. Every other file is fetched when it is missing or has the wrong size, and on a repair
 * also when its MD5 differs. Pause, Resume and Cancel act through the go event and the cancel
 * flag, which Download checks after each chunk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FentaVex
{
    // Brings the game folder up to date with the portal's patch/manifest.json, on a thread of its own.
    sealed class Updater
    {
        /// <summary>
        /// Lower-case property names match the manifest's JSON keys for JavaScriptSerializer.
        /// </summary>
        sealed class Entry { public string path { get; set; } public long size { get; set; } public string md5 { get; set; } }
        sealed class Manifest { public List<Entry> files { get; set; } }

        public bool NoSelfUpdate;
        /// <summary>
        /// Invoked on the update thread, not the UI thread.
        /// </summary>
        public Action Restart;               // the launcher has replaced itself: close the window
        public static bool Replaced;         // read by Program, which then starts the new copy

        readonly string dir, baseUrl;
        readonly bool dryRun;
        readonly Action<Dictionary<string, object>> report;
        /// <summary>
        /// Starts set; Pause resets it, and Download blocks on it after every chunk.
        /// </summary>
        readonly ManualResetEvent go = new ManualResetEvent(true);
        volatile bool cancel;
        Thread thread;

        public Updater(string gameDir, string baseUrl, bool dryRun, Action<Dictionary<string, object>> report)
        {
            dir = gameDir; this.baseUrl = baseUrl; this.dryRun = dryRun; this.report = report;
        }

        public bool Busy { get { return thread != null && thread.IsAlive; } }

        public void Start(bool repair)
        {
            // A second Start during a run is ignored, not queued.
            if (Busy) return;
            cancel = false;
            go.Set();
            thread = new Thread(() => Run(repair)) { IsBackground = true, Name = "update" };
            thread.Start();
        }

        public void Pause() { go.Reset(); }
        public void Resume() { go.Set(); }
        /// <summary>
        /// Setting go wakes a paused Download so it can see the flag and stop.
        /// </summary>
        public void Cancel() { cancel = true; go.Set(); }

        void Report(params object[] kv)
        {
            // After a cancel nothing more is reported, not even the closing done or error.
            if (cancel) return;
            var d = new Dictionary<string, object>();
            // Arguments alternate key and value: Report("phase", "check", "pct", 0.5) gives
            // {phase: check, pct: 0.5}.
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            report(d);
        }

        bool CanPlay() { return File.Exists(Path.Combine(dir, "Main.exe")); }

        void Run(bool repair)
        {
            try
            {
                Report("phase", "connect");
                var m = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                    .Deserialize<Manifest>(Http.GetString(baseUrl + "patch/manifest.json"));

                // The entry named like the running exe is the launcher itself, never a game file.
                string self = Application.ExecutablePath;
                var files = new List<Entry>();
                foreach (var f in m.files)
                {
                    // Matching is by file name only, so a manifest path such as "x/FentaVex.exe"
                    // stays a game file. A matching entry never reaches the game-file list, even
                    // when it is not downloaded.
                    if (!string.Equals(f.path, Path.GetFileName(self), StringComparison.OrdinalIgnoreCase)) files.Add(f);
                    else if (!NoSelfUpdate && !dryRun && !Same(self, f.md5))
                    {
                        // Progress runs over this one file; Math.Max keeps a zero-size entry from
                        // dividing by zero.
                        Download(f, self + ".new", 0, Math.Max(1, f.size), p => Report("phase", "self", "pct", p));
                        if (cancel) return;
                        // A running exe can be renamed but not overwritten.
                        File.Delete(self + ".old");
                        // File.Move fails when the target exists, so the older .old is deleted
                        // first.
                        File.Move(self, self + ".old");
                        File.Move(self + ".new", self);
                        Replaced = true;
                        Restart();
                        return;
                    }
                }

                var fetch = new List<Entry>();
                for (int i = 0; i < files.Count && !cancel; i++)
                {
                    var fi = new FileInfo(Local(files[i]));
                    // A changed file of the same length passes the quick check; only a repair
                    // hashes it.
                    if (!fi.Exists || fi.Length != files[i].size || (repair && !Same(fi.FullName, files[i].md5)))
                        fetch.Add(files[i]);
                    Report("phase", "check", "pct", (i + 1) / (double)files.Count);
                }

                // before holds the bytes of the files already done, so progress spans the whole
                // run. With files of 100 and 300 bytes, the second one half done gives (100 + 150)
                // / 400 = 0.625. Math.Max(1, …) covers an empty list.
                long total = Math.Max(1, fetch.Sum(f => f.size)), before = 0;
                // A dry run skips downloading but still reports done with the files it would
                // fetch.
                for (int i = 0; i < fetch.Count && !dryRun && !cancel; i++)
                {
                    string dst = Local(fetch[i]);
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    // The callback runs inside Download, so i is still this file's index.
                    Download(fetch[i], dst + ".tmp", before, total, p => Report("phase", "download", "n", i + 1, "of", fetch.Count, "pct", p));
                    if (cancel) return;
                    // The download goes to .tmp and replaces dst only once complete.
                    File.Delete(dst);
                    File.Move(dst + ".tmp", dst);
                    before += fetch[i].size;
                }
                Report("phase", "done", "canPlay", CanPlay(), "files", fetch.Select(f => f.path).ToArray());
            }
            catch (Exception ex) { Report("phase", "error", "message", ex.Message, "canPlay", CanPlay()); }
        }

        /// <summary>
        /// Manifest paths use '/', which is turned into the local separator.
        /// </summary>
        string Local(Entry f) { return Path.Combine(dir, f.path.Replace('/', Path.DirectorySeparatorChar)); }

        static bool Same(string path, string md5)
        {
            using (var h = MD5.Create())
            using (var s = File.OpenRead(path))
                return string.Equals(BitConverter.ToString(h.ComputeHash(s)).Replace("-", ""), md5, StringComparison.OrdinalIgnoreCase);
        }

        // Copies one patch file to dst in chunks; pct is over all the bytes of the run. Pause holds it between chunks.
        void Download(Entry f, string dst, long before, long total, Action<double> pct)
        {
            var buf = new byte[64 * 1024];
            long got = 0;
            int last = Environment.TickCount;
            using (var src = Http.Open(baseUrl + "patch/" + f.path))
            using (var o = new FileStream(dst, FileMode.Create, FileAccess.Write))
                for (int n; (n = src.Read(buf, 0, buf.Length)) > 0; )
                {
                    o.Write(buf, 0, n);
                    got += n;
                    // Reports at most about once per 100 ms, plus once when the byte count reaches
                    // the entry's size.
                    if (Environment.TickCount - last > 100 || got == f.size) { last = Environment.TickCount; pct((before + got) / (double)total); }
                    go.WaitOne();
                    if (cancel) break;
                }
            // A cancelled download leaves no partial file behind.
            if (cancel) File.Delete(dst);
        }
    }
}
