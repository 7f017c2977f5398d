using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace GalviTix.Client
{
    internal static class Actions
    {
        public static string Install(ModEntry e, Settings s, Installed installed)
        {
            if (!Directory.Exists(Game.Folder(s)))
                throw new Exception("The Sims 3 folder was not found at " + Game.Folder(s) + ".");

            // The checksum is checked in Download, before anything on disk changes.
            byte[] zip = Net.Download(e.Zip, e.Sha256);

            // Pull the one file out. Nothing else in a release is ours to put there.
            byte[] pkg = null;
            // Matched by file name alone, ignoring folders in the zip and letter case. If several
            // entries match, the last one wins.
            using (var arc = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
                foreach (var entry in arc.Entries)
                    if (string.Equals(entry.Name, e.Package, StringComparison.OrdinalIgnoreCase))
                    {
                        using (var src = entry.Open()) using (var ms = new MemoryStream())
                        { src.CopyTo(ms); pkg = ms.ToArray(); }
                    }
            if (pkg == null)
                throw new Exception("The download did not contain " + e.Package + ".");

            // All paths, the replaced ones included, are checked first, so a bad name throws
            // before any file is written or deleted.
            string target = PackageFile(s, e.Package);
            var replacedPaths = new List<string>();
            foreach (var r in e.Replaces)
                replacedPaths.Add(PackageFile(s, r + ".package"));

            // This comes before the write, since WriteAllBytes needs Packages to exist.
            Game.EnsureModsFolder(s);
            File.WriteAllBytes(target, pkg);
            Game.ClearScriptCache(s);
            installed.Versions[e.Name] = e.Version;
            // Putting this on takes the mods it replaces off, and out of
            // `installed` too, and says so in what is returned.
            string removed = "";
            for (int i = 0; i < e.Replaces.Count; i++)
            {
                string r = e.Replaces[i];
                string p = replacedPaths[i];
                // A replaced mod leaves the record even if its file was already gone. Only deleted
                // files are named in the message.
                if (File.Exists(p)) { File.Delete(p); removed += (removed.Length > 0 ? ", " : "") + r; }
                installed.Versions.Remove(r);
            }
            // Saved once, after the new version and every removal are in place.
            installed.Save();
            return e.Name + " " + e.Version + " installed (" + pkg.Length + " bytes)" +
                (removed.Length > 0 ? "; " + removed + " removed, replaced by it." : ".");
        }

        // The path of a package, which has to lie inside Mods\Packages.
        private static string PackageFile(Settings s, string package)
        {
            string path = Game.PackagePath(s, package);
            // GetFullPath resolves .. segments, so Packages\..\x.package becomes Mods\x.package
            // and is refused. The trailing separator stops a sibling such as Packages2 passing the
            // prefix test.
            string root = Path.GetFullPath(Path.Combine(Game.Folder(s), "Mods", "Packages"))
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new Exception("The package " + package + " does not lie inside the Mods\\Packages folder.");
            return path;
        }

        // A replaced mod whose package is still in place while this one's is not.
        public static string Replaced(ModEntry e, Settings s)
        {
            // Nothing to report once this mod's own package is present. Otherwise the first
            // replaced mod still on disk is returned.
            if (File.Exists(Game.PackagePath(s, e.Package))) return null;
            foreach (var r in e.Replaces)
                if (File.Exists(Game.PackagePath(s, r + ".package"))) return r;
            return null;
        }

        // The replaced mod's name while it is still in place, otherwise this one's.
        public static string ShownName(ModEntry e, Settings s)
        {
            return Replaced(e, s) ?? e.Name;
        }

        public static string FileSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        // Find the packages in place and mark them installed, touching nothing.
        // Only a file whose hash matches the manifest is adopted, because a
        // stranger's package with the same name would otherwise be reported as
        // this mod's version.
        public static void Adopt(Manifest m, Settings s, Installed installed)
        {
            bool changed = false;
            foreach (var e in m.Mods)
            {
                // Skipped without a package hash, or when the recorded version already matches.
                if (e.PackageSha256 == null || installed.VersionOf(e.Name) == e.Version) continue;
                string path = Game.PackagePath(s, e.Package);
                if (!File.Exists(path)) continue;
                // A file that cannot be read is skipped rather than failing the whole pass.
                try
                {
                    if (FileSha256(path) != e.PackageSha256.ToLowerInvariant()) continue; // a stranger's file
                }
                catch (Exception) { continue; }
                installed.Versions[e.Name] = e.Version;
                changed = true;
            }
            // The file is written only when something was adopted.
            if (changed) installed.Save();
        }

        public static string Remove(ModEntry e, Settings s, Installed installed)
        {
            // A checked path, so a bad package name throws before anything is deleted.
            string path = PackageFile(s, e.Package);
            if (File.Exists(path)) File.Delete(path);
            Game.ClearScriptCache(s);
            // The record is cleared even if the file was already gone.
            installed.Versions.Remove(e.Name);
            installed.Save();
            return e.Name + " removed.";
        }
    }
}
