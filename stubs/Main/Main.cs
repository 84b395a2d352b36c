// Stand-in for the MU Online game client (Main.exe): notes the folder it was started in and exits with MAIN_EXIT.
using System;
using System.IO;

static class Program
{
    static int Main()
    {
        File.AppendAllText("Main.log", Environment.CurrentDirectory + Environment.NewLine);
        int code;
        int.TryParse(Environment.GetEnvironmentVariable("MAIN_EXIT"), out code);
        return code;
    }
}
