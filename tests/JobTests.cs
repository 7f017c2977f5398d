using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GalviTix.Client.Tests
{
    // One test a job, through the program as it joins its own parts.
    public class JobTests
    {
        [Fact]
        public void CheckReportsTheManifestAndTheLocalState()
        {
            var site = new Site();
            site.Add("Alpha", "1.2", "", ", \"details\": \"Four\"");
            string url = site.Manifest(), report;
            Assert.Equal(0, site.Run(out report, "--check", url));
            Assert.Equal("manifest: " + url + "\ngenerated: 2026-12-01, client: none\ngame folder: " +
                Path.Combine(site.Home, "Electronic Arts", "The Sims 3") + " (NOT found)\ngame program: NOT found\n" +
                "Alpha 1.2 | installed no | package present no | details 4 chars\n", report);

            Assert.Equal(1, site.Run(out report, "--check", site.Url("missing.json")));
            Assert.StartsWith("FAILED: ", report);
            Assert.Equal(1, report.Split('\n').Length - 1);
        }

        [Fact]
        public void InstallExtractsThePackageAndReplacesTheOlderMod()
        {
            var site = new Site();
            site.Add("Old");
            site.Add("New", "2.0", "", ", \"replaces\": [\"Old\"]");
            string url = site.Manifest(), report;
            string packages = Path.Combine(site.Game, "Mods", "Packages");
            Assert.Equal(0, site.Run(out report, "--install", url, site.Game, "Old"));
            Assert.Equal(Site.Package("Old", "1.0"), File.ReadAllBytes(Path.Combine(packages, "Old.package")));
            Assert.Contains("PackedFile Packages/*.package", File.ReadAllText(Path.Combine(site.Game, "Mods", "Resource.cfg")));
            Assert.EndsWith("recorded version: 1.0\n", report);

            Assert.Equal(0, site.Run(out report, "--install", url, site.Game, "New"));
            Assert.Equal("New 2.0 installed (12 bytes); Old removed, replaced by it.\npackage present: True\n" +
                "Resource.cfg present: True\nrecorded version: 2.0\n", report);
            Assert.False(File.Exists(Path.Combine(packages, "Old.package")));
            Assert.DoesNotContain("Old", File.ReadAllText(Path.Combine(site.Home, ".config", "GalviTix", "installed.json")));
        }

        [Fact]
        public void RemoveDeletesThePackageAndTheRecord()
        {
            var site = new Site();
            site.Add("Alpha");
            string url = site.Manifest(), report;
            site.Run(out report, "--install", url, site.Game, "Alpha");
            Assert.Equal(0, site.Run(out report, "--remove", url, site.Game, "Alpha"));
            Assert.Equal("Alpha removed.\npackage present: False\nResource.cfg present: True\nrecorded version: none\n", report);
        }

        [Fact]
        public void WindowStartsWithMyModsAndAdoptsMatchingPackages()
        {
            var site = new Site();
            site.Add("Alpha", "1.0", "Tools");
            site.Add("Beta", "1.0", "Tools");
            site.Add("Gamma");
            site.Place("Alpha");
            site.Place("Beta", "0.9");   // not the manifest's file: present, but not adopted
            using (var f = Site.Open(site.Settings()))
            {
                Assert.Equal(new[] { "Tools", "Alpha", "Beta" }, Site.Names(f));
                Assert.Equal("2 mods installed", Site.Field<Label>(f, "count").Text);
                Assert.Equal("Client 1.13  ·  Game folder: " + site.Game, Site.Field<Label>(f, "status").Text);
                Assert.Equal("Alpha", Site.Field<Label>(f, "dName").Text);
            }
            Installed installed = Installed.Load();
            Assert.Equal("1.0", installed.VersionOf("Alpha"));
            Assert.Null(installed.VersionOf("Beta"));
        }

        [Fact]
        public void BrowseListsTheModsNotPresentAndSearchNarrowsThem()
        {
            var site = new Site();
            site.Add("Alpha", "1.0", "Tools");
            site.Add("Beta", "1.0", "Looks");
            site.Add("Gamma", "1.0", "Tools");
            site.Add("Delta");
            site.Place("Delta");
            using (var f = Site.Open(site.Settings()))
            {
                Site.Field<FlatButton>(f, "tabBrowse").PerformClick();
                Assert.Equal(new[] { "Tools", "Alpha", "Looks", "Beta", "Tools", "Gamma" }, Site.Names(f));
                Assert.Equal("3 mods you do not have", Site.Field<Label>(f, "count").Text);
                Site.Field<SearchBox>(f, "search").Text = " ABOUT gam ";
                Assert.Equal(new[] { "Tools", "Gamma" }, Site.Names(f));
                Assert.Equal("1 of 3 mods you do not have", Site.Field<Label>(f, "count").Text);
            }
        }

        [Fact]
        public void ModPageShowsVersionStatusButtonDescriptionAndChanges()
        {
            var site = new Site();
            string changes = ", \"changes\": [{\"version\": \"1.2\", \"date\": \"May\", \"note\": \"Faster\"}, " +
                "{\"version\": \"1.1\", \"note\": \"Fix\"}, {\"version\": \"1.0\", \"date\": \"Jan\", \"note\": \"First\"}]";
            site.Add("Alpha", "1.2", "", ", \"conflicts\": [\"Beta\"], \"details\": \"WHAT IT DOES\\n- Runs\\n   fast\"" + changes);
            site.Add("Beta", "1.0", "", ", \"details\": \"  One\\n\\n  Two\"");
            site.Add("Gamma", "1.0", "", changes.Replace("1.2", "0.9"));
            site.Place("Alpha");
            site.Place("Gamma");
            new Installed { Versions = { { "Alpha", "1.0" }, { "Gamma", "1.0" } } }.Save();
            using (var f = Site.Open(site.Settings()))
            {
                var cards = Site.Field<CardList>(f, "cards");
                Assert.Equal("Alpha", Site.Field<Label>(f, "dName").Text);
                Assert.Equal("Version 1.2   |   Not for use with Beta", Site.Field<Label>(f, "dVersion").Text);
                Assert.Equal("Update available: 1.0 installed, 1.2 available", Site.Field<Label>(f, "dStatus").Text);
                Assert.Equal("Update", Site.Field<FlatButton>(f, "install").Text);
                Assert.Equal("WHAT IT DOES\n•  Runs fast\nWHAT IS NEW\n1.2  May\nFaster\n\n1.1\nFix\n\nEARLIER CHANGES\n1.0  Jan\nFirst\n\n",
                    Site.Field<RichTextBox>(f, "dText").Text);

                cards.SelectedIndex = 1;
                Assert.Equal("Installed and up to date, version 1.0", Site.Field<Label>(f, "dStatus").Text);
                Assert.Equal("Reinstall", Site.Field<FlatButton>(f, "install").Text);
                Assert.Equal("About Gamma\n\nCHANGES\n0.9  May\nFaster\n\n1.1\nFix\n\n1.0  Jan\nFirst\n\n", Site.Field<RichTextBox>(f, "dText").Text);

                Site.Field<FlatButton>(f, "tabBrowse").PerformClick();
                Assert.Equal("Not installed", Site.Field<Label>(f, "dStatus").Text);
                Assert.Equal("Install", Site.Field<FlatButton>(f, "install").Text);
                Assert.False(Site.Field<FlatButton>(f, "remove").Enabled);
                Assert.Equal("One\n\nTwo\n\n", Site.Field<RichTextBox>(f, "dText").Text);
            }
        }

        [Fact]
        public void InstallFromTheWindowAndRemoveThroughTheSameCall()
        {
            var site = new Site();
            site.Add("Alpha Beta");
            using (var f = Site.Open(site.Settings()))
            {
                Site.Field<FlatButton>(f, "tabBrowse").PerformClick();
                ModEntry alpha = Site.Field<CardList>(f, "cards").SelectedItem;
                Site.Field<FlatButton>(f, "install").PerformClick();
                Assert.Equal("Client 1.13  ·  Alpha Beta 1.0 installed (19 bytes). Start the game and play.", Site.Field<Label>(f, "status").Text);
                string path = Path.Combine(site.Game, "Mods", "Packages", "Alpha Beta.package");
                Assert.Equal(Site.Package("Alpha Beta", "1.0"), File.ReadAllBytes(path));
                Assert.Equal("1.0", Installed.Load().VersionOf("Alpha Beta"));

                Assert.Equal("Alpha Beta removed.", Actions.Remove(alpha, Site.Field<Settings>(f, "settings"), Site.Field<Installed>(f, "installed")));
                Assert.False(File.Exists(path));
                Assert.Null(Installed.Load().VersionOf("Alpha Beta"));
            }
        }

        [Fact]
        public void PlayStartsTheGameProgramInItsOwnFolder()
        {
            var site = new Site();
            string bin = Path.Combine(site.Dir, "Game", "Bin");
            Directory.CreateDirectory(bin);
            string exe = Path.Combine(bin, "Play.exe"), started = Path.Combine(bin, "started.txt");
            File.WriteAllText(exe, "#!/bin/sh\npwd > pwd.tmp && mv pwd.tmp started.txt\n");
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            var s = new Settings { GameExe = exe };
            Assert.Equal("Starting The Sims 3 from " + exe + ". Have fun.", Game.Launch(s));
            for (int i = 0; i < 100 && !File.Exists(started); i++) Thread.Sleep(50);
            Assert.Equal(bin, File.ReadAllText(started).Trim());

            s.GameExe = Path.Combine(bin, "missing.exe");
            Assert.Equal("The game was not found. Set its program under Settings.", Game.Launch(s));
        }

        [Fact]
        public void SettingsDialogSavesAndAnEmptyAddressFallsBackToTheDefault()
        {
            var site = new Site();
            Settings s = site.Settings();
            s.Report = true;
            using (var f = Site.Open(s))
            {
                Site.Answer("Settings", d =>
                {
                    var boxes = d.Controls.OfType<TextBox>().ToArray();   // folder, address, program
                    boxes[0].Text = " " + site.Dir + " ";
                    boxes[1].Text = "";
                    boxes[2].Text = "C:\\Games\\TS3W.exe";
                    d.Controls.OfType<CheckBox>().Single().Checked = false;
                    ((Button)d.AcceptButton).PerformClick();
                });
                Site.Field<FlatButton>(f, "settingsBtn").PerformClick();
            }
            Settings back = Settings.Load();
            Assert.Equal(new[] { site.Dir, Program.DefaultManifest, "C:\\Games\\TS3W.exe" }, new[] { back.SimsFolder, back.ManifestUrl, back.GameExe });
            Assert.False(back.Report);
            Assert.Equal(12, back.InstallId.Length);
        }

        [Fact]
        public void ClientUpdateRefusesAnInstallerThatFailsItsChecksum()
        {
            var site = new Site();
            byte[] setup = { 77, 90, 1, 2 };
            File.WriteAllBytes(Path.Combine(site.Dir, "Setup.exe"), setup);
            string client = ", \"client\": {\"version\": \"1.14\", \"url\": \"" + site.Url("Setup.exe") + "\", \"sha256\": \"";
            Manifest m = Manifest.Fetch(site.Manifest(client + Site.Hex(setup).ToUpperInvariant() + "\"}"));
            Assert.Equal(setup, Net.Download(m.ClientUrl, m.ClientSha256));

            Site.Answer("Update available", d => d.Controls.OfType<Button>().First(b => b.Text.Contains("Yes")).PerformClick());
            using (var f = Site.Open(site.Settings(client + new string('0', 64) + "\"}")))
                Assert.Equal("Client 1.13  ·  Could not download the update: The download did not match its checksum. Nothing was installed. Get it at "
                    + site.Url("Setup.exe"), Site.Field<Label>(f, "status").Text);
            Assert.False(File.Exists(Path.Combine(Store.Dir(), "Setup.exe")));
        }

        [Fact]
        public void SelectPicksTheNamedModUntilAnotherIsChosen()
        {
            var site = new Site();
            site.Add("Alpha");
            site.Add("Beta");
            site.Place("Alpha");
            site.Place("Beta");
            Program.Preselect = "Beta";
            try
            {
                using (var f = Site.Open(site.Settings()))
                {
                    var cards = Site.Field<CardList>(f, "cards");
                    Assert.Equal("Beta", cards.SelectedItem.Name);
                    cards.SelectedIndex = 0;
                    Site.Field<FlatButton>(f, "tabMine").PerformClick();
                    Assert.Equal("Alpha", cards.SelectedItem.Name);
                    Site.Field<FlatButton>(f, "refresh").PerformClick();
                    Assert.Equal("Alpha", cards.SelectedItem.Name);
                }
            }
            finally { Program.Preselect = null; }
        }

        [Fact]
        public void IconBesideTheManifestArrives()
        {
            var site = new Site();
            using (var bmp = new Bitmap(4, 4)) bmp.Save(Path.Combine(site.Dir, "Alpha Beta.png"), ImageFormat.Png);
            bool arrived = false;
            Theme.GlyphArrived = () => arrived = true;
            Theme.IconBase = new Uri(site.Dir).AbsoluteUri;
            Assert.Null(Theme.Glyph("Alpha Beta"));
            for (int i = 0; i < 100 && !arrived; i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.True(arrived);
            Assert.Equal(4, Theme.Glyph("Alpha Beta").Width);
        }
    }
}
