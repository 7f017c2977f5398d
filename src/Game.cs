/*
 * Locates the game's user folder and program, starts the game, and prepares the Mods folder it
 * reads packages from. Folder is the root the other paths hang off, so changing
 * Settings.SimsFolder moves PackagePath, EnsureModsFolder and ClearScriptCache together.
 * Installing calls EnsureModsFolder before writing a package and ClearScriptCache after it, and
 * removing also clears the cache. Registry failures are swallowed, so lookups end in null or a
 * fallback rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace GalviTix.Client
{
    internal static class Game
    {
        public static string Folder(Settings s)
        {
            // A blank or null SimsFolder falls back to the game's folder under the user's
            // Documents; any other value is used as given, without checking that it exists.
            return string.IsNullOrEmpty(s.SimsFolder)
                ? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "Electronic Arts", "The Sims 3")
                : s.SimsFolder;
        }

        public static string PackagePath(Settings s, string package)
        {
            // Path.Combine returns package alone when it is rooted, so the result is not
            // guaranteed to lie under Packages; Actions.PackageFile checks that before writing or
            // deleting.
            return Path.Combine(Folder(s), "Mods", "Packages", package);
        }

        // Whether the game is running now, under any of the names its program
        // can have. Process.ProcessName has no trailing ".exe".
        public static bool IsRunning()
        {
            foreach (var n in new[] { "TS3W", "TS3", "Sims3Launcher" })
                if (Process.GetProcessesByName(n).Length > 0) return true;
            return false;
        }

        // Find the game's program: the setting, then the registry, Steam and the
        // usual install folders.
        public static string ExePath(Settings s)
        {
            if (!string.IsNullOrEmpty(s.GameExe) && File.Exists(s.GameExe)) return s.GameExe;

            var roots = new List<string>();
            // Both the WOW6432Node view and the plain key are tried, and each existing key with a
            // non-empty Install Dir adds a candidate in this order.
            foreach (var key in new[] {
                @"SOFTWARE\WOW6432Node\Sims\The Sims 3",
                @"SOFTWARE\Sims\The Sims 3",
                @"SOFTWARE\WOW6432Node\Electronic Arts\Sims\The Sims 3",
                @"SOFTWARE\Electronic Arts\Sims\The Sims 3" })
            {
                try
                {
                    using (var k = Registry.LocalMachine.OpenSubKey(key))
                    {
                        if (k == null) continue;
                        string d = k.GetValue("Install Dir") as string;
                        if (!string.IsNullOrEmpty(d)) roots.Add(d);
                    }
                }
                catch (Exception) { }
            }

            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    string steam = k == null ? null : k.GetValue("SteamPath") as string;
                    // Forward slashes in the value are turned into backslashes before the library
                    // subfolder is appended.
                    if (!string.IsNullOrEmpty(steam))
                        roots.Add(Path.Combine(steam.Replace('/', '\\'),
                            @"steamapps\common\The Sims 3"));
                }
            }
            catch (Exception) { }

            roots.Add(@"C:\Program Files (x86)\Electronic Arts\The Sims 3");
            roots.Add(@"C:\Program Files\Electronic Arts\The Sims 3");
            roots.Add(@"C:\Program Files\EA Games\The Sims 3");
            roots.Add(@"C:\Program Files (x86)\Origin Games\The Sims 3");

            // Each root is tried with Game\Bin and TS3W.exe before TS3.exe; the first file that
            // exists wins, so earlier roots take priority.
            foreach (var root in roots)
                foreach (string exe in new[] { "TS3W.exe", "TS3.exe" })
                {
                    string p = Path.Combine(Path.Combine(root, @"Game\Bin"), exe);
                    if (File.Exists(p)) return p;
                }
            return null;
        }

        public static string Launch(Settings s)
        {
            // Problems come back as the message to show rather than as exceptions.
            if (IsRunning()) return "The Sims 3 is already running.";
            string exe = ExePath(s);
            if (exe == null)
                return "The game was not found. Set its program under Settings.";
            Process.Start(new ProcessStartInfo(exe) {
                WorkingDirectory = Path.GetDirectoryName(exe),
                UseShellExecute = true });
            return "Starting The Sims 3 from " + exe + ". Have fun.";
        }

        // Make sure the game will read the Mods folder. Never overwrites the
        // player's own file - if one is there and missing our line, we add it.
        public static void EnsureModsFolder(Settings s)
        {
            string mods = Path.Combine(Folder(s), "Mods");
            Directory.CreateDirectory(Path.Combine(mods, "Packages"));
            string cfg = Path.Combine(mods, "Resource.cfg");
            if (!File.Exists(cfg))
            {
                File.WriteAllLines(cfg, CfgLines);
                return;
            }
            string text = File.ReadAllText(cfg);
            if (!System.Text.RegularExpressions.Regex.IsMatch(text, @"Packages/\*\.package"))
            {
                // The player's lines are kept, and the block follows a blank line.
                var lines = new List<string>(File.ReadAllLines(cfg));
                lines.Add("");
                lines.AddRange(CfgLines);
                File.WriteAllLines(cfg, lines.ToArray());
            }
        }

        // The game's script cache, deleted whenever a package is added or removed.
        public static void ClearScriptCache(Settings s)
        {
            // The cache sits in the game folder itself, not under Mods.
            string cache = Path.Combine(Folder(s), "scriptCache.package");
            if (File.Exists(cache)) File.Delete(cache);
        }

        // The lines written to Resource.cfg.
        static readonly string[] CfgLines = new[] {
            "Priority 500",
            "PackedFile DCCache/*.dbc",
            "PackedFile Packages/*.package",
            "PackedFile Packages/*/*.package",
            "PackedFile Packages/*/*/*.package",
            "PackedFile Packages/*/*/*/*.package",
            "PackedFile Packages/*/*/*/*/*.package" };
    }
}
