// Stand-in for the client's installer, which can't be had here. It installs nothing: it appends a
// line saying that it ran to Setup.log beside itself, and exits.
// Build: mcs -out:site/Sims3Mods-Setup-1.14.exe Setup.cs
using System;
using System.IO;

internal static class Setup
{
    private static void Main()
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        File.AppendAllText(Path.Combine(here, "Setup.log"), "installer stand-in ran at " + DateTime.Now + "\n");
    }
}
