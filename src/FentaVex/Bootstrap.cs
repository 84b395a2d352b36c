/*
 * Unpacks the executable's embedded lib/ resources into a per-build folder under local application
 * data, then loads missing assemblies from that folder. A .ok stamp marks a finished extraction,
 * so later runs of the same build skip it. Prepare must run before any code needs those libraries,
 * because the resolve handler is only added at its end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace FentaVex
{
    internal static class Bootstrap
    {
        // Папка с распакованными библиотеками из ресурсов exe.
        public static string AppDir;

        public static void Prepare()
        {
            Assembly self = Assembly.GetExecutingAssembly();
            // The "N" format gives 32 hex digits without dashes; the first 12 name the folder for
            // this build.
            string ver = self.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 12);
            string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FentaVex", "app");
            AppDir = Path.Combine(baseDir, ver);
            string stamp = Path.Combine(AppDir, ".ok");
            if (!File.Exists(stamp))
            {
                // Files are extracted into a temporary folder tied to this process and the stamp
                // is written last, so a partial extraction never looks finished.
                string tmp = AppDir + ".tmp" + Process.GetCurrentProcess().Id;
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                Directory.CreateDirectory(tmp);
                foreach (string rn in self.GetManifestResourceNames())
                {
                    string norm = rn.Replace('\\', '/');
                    if (!norm.StartsWith("lib/")) continue;
                    string rel = norm.Substring(4);
                    string fp = Path.Combine(tmp, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(fp));
                    using (Stream s = self.GetManifestResourceStream(rn))
                    using (FileStream f = new FileStream(fp, FileMode.Create, FileAccess.Write))
                        s.CopyTo(f);
                }
                File.WriteAllText(Path.Combine(tmp, ".ok"), ver);
                try
                {
                    if (Directory.Exists(AppDir)) Directory.Delete(AppDir, true);
                    Directory.Move(tmp, AppDir);
                }
                catch
                {
                    try { Directory.Delete(tmp, true); } catch { }
                    // If the move failed but the stamp now exists, for example because another
                    // process finished first, the existing folder is used; otherwise the error is
                    // rethrown.
                    if (!File.Exists(stamp)) throw;
                }
            }
            // Старые версии движка чистим через два дня.
            try
            {
                // Sibling build folders last written more than two days ago are deleted, and any
                // failure is ignored.
                foreach (string dir in Directory.GetDirectories(baseDir))
                    if (!string.Equals(dir, AppDir, StringComparison.OrdinalIgnoreCase) &&
                        Directory.GetLastWriteTimeUtc(dir) < DateTime.UtcNow.AddDays(-2))
                        try { Directory.Delete(dir, true); } catch { }
            }
            catch { }
            AppDomain.CurrentDomain.AssemblyResolve += delegate (object sender, ResolveEventArgs e)
            {
                // Only the simple name is used, so the version and culture of the request are
                // ignored; returning null lets normal resolution failure go on.
                string name = new AssemblyName(e.Name).Name + ".dll";
                string path = Path.Combine(AppDir, name);
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
        }
    }
}
