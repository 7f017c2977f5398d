/*
 * Keeps the client's settings and its record of installed mod versions as two small JSON files in
 * a per-user application data folder. Each Load starts from defaults and fills in what it can
 * read, swallowing any read error, so a missing or damaged file yields defaults or an empty record
 * rather than an exception. Save rewrites the whole file each time, using Json.Quote for every
 * value, and Actions calls Installed.Save after each change to Versions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace GalviTix.Client
{
    internal static class Store
    {
        public static string Dir()
        {
            string d = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GalviTix");
            // The folder is created on every call, so a first Load or Save finds it in place.
            Directory.CreateDirectory(d);
            return d;
        }
    }

    internal class Settings
    {
        public string ManifestUrl = Program.DefaultManifest;
        public string SimsFolder = "";   // blank means Documents\Electronic Arts\The Sims 3
        public string GameExe = "";      // blank means find it
        public string InstallId = "";
        public bool Report = true;

        private static string PathOf()
        {
            return Path.Combine(Store.Dir(), "settings.json");
        }

        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (File.Exists(PathOf()))
                {
                    string j = File.ReadAllText(PathOf());
                    s.ManifestUrl = Json.Str(j, "manifestUrl") ?? s.ManifestUrl;
                    s.SimsFolder = Json.Str(j, "simsFolder") ?? "";
                    s.GameExe = Json.Str(j, "gameExe") ?? "";
                    s.InstallId = Json.Str(j, "installId") ?? "";
                    // Report is stored as a string; only the exact text false turns it off, and
                    // anything else or its absence leaves it on.
                    s.Report = (Json.Str(j, "report") ?? "true") != "false";
                }
            }
            catch (Exception) { /* start from defaults */ }
            return s;
        }

        public void Save()
        {
            // Report is written as a quoted string because Json.Str reads only string values, so
            // Load can find it again.
            File.WriteAllText(PathOf(),
                "{\n" +
                "  \"manifestUrl\": " + Json.Quote(ManifestUrl) + ",\n" +
                "  \"simsFolder\": " + Json.Quote(SimsFolder) + ",\n" +
                "  \"gameExe\": " + Json.Quote(GameExe) + ",\n" +
                "  \"installId\": " + Json.Quote(InstallId) + ",\n" +
                "  \"report\": " + Json.Quote(Report ? "true" : "false") + "\n" +
                "}\n");
        }
    }

    internal class Installed
    {
        // What we believe is on the owner's machine, keyed by mod name.
        public Dictionary<string, string> Versions = new Dictionary<string, string>();

        private static string PathOf()
        {
            return Path.Combine(Store.Dir(), "installed.json");
        }

        public static Installed Load()
        {
            var i = new Installed();
            try
            {
                if (File.Exists(PathOf()))
                {
                    // Any name without a quote is read back, spaces, hyphens and dots included. A
                    // failed load gives an empty record.
                    string j = File.ReadAllText(PathOf());
                    // Crude on purpose: all this file holds is name: version pairs.
                    foreach (Match m in Regex.Matches(j, "\"([^\"]+)\"\\s*:\\s*\"([^\"]*)\""))
                        i.Versions[m.Groups[1].Value] = m.Groups[2].Value;
                }
            }
            catch (Exception) { }
            return i;
        }

        public string VersionOf(string name)
        {
            string v;
            // Returns null when the mod has no record, which callers show as none or no.
            return Versions.TryGetValue(name, out v) ? v : null;
        }

        public void Save()
        {
            var sb = new System.Text.StringBuilder("{\n");
            bool first = true;
            foreach (var kv in Versions)
            {
                // A comma and newline go before every entry but the first; an empty record is
                // written as braces around a blank line, which Load reads back as empty.
                sb.Append(first ? "" : ",\n")
                  .Append("  ").Append(Json.Quote(kv.Key)).Append(": ").Append(Json.Quote(kv.Value));
                first = false;
            }
            File.WriteAllText(PathOf(), sb.Append("\n}\n").ToString());
        }
    }
}
