using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace FentaVex
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            var opt = new Options(args);
            bool first;
            // A named event shared by every copy in the session. first is true only for the copy
            // that created it.
            opt.ShowSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "FentaVex.Show", out first);
            // One copy at a time: a second one asks the first to come up and quits.
            if (!first) { opt.ShowSignal.Set(); return; }
            Bootstrap.Prepare();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Run(opt);
            if (Updater.Replaced)
            {
                // The signal is released first, or the new copy would only wake this one and quit.
                opt.ShowSignal.Dispose();
                // Each argument is quoted again, so one containing a space survives the restart.
                Process.Start(Application.ExecutablePath, string.Join(" ", args.Select(a => "\"" + a + "\"")));
            }
        }

        // Kept apart so the WebView2 types are resolved only after Bootstrap has set up their loading.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Run(Options opt)
        {
            var main = new MainForm(opt);
            Application.Run(main);
            // WebView2 could not start, so the same options run again in the basic window, along
            // with the reason.
            if (main.Fallback != null) Application.Run(new BasicForm(opt, main.Fallback));
        }
    }
}
