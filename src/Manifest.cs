/*
 * Turns the server's manifest text into a Manifest holding client update details and a list of
 * ModEntry records. Fetch downloads the text and hands it to Parse, which reads each mod's fields
 * from that mod's own object so keys in one mod cannot be mistaken for another's. Entries missing
 * a name, package or zip are dropped, and missing text fields become empty strings rather than
 * null. Parse never sets IsHeading; heading rows are built with ModEntry.Heading.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace GalviTix.Client
{
    // One mod, as the server describes it.
    internal class ModEntry
    {
        public string Name;
        public string Version;
        public string Package;
        public string Zip;
        public string Sha256;        // of the zip, checked before install
        public string PackageSha256; // of the .package inside it, for finding one already in place
        public string Readme;
        public string ReadmeSha256;
        public string Summary = "";
        public string Details = "";
        public string Group = "";

        // Mod names this one cannot live alongside, as the manifest states them.
        public List<string> Conflicts = new List<string>();
        /// <summary>
        /// Names of mods this one needs, read from the requires array the same way as Conflicts.
        /// </summary>
        public List<string> Requires = new List<string>();

        // Mods this one takes the place of. Installing it deletes their packages
        // and drops them from what is recorded as installed.
        public List<string> Replaces = new List<string>();

        // A heading the list is grouped under. There is no package; it is only
        // text between the mods.
        public bool IsHeading;
        /// <summary>
        /// A heading carries only a name and a group, so Package and Zip stay null.
        /// </summary>
        public static ModEntry Heading(string group)
        {
            return new ModEntry { Name = group, Group = group, IsHeading = true };
        }

        // What changed. Optional.
        public List<string[]> Changes = new List<string[]>(); // { version, date, note }
    }

    internal class Manifest
    {
        public string Generated = "";
        public string ClientVersion;
        public string ClientUrl;
        public string ClientSha256;
        public List<ModEntry> Mods = new List<ModEntry>();

        public static Manifest Fetch(string url)
        {
            string text;
            using (var wc = new WebClient())
            {
                // Sends the same User-Agent as Net.Download.
                wc.Headers[HttpRequestHeader.UserAgent] = Net.Agent;
                wc.Encoding = Encoding.UTF8;
                text = wc.DownloadString(url);
            }
            return Parse(text);
        }

        public static Manifest Parse(string text)
        {
            var m = new Manifest();
            m.Generated = Json.Str(text, "generated") ?? "";

            // Client fields are read only from the client object, so its version is not confused
            // with the first mod's version key.
            string client = Json.Object(text, "client");
            if (client != null)
            {
                m.ClientVersion = Json.Str(client, "version");
                m.ClientUrl = Json.Str(client, "url");
                m.ClientSha256 = Json.Str(client, "sha256");
            }

            foreach (var obj in Json.Objects(Json.Array(text, "mods")))
            {
                var e = new ModEntry();
                e.Name = Json.Str(obj, "name");
                e.Version = Json.Str(obj, "version");
                e.Package = Json.Str(obj, "package");
                e.Zip = Json.Str(obj, "zip");
                e.Sha256 = Json.Str(obj, "sha256");
                e.PackageSha256 = Json.Str(obj, "package_sha256");
                e.Summary = Json.Str(obj, "summary") ?? "";
                e.Details = Json.Str(obj, "details") ?? "";
                e.Readme = Json.Str(obj, "readme");
                e.ReadmeSha256 = Json.Str(obj, "readme_sha256");
                e.Group = Json.Str(obj, "group") ?? "";
                // List items are taken as every quoted string in the array text, literally, with
                // no unescaping.
                string conflicts = Json.Array(obj, "conflicts");
                if (conflicts != null)
                    foreach (Match cm in Regex.Matches(conflicts, "\"([^\"]*)\""))
                        e.Conflicts.Add(cm.Groups[1].Value);
                string requires = Json.Array(obj, "requires");
                if (requires != null)
                    foreach (Match rm in Regex.Matches(requires, "\"([^\"]*)\""))
                        e.Requires.Add(rm.Groups[1].Value);
                string replaces = Json.Array(obj, "replaces");
                if (replaces != null)
                    foreach (Match pm in Regex.Matches(replaces, "\"([^\"]*)\""))
                        e.Replaces.Add(pm.Groups[1].Value);
                foreach (var ch in Json.Objects(Json.Array(obj, "changes")))
                {
                    // A change without a version or a note is skipped; a missing date becomes an
                    // empty string.
                    string cv = Json.Str(ch, "version"), cd = Json.Str(ch, "date"), cn = Json.Str(ch, "note");
                    if (cv != null && cn != null) e.Changes.Add(new[] { cv, cd ?? "", cn });
                }
                // A kept entry may still have a null Version or null checksums; a null Sha256
                // makes Net.Download skip its check.
                if (e.Name != null && e.Package != null && e.Zip != null) m.Mods.Add(e);
            }
            return m;
        }
    }
}
