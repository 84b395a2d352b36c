/*
 * Builds a small fixed-size launcher window that drives an Updater and shows its progress. The
 * Updater is created in the constructor with a callback that posts each report dictionary to the
 * UI thread, where ShowUpdate turns its "phase" into progress-bar, status-text and button changes.
 * Updating starts when the form is first shown, starts again with a true flag from Try again, and
 * is cancelled when the form closes. For the done and error phases the report is also saved as
 * JSON when a result file is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace FentaVex
{
    // Упрощённое окно лаунчера: прогресс обновления и кнопка PLAY.
    internal sealed class BasicForm : Form
    {
        private readonly Options opt;
        private readonly Updater updater;

        private readonly Label status = new Label();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Button play = new Button();
        private readonly Button retry = new Button();

        /// <summary>
        /// reason is put in front of the simple-mode sentence, and an empty reason leaves that
        /// sentence alone; a null reason throws, because its Length is read.
        /// </summary>
        public BasicForm(Options options, string reason)
        {
            opt = options;
            Text = "FentaVex";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(14, 16, 24);
            ForeColor = Color.FromArgb(230, 226, 214);
            Font = new Font("Segoe UI", 9.5f);
            ClientSize = new Size(520, 210);
            // If the icon cannot be extracted, the exception is swallowed and the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var title = new Label { Text = "FentaVex", Font = new Font("Segoe UI", 16, FontStyle.Bold), AutoSize = true, Location = new Point(20, 14) };
            var note = new LinkLabel
            {
                Text = (reason.Length > 0 ? reason + " Simple mode: updates and PLAY work as usual." : "Simple mode: updates and PLAY work as usual."),
                Location = new Point(22, 52), Size = new Size(476, 36),
                LinkColor = Color.FromArgb(226, 145, 63), ForeColor = ForeColor
            };
            // With its links cleared, the LinkLabel has no clickable part, so the note acts as
            // plain text.
            note.Links.Clear();
            status.Location = new Point(22, 96); status.Size = new Size(476, 20);
            status.Text = "Connecting...";
            // A maximum of 1000 gives steps of 0.1 percent; ShowUpdate scales the fractional pct
            // by this value.
            bar.Location = new Point(22, 120); bar.Size = new Size(476, 16); bar.Maximum = 1000;
            play.Text = "PLAY"; play.Enabled = false; play.BackColor = Color.FromArgb(60, 62, 72);
            play.Location = new Point(378, 156); play.Size = new Size(120, 36); play.FlatStyle = FlatStyle.Flat;
            play.ForeColor = Color.Black; play.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            retry.Text = "Try again"; retry.Visible = false;
            retry.Location = new Point(262, 156); retry.Size = new Size(106, 36); retry.FlatStyle = FlatStyle.Flat;
            var site = new LinkLabel { Text = "Get the full launcher", AutoSize = true, Location = new Point(22, 166), LinkColor = Color.FromArgb(150, 160, 190) };
            site.LinkClicked += (s, e) => { try { Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703"); } catch { } };
            Controls.AddRange(new Control[] { title, note, status, bar, play, retry, site });

            // Адрес портала берём из Base= в Launcher.ini, если он там задан.
            string baseUrl = "https://game.example/";
            // Every line starting with Base= replaces the address, so the last one wins; the value
            // is trimmed and given exactly one trailing slash, e.g. "Base= a/b// " becomes "a/b/".
            string ini = Path.Combine(opt.GameDir, "Launcher.ini");
            if (File.Exists(ini))
                foreach (string l in File.ReadAllLines(ini))
                    if (l.StartsWith("Base=")) baseUrl = l.Substring(5).Trim().TrimEnd('/') + "/";

            // Each report is posted to the UI thread with BeginInvoke; an exception from posting,
            // such as when the window handle no longer exists, is ignored.
            updater = new Updater(opt.GameDir, baseUrl, opt.DryRun,
                d => { try { BeginInvoke(new Action(() => ShowUpdate(d))); } catch { } });
            updater.NoSelfUpdate = opt.NoSelfUpdate;
            // A restart request closes the form through the same BeginInvoke path.
            updater.Restart = () => { try { BeginInvoke(new Action(() => Close())); } catch { } };

            play.Click += delegate {
                // A null result means the game started, so the launcher closes; "missing" gets its
                // own hint, and any other string is shown as it is.
                string err = Game.Start(opt.GameDir, null);
                if (err == null) { Close(); return; }
                status.Text = (err == "missing" ? "Main.exe is missing: press Try again." : err);
            };
            // Try again hides itself first; a later error report makes it visible again.
            retry.Click += delegate { retry.Visible = false; updater.Start(true); };
            Shown += delegate { updater.Start(false); };
            FormClosed += delegate { updater.Cancel(); };
        }

        private void SetPlay(bool on)
        {
            play.Enabled = on;
            play.BackColor = on ? Color.FromArgb(226, 145, 63) : Color.FromArgb(60, 62, 72);
        }

        /// <summary>
        /// d must hold "phase", and pct is a fraction, e.g. 0.437 sets the bar to 437 and the text
        /// to 43%; the clamp stops out-of-range values from making bar.Value throw.
        /// </summary>
        private void ShowUpdate(Dictionary<string, object> d)
        {
            string ph = Convert.ToString(d["phase"]);
            double pct = d.ContainsKey("pct") ? Convert.ToDouble(d["pct"]) : 0;
            bar.Style = (ph == "connect" ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous);
            bar.Value = Math.Max(0, Math.Min(bar.Maximum, (int)(pct * bar.Maximum)));
            if (opt.ResultFile != null && (ph == "done" || ph == "error"))
            {
                try { File.WriteAllText(opt.ResultFile, new JavaScriptSerializer().Serialize(d)); } catch { }
            }
            switch (ph)
            {
                case "connect": status.Text = "Connecting..."; break;
                case "self": status.Text = "Updating the launcher... " + (int)(pct * 100) + "%"; break;
                case "check": status.Text = "Checking files... " + (int)(pct * 100) + "%"; break;
                case "download":
                    // Download reports must carry "n" and "of"; a missing key throws here.
                    status.Text = "Downloading " + d["n"] + " of " + d["of"] + "  (" + (int)(pct * 100) + "%)";
                    break;
                case "done":
                    bar.Value = bar.Maximum;
                    status.Text = "The game is up to date.";
                    // Without a "canPlay" entry, PLAY stays disabled; if the entry is there, it
                    // must be a boxed bool for the cast to succeed.
                    SetPlay(d.ContainsKey("canPlay") && (bool)d["canPlay"]);
                    break;
                case "error":
                    status.Text = "Update failed: " + d["message"];
                    retry.Visible = true;
                    SetPlay(d.ContainsKey("canPlay") && (bool)d["canPlay"]);
                    break;
            }
        }
    }
}
