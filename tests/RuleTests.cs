using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace GalviTix.Client.Tests
{
    // The rules the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void JsonStrUnescapesAndGivesNullForAMissingKey()
        {
            string j = "{\"a\": \"q\\\"b\\\\s\\/\\n\\u0041\", \"b\": 1}";
            Assert.Equal("q\"b\\s/\nA", Json.Str(j, "a"));
            Assert.Null(Json.Str(j, "c"));
        }

        [Fact]
        public void ParseDropsModsWithoutNamePackageOrZipAndChangesWithoutNote()
        {
            Manifest m = Manifest.Parse("{\"mods\": [" +
                "{\"name\": \"A\", \"package\": \"A.package\", \"zip\": \"z\", \"changes\": [{\"version\": \"2\", \"note\": \"n\"}, {\"version\": \"1\"}]}," +
                "{\"package\": \"B.package\", \"zip\": \"z\"}, {\"name\": \"C\", \"zip\": \"z\"}, {\"name\": \"D\", \"package\": \"D.package\"}]}");
            Assert.Equal(new[] { "A" }, m.Mods.Select(e => e.Name));
            Assert.Equal(new[] { new[] { "2", "", "n" } }, m.Mods[0].Changes);
            Assert.Null(m.ClientVersion);
        }

        [Fact]
        public void NewerPadsOnePartVersionsAndFallsBackToOrdinal()
        {
            Assert.True(MainForm.Newer("2", "1.9"));
            Assert.True(MainForm.Newer("1.10", "1.9"));
            Assert.False(MainForm.Newer("1.2", "1.2"));
            Assert.False(MainForm.Newer("1.10a", "1.9a"));
        }

        [Fact]
        public void StatusChecksTheReplacedPackageThenTheFileThenTheRecord()
        {
            var site = new Site();
            var list = new CardList { Settings = new Settings { SimsFolder = site.Game } };
            var e = new ModEntry { Name = "New", Version = "2.0", Package = "New.package", PackageSha256 = "ab", Replaces = { "Old" } };
            Color c;
            string old = site.Place("Old");
            Assert.Equal("Update available: Old becomes New 2.0", list.StatusOf(e, out c, false));
            File.Delete(old);
            Assert.Equal("Not installed", list.StatusOf(e, out c, false));
            site.Place("New", "2.0");
            Assert.Equal("Update available: your copy is not version 2.0", list.StatusOf(e, out c, false));
            e.PackageSha256 = null;
            Assert.Equal("Installed, version unknown (not through this client)", list.StatusOf(e, out c, false));
            list.Installed.Versions["New"] = "1.0";
            Assert.Equal("Update", list.StatusOf(e, out c, true));
            list.Installed.Versions["New"] = "2.0";
            Assert.Equal("Installed and up to date, version 2.0", list.StatusOf(e, out c, false));
            Assert.Equal(Theme.Green, c);
        }

        [Fact]
        public void InstallRefusesBadDownloadsBeforeAnythingOnDiskChanges()
        {
            var site = new Site();
            site.Add("Alpha");
            ModEntry e = Manifest.Fetch(site.Manifest()).Mods[0];
            var s = new Settings { SimsFolder = site.Game };
            var installed = new Installed();
            string zipSha = e.Sha256;
            e.Sha256 = new string('0', 64);
            Assert.Equal("The download did not match its checksum. Nothing was installed.",
                Assert.Throws<Exception>(() => Actions.Install(e, s, installed)).Message);
            e.Sha256 = zipSha;
            e.Package = "Other.package";
            Assert.Equal("The download did not contain Other.package.", Assert.Throws<Exception>(() => Actions.Install(e, s, installed)).Message);
            e.Package = "Alpha.package";
            e.Replaces.Add("../Old");
            Assert.Equal("The package ../Old.package does not lie inside the Mods\\Packages folder.",
                Assert.Throws<Exception>(() => Actions.Install(e, s, installed)).Message);
            Assert.False(Directory.Exists(Path.Combine(site.Game, "Mods")));
            Assert.Empty(installed.Versions);
        }

        [Fact]
        public void ModsFolderLinesAreAddedToAPlayersResourceCfgOnce()
        {
            var site = new Site();
            var s = new Settings { SimsFolder = site.Game };
            string cfg = Path.Combine(site.Game, "Mods", "Resource.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            File.WriteAllText(cfg, "Priority 900\nPackedFile Mine/*.package\n");
            Game.EnsureModsFolder(s);
            string[] lines = File.ReadAllLines(cfg);
            Assert.Equal(new[] { "Priority 900", "PackedFile Mine/*.package", "", "Priority 500" }, lines.Take(4));
            Assert.Contains("PackedFile Packages/*.package", lines);
            Game.EnsureModsFolder(s);
            Assert.Equal(lines, File.ReadAllLines(cfg));
            Assert.True(Directory.Exists(Path.Combine(site.Game, "Mods", "Packages")));
        }

        [Fact]
        public void SelectionAfterARefillIsTheKeptModOrTheFirstCardNeverAStaleIndex()
        {
            var site = new Site();
            foreach (string n in new[] { "A1", "A2", "A3" }) site.Add(n, "1.0", "Alpha");
            site.Add("B1", "1.0", "Beta");
            site.Place("A1");
            site.Place("B1");
            using (var f = Site.Open(site.Settings()))
            {
                var cards = Site.Field<CardList>(f, "cards");
                Assert.Equal("A1", cards.SelectedItem.Name);
                Site.Field<FlatButton>(f, "tabBrowse").PerformClick();
                Assert.Equal("A2", cards.SelectedItem.Name);
                cards.SelectedIndex = 2;
                Site.Field<SearchBox>(f, "search").Text = "about a";
                Assert.Equal("A3", cards.SelectedItem.Name);
                Site.Field<FlatButton>(f, "tabMine").PerformClick();
                Assert.Equal("A1", Site.Field<Label>(f, "dName").Text);
                Site.Field<FlatButton>(f, "tabBrowse").PerformClick();
                Site.Field<SearchBox>(f, "search").Text = "nothing like it";
                Assert.Equal(-1, cards.SelectedIndex);
            }
        }

        [Fact]
        public void ListScrollsByPartNotchesAndForgetsAHoverPastItsEnd()
        {
            var cards = new CardList { Size = new Size(400, 300) };
            for (int i = 0; i < 10; i++) cards.Items.Add(new ModEntry { Name = "M" + i, Version = "1.0", Package = "M" + i + ".package" });
            cards.EndUpdate();
            cards.Wheel(-60);
            Assert.Equal(37, Site.Field<int>(cards, "offset"));
            Invoke(cards, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 50, 280, 0));
            cards.BeginUpdate();
            cards.Items.RemoveRange(2, 8);
            cards.EndUpdate();
            Invoke(cards, "OnMouseLeave", EventArgs.Empty);
        }

        static void Invoke(Control c, string method, EventArgs e)
        {
            typeof(CardList).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
        }
    }
}
