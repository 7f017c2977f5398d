/*
 * Starts the client either as a window or, with command-line switches, as a headless run that
 * writes a text report and returns an exit code. --check url [report] summarises the manifest and
 * local state, --install or --remove url folder mod [report] changes one mod, and any other
 * arguments open the main window. Both headless paths write their report even on failure,
 * returning 1 then and 0 on success, so a script can read either. TLS 1.2 is switched on before
 * any of these, so requests made afterwards use it.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace GalviTix.Client
{
    internal static class Program
    {
        public const string Version = "1.13";
        public const string DefaultManifest = "https://mods.example/mods/manifest.json";

        // The mod named after --select, if any, until the list has shown it.
        public static string Preselect;

        [STAThread]
        private static int Main(string[] args)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            if (args.Length >= 2 && args[0] == "--check")
            {
                // The report defaults to check.txt beside the program, for --install and --remove
                // too.
                string report = args.Length >= 3
                    ? args[2]
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "check.txt");
                return Check(args[1], report);
            }
            if (args.Length >= 4 && (args[0] == "--install" || args[0] == "--remove"))
            {
                string report = args.Length >= 5
                    ? args[4]
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "check.txt");
                return Headless(args[0] == "--install", args[1], args[2], args[3], report);
            }

            // Every --select pair is scanned, so the last one wins; a --select with no value after
            // it is ignored.
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--select") Preselect = args[i + 1];

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Unhandled exceptions on the UI thread show a message and leave the client running
            // instead of closing it.
            Application.ThreadException += (sender, e) =>
                MessageBox.Show(
                    "Something went wrong: " + e.Exception.GetType().Name + " " + e.Exception.Message +
                    "\n\nThe client is still running. If this keeps happening, tell Dortero what you were doing.",
                    "Dortero's Sims 3 Mods", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            Application.Run(new MainForm());
            return 0;
        }

        // Install or remove one mod without a window, and write what happened.
        private static int Headless(bool install, string url, string simsFolder, string mod, string report)
        {
            var sb = new StringBuilder();
            try
            {
                Manifest m = Manifest.Fetch(url);
                // Names are matched exactly, case included.
                ModEntry e = m.Mods.Find(x => x.Name == mod);
                if (e == null) throw new Exception("no mod named " + mod + " in the manifest");
                // A fresh Settings is used, not the saved one, so only the folder comes from the
                // command line; Installed is still the user's saved record.
                var s = new Settings();
                s.SimsFolder = simsFolder;
                Installed installed = Installed.Load();
                sb.AppendLine(install ? Actions.Install(e, s, installed) : Actions.Remove(e, s, installed));
                sb.AppendLine("package present: " + File.Exists(Game.PackagePath(s, e.Package)));
                sb.AppendLine("Resource.cfg present: " + File.Exists(Path.Combine(simsFolder, "Mods\\Resource.cfg")));
                // The recorded version is read from the same Installed object that Install or
                // Remove just updated and saved.
                sb.AppendLine("recorded version: " + (installed.VersionOf(e.Name) ?? "none"));
                File.WriteAllText(report, sb.ToString());
                return 0;
            }
            catch (Exception ex)
            {
                File.WriteAllText(report, "FAILED: " + ex.GetType().Name + " " + ex.Message + "\n");
                return 1;
            }
        }

        // Read the manifest and the local state, and write a summary of both.
        private static int Check(string url, string report)
        {
            var sb = new StringBuilder();
            try
            {
                Manifest m = Manifest.Fetch(url);
                sb.AppendLine("manifest: " + url);
                sb.AppendLine("generated: " + m.Generated + ", client: " + (m.ClientVersion ?? "none"));
                Installed installed = Installed.Load();
                // Unlike Headless, this reads the saved Settings, so the report shows the folder
                // and program the window would use.
                Settings s = Settings.Load();
                sb.AppendLine("game folder: " + Game.Folder(s) +
                    (Directory.Exists(Game.Folder(s)) ? " (found)" : " (NOT found)"));
                sb.AppendLine("game program: " + (Game.ExePath(s) ?? "NOT found"));
                foreach (var e in m.Mods)
                    sb.AppendLine(e.Name + " " + e.Version +
                        " | installed " + (installed.VersionOf(e.Name) ?? "no") +
                        " | package present " + (File.Exists(Game.PackagePath(s, e.Package)) ? "yes" : "no") +
                        " | details " + e.Details.Length + " chars");
                File.WriteAllText(report, sb.ToString());
                return 0;
            }
            catch (Exception ex)
            {
                File.WriteAllText(report, "FAILED: " + ex.GetType().Name + " " + ex.Message + "\n");
                return 1;
            }
        }
    }
}
