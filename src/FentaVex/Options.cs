using System;
using System.Threading;

namespace FentaVex
{
    // Command-line options. The game folder is the working folder, which the desktop shortcut sets.
    sealed class Options
    {
        public string GameDir = Environment.CurrentDirectory;
        public bool Dev, Simulate, DryRun, NoSelfUpdate;
        public string ResultFile;
        public EventWaitHandle ShowSignal;   // set by a second copy so this one brings its window up

        public Options(string[] args)
        {
            // Unknown arguments are skipped without complaint.
            for (int i = 0; i < args.Length; i++)
                switch (args[i])
                {
                    case "--dev": Dev = true; break;
                    case "--simulate": Simulate = true; break;
                    case "--dry-run": DryRun = true; break;
                    case "--no-self-update": NoSelfUpdate = true; break;
                    // The next argument is consumed as the file name. A trailing --result with
                    // nothing after it is ignored.
                    case "--result": if (i + 1 < args.Length) ResultFile = args[++i]; break;
                }
        }
    }
}
