using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Xunit;

namespace FentaVex.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// The start of the line the launcher posts to the page when an update run finishes.
        /// </summary>
        const string Done = "{\"event\":\"update\",\"data\":{\"phase\":\"done\"";

        // The files a done report lists, sorted.
        static string[] Files(string report)
        {
            // Takes the first "files" array. Ordinal sorting makes the order fixed, and upper case
            // sorts first, so "Main.exe" comes before "config.ini".
            return new JavaScriptSerializer().Deserialize<string[]>(Regex.Match(report, "\"files\":(\\[.*?\\])").Groups[1].Value).OrderBy(f => f, System.StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void BridgeAnswersThePageAndServesTheUi()
        {
            using (var l = new Launcher())
            {
                l.Start();
                // The first load is the UI page served from the launcher's virtual host.
                Assert.EndsWith(" https://launcher.fentavex/index.html", l.Expect("load 200 text/html "));
                Assert.Contains("\"mode\":\"live\"", l.Call(1, "app.info"));
                l.Call(2, "settings.save", "{\"values\":{\"MaxFPS\":60,\"Bogus\":1}}");
                // "Bogus" is gone from the reply: only known settings are kept.
                Assert.Equal("{\"id\":3,\"ok\":true,\"result\":{\"MaxFPS\":60}}", l.Call(3, "settings.load"));
                l.Call(4, "prefs.save", "{\"values\":{\"tray\":false}}");
                Assert.Equal("{\"id\":5,\"ok\":true,\"result\":{\"tray\":false}}", l.Call(5, "prefs.load"));
                Assert.Equal("{\"id\":6,\"ok\":false,\"error\":\"unknown link\"}", l.Call(6, "open", "{\"id\":\"nope\"}"));
                Assert.Contains("\"players\":412", l.Call(7, "api", "{\"path\":\"api/status\"}"));
                Assert.Equal("{\"id\":8,\"ok\":false,\"error\":\"path not allowed\"}", l.Call(8, "api", "{\"path\":\"patch/config.ini\"}"));
                Assert.StartsWith("{\"id\":9,\"ok\":true", l.Call(9, "notify", "{\"title\":\"FentaVex\",\"body\":\"Ready\"}"));
                Assert.StartsWith("{\"id\":10,\"ok\":true", l.Call(10, "crash.dismiss"));
                Assert.Equal("{\"id\":11,\"ok\":false,\"error\":\"unknown method nope\"}", l.Call(11, "nope"));
                // A line not starting with { is a URL the page loads, and the stub answers with a
                // "load" line.
                l.Send("https://launcher.fentavex/app.js");
                Assert.StartsWith("load 200 application/javascript ", l.Expect("load "));
                l.Send("https://launcher.fentavex/style.css");
                Assert.StartsWith("load 200 text/css ", l.Expect("load "));
                l.Send("https://launcher.fentavex/missing.js");
                Assert.StartsWith("load 404 ", l.Expect("load "));
                // Sent with Send rather than Call, since the launcher may quit without replying.
                l.Send("{\"id\":12,\"method\":\"win.close\"}");
                Assert.True(l.Exited(30));
            }
        }

        // Simple mode, as without WebView2: it updates the game folder by itself and writes the report.
        [Fact]
        public void SimpleModeUpdatesTheGameFolder()
        {
            using (var l = new Launcher())
            {
                // WEBVIEW2_MISSING makes environment creation fail, so the launcher falls back to
                // simple mode.
                l.Start("--result r.json", null, "WEBVIEW2_MISSING", "1");
                // A relative --result path lands in the game folder, the launcher's working
                // folder.
                string r = Launcher.Result(Path.Combine(l.Game, "r.json"));
                Assert.Contains("\"phase\":\"done\",\"canPlay\":true", r);
                Assert.Equal(new[] { "Data/Item.bmd", "Data/Text.bmd", "Main.exe", "config.ini" }, Files(r));
                Assert.Equal(File.ReadAllBytes(Path.Combine(l.Www, "patch/Data/Item.bmd")), File.ReadAllBytes(Path.Combine(l.Game, "Data", "Item.bmd")));
            }
        }

        // A quick check keeps a changed file of the right size; a repair compares MD5 and fetches it again.
        [Fact]
        public void RepairFetchesWhatAQuickCheckKeeps()
        {
            using (var l = new Launcher())
            {
                l.Start();
                l.Call(1, "update.start");
                l.Expect(Done);
                string ini = Path.Combine(l.Game, "config.ini");
                // The same 16 bytes as the portal's "Version=1.04.05\n", so only the content
                // differs.
                File.WriteAllText(ini, "Version=9.99.99\n");
                l.Call(2, "update.start");
                // The quick check sees the right size and fetches nothing.
                Assert.Empty(Files(l.Expect(Done)));
                l.Call(3, "update.start", "{\"repair\":true}");
                Assert.Equal(new[] { "config.ini" }, Files(l.Expect(Done)));
                Assert.Equal("Version=1.04.05\n", File.ReadAllText(ini));
            }
        }

        [Fact]
        public void DryRunWritesNothing()
        {
            using (var l = new Launcher())
            {
                // Kept outside the game folder so the check below sees only what the launcher
                // writes there.
                string r = Path.Combine(l.Dir, "r.json");
                l.Start("--dry-run --result \"" + r + "\"", null, "WEBVIEW2_MISSING", "1");
                // All four files are found missing and listed, yet none is written.
                Assert.Equal(4, Files(Launcher.Result(r)).Length);
                Assert.Equal(new[] { "Launcher.ini" }, Directory.GetFileSystemEntries(l.Game).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void UnreachablePortalEndsInAnError()
        {
            using (var l = new Launcher(portalUp: false))
            {
                l.Start("--result r.json", null, "WEBVIEW2_MISSING", "1");
                // Nothing listens on the port written to Launcher.ini, and with no Main.exe
                // canPlay is false.
                Assert.Matches("^{\"phase\":\"error\",\"message\":\".+\",\"canPlay\":false}$", Launcher.Result(Path.Combine(l.Game, "r.json")));
            }
        }

        // The portal's FentaVex.exe differs from the running one: the launcher swaps it in and the new copy goes on.
        [Fact]
        public void SelfUpdateSwapsTheExeAndTheNewCopyFinishes()
        {
            using (var l = new Launcher())
            {
                // A copy in its own folder, so the rename to .old and the restart leave the build
                // output alone.
                string exe = Path.Combine(Directory.CreateDirectory(Path.Combine(l.Dir, "app")).FullName, "FentaVex.exe");
                File.Copy(Launcher.Exe, exe);
                // One extra byte makes the portal's MD5 differ from the running exe, which
                // triggers the swap.
                File.WriteAllBytes(Path.Combine(l.Www, "patch/FentaVex.exe"), File.ReadAllBytes(Launcher.Exe).Concat(new byte[] { 0 }).ToArray());
                l.Start("--result r.json", exe);
                // Waits for the UI to load before the page talks to the bridge.
                l.Expect("load 200");
                // Not Call: the old copy closes after the swap and need not answer.
                l.Send("{\"id\":1,\"method\":\"update.start\"}");
                l.Expect("load 200");   // the new copy has come up
                l.Call(2, "update.start");
                // The launcher's own entry never counts as a game file, so the new copy does not
                // list it.
                Assert.DoesNotContain("FentaVex.exe", l.Expect(Done));
                Assert.True(File.Exists(exe + ".old"));
                using (var md5 = MD5.Create())
                    Assert.Equal(md5.ComputeHash(File.ReadAllBytes(Path.Combine(l.Www, "patch/FentaVex.exe"))), md5.ComputeHash(File.ReadAllBytes(exe)));
                Assert.False(File.Exists(Path.Combine(l.Game, "FentaVex.exe")));
                // The new copy was started with the same arguments, so it writes the report.
                Assert.Contains("\"phase\":\"done\"", Launcher.Result(Path.Combine(l.Game, "r.json")));
                l.Send("{\"id\":3,\"method\":\"win.close\"}");
            }
        }

        // PLAY starts Main.exe in the game folder; a non-zero exit is kept as a crash until dismissed.
        [Fact]
        public void PlayStartsTheGameAndRecordsACrash()
        {
            using (var l = new Launcher())
            {
                l.Start("", null, "MAIN_EXIT", "3");
                // The bridge call succeeds (outer ok) while the start itself fails, since no
                // update has brought Main.exe yet.
                Assert.Equal("{\"id\":1,\"ok\":true,\"result\":{\"ok\":false,\"error\":\"missing\"}}", l.Call(1, "game.start"));
                l.Call(2, "update.start");
                l.Expect(Done);
                Assert.Equal("{\"id\":3,\"ok\":true,\"result\":{\"ok\":true}}", l.Call(3, "game.start"));
                int id = 4;
                // The exit arrives later, so crash.check is polled, each call with a fresh id for
                // Expect to match.
                Launcher.Until(() => l.Call(id++, "crash.check").Contains("\"crashed\":true"));
                Assert.Equal(l.Game, File.ReadAllText(Path.Combine(l.Game, "Main.log")).Trim());
                l.Call(id++, "crash.dismiss");
                Assert.Contains("\"crashed\":false", l.Call(id++, "crash.check"));
            }
        }
    }
}
