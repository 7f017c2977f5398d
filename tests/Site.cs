using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

// The tests share the program's data folder, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GalviTix.Client.Tests
{
    // A mod site in a temporary folder, read through file:// addresses, with a game folder beside it.
    internal class Site
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "gt-" + Guid.NewGuid().ToString("N"));
        public readonly string Game;
        readonly List<string> mods = new List<string>();

        public Site()
        {
            // The program keeps its files under HOME, which the test command points at a temporary folder.
            if (!Store.Dir().StartsWith(Path.GetTempPath()))
                throw new InvalidOperationException("Run the tests with HOME in a temporary folder.");
            foreach (string f in Directory.GetFiles(Store.Dir())) File.Delete(f);
            Game = Path.Combine(Dir, "game");
            Directory.CreateDirectory(Game);
        }

        public string Url(string file) { return new Uri(Path.Combine(Dir, file)).AbsoluteUri; }

        public static string Hex(byte[] data)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        public static byte[] Package(string name, string version) { return Encoding.ASCII.GetBytes("DBPF " + name + " " + version); }

        // A mod whose zip holds <name>/<name>.package beside a readme. extra is more JSON fields.
        public void Add(string name, string version = "1.0", string group = "", string extra = "")
        {
            byte[] pkg = Package(name, version);
            var ms = new MemoryStream();
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                using (var s = z.CreateEntry(name + "/" + name + ".package").Open()) s.Write(pkg, 0, pkg.Length);
                using (var w = new StreamWriter(z.CreateEntry(name + "/readme.txt").Open())) w.Write("readme");
            }
            File.WriteAllBytes(Path.Combine(Dir, name + ".zip"), ms.ToArray());
            mods.Add("{\"name\": \"" + name + "\", \"version\": \"" + version + "\", \"group\": \"" + group +
                "\", \"package\": \"" + name + ".package\", \"zip\": \"" + Url(name + ".zip") + "\", \"sha256\": \"" + Hex(ms.ToArray()) +
                "\", \"package_sha256\": \"" + Hex(pkg) + "\", \"summary\": \"About " + name + "\"" + extra + "}");
        }

        // Writes manifest.json and returns its address.
        public string Manifest(string more = "")
        {
            File.WriteAllText(Path.Combine(Dir, "manifest.json"),
                "{\"generated\": \"2026-12-01\"" + more + ", \"mods\": [" + string.Join(",\n", mods) + "]}");
            return Url("manifest.json");
        }

        // A mod's package in the game folder, as a copy of that version would leave it.
        public string Place(string name, string version = "1.0")
        {
            string path = Path.Combine(Game, "Mods", "Packages", name + ".package");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Package(name, version));
            return path;
        }

        public Settings Settings(string more = "")
        {
            return new Settings { ManifestUrl = Manifest(more), SimsFolder = Game, Report = false };
        }

        // The window, opened as the program opens it, with these settings saved.
        public static MainForm Open(Settings s)
        {
            s.Save();
            var f = new MainForm();
            f.Show();
            Application.DoEvents();
            return f;
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static string[] Names(MainForm f) { return Field<CardList>(f, "cards").Items.Select(e => e.Name).ToArray(); }

        // Acts on the next dialog with this title from inside its own message loop.
        public static void Answer(string title, Action<Form> act)
        {
            var t = new Timer { Interval = 50 };
            t.Tick += delegate
            {
                foreach (Form d in Application.OpenForms)
                    if (d.Text == title) { t.Stop(); act(d); return; }
            };
            t.Start();
        }

        public string Home { get { return Path.Combine(Dir, "home"); } }

        // Runs the built program as its users do, with HOME in this site's folder, and reads its report.
        public int Run(out string report, params string[] args)
        {
            string file = Path.Combine(Dir, "report.txt");
            var psi = new ProcessStartInfo("mono", string.Join(" ",
                new[] { typeof(Program).Assembly.Location }.Concat(args).Concat(new[] { file }).Select(a => "\"" + a + "\"")));
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(psi))
            {
                p.WaitForExit();
                report = File.ReadAllText(file);
                return p.ExitCode;
            }
        }
    }
}
