/*
 * The main window of a mod manager for The Sims 3. It builds a header with two tabs and a search
 * box, a card list on the left, a detail page on the right, and a footer with a status line and
 * buttons. Once the window is shown it fetches the manifest. FillCards then splits the manifest's
 * entries into the "My mods" view and the "Browse" view by whether each mod is present in the game
 * folder, and ShowDetail fills the page for the selected card. Installing, removing and saving
 * settings each end by rebuilding the list, so the shared settings, installed and manifest fields
 * match the disk again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GalviTix.Client
{
    /// <summary>
    /// Holds the three shared pieces of state (settings, installed, manifest) and every control,
    /// and wires the controls' events to the methods below.
    /// </summary>
    internal class MainForm : Form
    {
        readonly CardList cards;
        readonly SearchBox search;

        readonly Label title, subtitle, status, count;
        readonly Panel detail;
        readonly Label dName, dVersion, dStatus, dEmpty;
        readonly RichTextBox dText;
        /// <summary>
        /// Unlike the other controls it is not readonly, and ShowDetail checks it for null before
        /// using it.
        /// </summary>
        DarkScroll dScroll;
        readonly FlatButton install, remove, refresh, settingsBtn, play;
        readonly FlatButton tabMine, tabBrowse;
        /// <summary>
        /// False shows the mods that are present, true shows the ones that are not. FillCards
        /// compares Present(e) against it to pick which entries go into the list.
        /// </summary>
        bool browsing;

        Settings settings;
        /// <summary>
        /// Loaded here, then loaded again from disk on every LoadManifest, so each refresh works on
        /// a fresh copy.
        /// </summary>
        Installed installed;
        /// <summary>
        /// Null until a fetch succeeds, and set back to null when one fails. FillCards and
        /// InstallSelected both check for that.
        /// </summary>
        Manifest manifest;

        public MainForm()
        {
            // Both are loaded before any control exists. The card list only receives them at the
            // end of a successful LoadManifest.
            settings = Settings.Load();
            installed = Installed.Load();

            cards = new CardList();
            search = new SearchBox();

            Text = "Dortero's Sims 3 Mods";
            Width = 1080; Height = 680;
            MinimumSize = new Size(900, 560);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Back; ForeColor = Theme.Text; Font = Theme.Body;
            // If the icon cannot be read from the executable, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
            DoubleBuffered = true;
            // Repaints the cards whenever Theme reports a glyph has arrived. Any exception from
            // that repaint is swallowed, so the callback never throws back into whatever invoked
            // it.
            Theme.GlyphArrived = () => { try { cards.Invalidate(); } catch (Exception) { } };

            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 132;
            header.BackColor = Theme.Back;
            header.Padding = new Padding(24, 16, 24, 0);
            title = new Label();
            title.Text = "Dortero's Sims 3 Mods"; title.Font = Theme.Title; title.ForeColor = Theme.Text;
            title.AutoSize = true; title.Location = new Point(24, 14);
            subtitle = new Label();
            subtitle.Text = "Small mods for The Sims 3 that do one thing each.";
            subtitle.Font = Theme.Body; subtitle.ForeColor = Theme.Muted; subtitle.AutoSize = true;
            subtitle.Location = new Point(26, 52);

            // The two views.
            tabMine = new FlatButton(); tabMine.Text = "My mods"; tabMine.Tab = true;
            tabMine.Width = 90; tabMine.Height = 34; tabMine.Location = new Point(24, 88);
            tabBrowse = new FlatButton(); tabBrowse.Text = "Browse";  tabBrowse.Tab = true;
            tabBrowse.Width = 80; tabBrowse.Height = 34; tabBrowse.Location = new Point(118, 88);
            tabMine.Click += delegate { SetView(false); };
            tabBrowse.Click += delegate { SetView(true); };
            search.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            search.Location = new Point(226, 88); search.Visible = false;
            search.QueryChanged += delegate { FillCards(); };

            header.Controls.Add(title); header.Controls.Add(subtitle);
            header.Controls.Add(tabMine); header.Controls.Add(tabBrowse); header.Controls.Add(search);
            // Draws Theme.Art at the right of the header, scaled to the header height minus 14.
            // For art 400×300 and a 132-high header: ih = 118, iw = 400 × 118 / 300 = 157. The art
            // is skipped when the header is narrower than 560 + 157 = 717, so it never covers the
            // title or the tabs.
            header.Paint += delegate(object sender, PaintEventArgs pe)
            {
                if (Theme.Art == null) return;
                int ih = header.Height - 14;
                int iw = Theme.Art.Width * ih / Theme.Art.Height;
                if (header.Width < 560 + iw) return;
                pe.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                pe.Graphics.DrawImage(Theme.Art, new Rectangle(header.Width - iw - 24, 2, iw, ih));
            };
            // The art's position depends on the header width, so every resize repaints the header.
            header.Resize += delegate { header.Invalidate(); };

            Panel left = new Panel();
            left.Dock = DockStyle.Left;
            left.Width = 440;
            left.BackColor = Theme.Panel;
            left.Padding = new Padding(8, 8, 0, 8);
            count = new Label();
            count.Dock = DockStyle.Top; count.Height = 26;
            count.Font = Theme.Small; count.ForeColor = Theme.Muted;
            count.Padding = new Padding(12, 6, 0, 0);
            cards.Dock = DockStyle.Fill;
            cards.SelectedIndexChanged += delegate { ShowDetail(); };
            // count is added after cards, so WinForms docks it first. It takes the top strip and
            // leaves the rest to the Fill-docked list.
            left.Controls.Add(cards); left.Controls.Add(count);

            detail = new Panel();
            detail.Dock = DockStyle.Fill;
            detail.BackColor = Theme.Back;
            detail.Padding = new Padding(28, 12, 28, 12);
            dName = new Label();
            dName.Font = Theme.Title; dName.ForeColor = Theme.Text; dName.AutoSize = true;
            dName.Location = new Point(28, 10);
            dVersion = new Label();
            dVersion.Font = Theme.Body; dVersion.ForeColor = Theme.Muted; dVersion.AutoSize = true;
            dVersion.Location = new Point(30, 50);
            dStatus = new Label();
            dStatus.Font = Theme.Body; dStatus.AutoSize = true; dStatus.Location = new Point(30, 72);
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Location = new Point(26, 100);
            buttons.Height = 46; buttons.Width = 700;
            buttons.BackColor = Theme.Back;
            install = new FlatButton(); install.Text = "Install";
            remove = new FlatButton(); remove.Text = "Remove"; remove.Quiet = true;
            install.Click += delegate { InstallSelected(); };
            remove.Click += delegate { RemoveSelected(); };
            buttons.Controls.Add(install); buttons.Controls.Add(remove);
            dText = new RichTextBox();
            dText.Location = new Point(28, 156);
            dText.BorderStyle = BorderStyle.None;
            dText.BackColor = Theme.Back; dText.ForeColor = Theme.Text; dText.Font = Theme.Body;
            dText.ReadOnly = true;
            // No scrollbars of its own, so the dark one can sit beside it.
            dText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dText.ScrollBars = RichTextBoxScrollBars.None;
            // detail has no real size yet at this point. The Resize handler below sets the true
            // width and height once layout runs.
            dText.Width = detail.Width - 56;
            dText.Height = 380;
            dText.DetectUrls = false;
            dEmpty = new Label();
            dEmpty.Text = "Pick a mod on the left.";
            dEmpty.Font = Theme.Heading; dEmpty.ForeColor = Theme.Muted; dEmpty.AutoSize = true;
            dEmpty.Location = new Point(28, 20);
            // The custom scrollbar is built over dText and drawn in its own strip to the right of
            // it.
            dScroll = new DarkScroll(dText);
            dScroll.Location = new Point(detail.Width - 28 - 10, 156);
            dScroll.Height = 380;
            dScroll.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            detail.Controls.Add(dName); detail.Controls.Add(dVersion); detail.Controls.Add(dStatus);
            detail.Controls.Add(buttons); detail.Controls.Add(dText); detail.Controls.Add(dScroll);
            detail.Controls.Add(dEmpty);
            // Keeps the text and the scrollbar sized to the panel. 56 is the left and right
            // padding (28 each) and 14 more leaves room for the bar. 156 is the text's top edge
            // below the buttons, and 12 is the bottom padding. The bar sits 38 px in from the
            // right edge.
            detail.Resize += delegate
            {
                dText.Width = detail.ClientSize.Width - 56 - 14;
                dText.Height = detail.ClientSize.Height - 156 - 12;
                dScroll.Left = detail.ClientSize.Width - 28 - 10;
                dScroll.Height = dText.Height;
                dScroll.Invalidate();
            };

            Panel footer = new Panel();
            footer.Dock = DockStyle.Bottom; footer.Height = 48;
            footer.BackColor = Theme.CardSelected;
            status = new Label();
            status.Dock = DockStyle.Fill;
            status.TextAlign = ContentAlignment.MiddleLeft;
            status.Padding = new Padding(16, 0, 0, 0);
            status.ForeColor = Theme.Muted; status.Font = Theme.Small;
            FlowLayoutPanel right = new FlowLayoutPanel();
            right.Dock = DockStyle.Right; right.Width = 500;
            right.FlowDirection = FlowDirection.RightToLeft;
            right.Padding = new Padding(0, 6, 8, 0);
            play = new FlatButton(); play.Text = "Play The Sims 3"; play.Width = 160; play.Height = 32;
            settingsBtn = new FlatButton(); settingsBtn.Text = "Settings"; settingsBtn.Quiet = true;
            settingsBtn.Width = 110; settingsBtn.Height = 32;
            refresh = new FlatButton(); refresh.Text = "Refresh";  refresh.Quiet = true;
            refresh.Width = 110; refresh.Height = 32;
            play.Click += delegate
            {
                // Game.Launch returns the status text to show. A launch that throws is reported in
                // the status line instead.
                try { Say(Game.Launch(settings)); }
                catch (Exception ex) { Say("Could not start the game: " + ex.Message); }
            };
            settingsBtn.Click += delegate { EditSettings(); };
            refresh.Click += delegate { LoadManifest(); };
            right.Controls.Add(play); right.Controls.Add(settingsBtn); right.Controls.Add(refresh);
            footer.Controls.Add(status); footer.Controls.Add(right);

            Panel divider = new Panel();
            divider.Dock = DockStyle.Left; divider.Width = 1;
            divider.BackColor = Theme.Line;

            Panel accent = new Panel();
            accent.Dock = DockStyle.Bottom; accent.Height = 2;
            accent.BackColor = Theme.Ink;
            header.Controls.Add(accent);

            // Docked controls are laid out in reverse order of adding. So the header and footer
            // claim the full width first, then the left panel and divider, and detail fills what
            // is left.
            Controls.Add(detail);
            Controls.Add(divider);
            Controls.Add(left);
            Controls.Add(footer);
            Controls.Add(header);

            // Matches the starting state, browsing false: "My mods" is drawn as the active tab.
            tabBrowse.Quiet = true;
            // The mouse wheel scrolls whatever the pointer is over, wherever that
            // is, rather than only the detail page on the right.
            Application.AddMessageFilter(new WheelRouter(cards, dText, dScroll));
            // With nothing selected yet, this hides the detail controls and shows the "Pick a mod"
            // label.
            ShowDetail();

            // The fetch waits until the form is first on screen instead of running inside the
            // constructor.
            Shown += delegate { LoadManifest(); };
        }

        /// <summary>
        /// Every status message is prefixed with the client version, so it is always visible in the
        /// footer.
        /// </summary>
        void Say(string text) { status.Text = "Client " + Program.Version + "  ·  " + text; }

        // The manifest address, plus who is asking and what they have. Only that
        // last part is the site logging — the mod list itself does not need it.
        string ManifestRequest()
        {
            // With reporting off, the request is just the configured address, with nothing added.
            if (!settings.Report) return settings.ManifestUrl;
            // The id is the first 12 hex digits of a new GUID. It is saved straight away so later
            // requests reuse the same one.
            if (string.IsNullOrEmpty(settings.InstallId))
            { settings.InstallId = Guid.NewGuid().ToString("N").Substring(0, 12); settings.Save(); }
            // Sorting keeps the order of the mods list the same from one request to the next.
            List<string> have = new List<string>(installed.Versions.Keys);
            have.Sort();
            // Each name is escaped, so one with "&", "+" or "#" cannot split the query.
            for (int i = 0; i < have.Count; i++) have[i] = Uri.EscapeDataString(have[i]);
            string query = "id=" + settings.InstallId + "&v=" + Program.Version
                         + "&mods=" + string.Join(",", have.ToArray());
            // The query is joined with "?" or "&" depending on whether the address already has a
            // query. Installed "A" and "B&C" give "mods=A,B%26C".
            return settings.ManifestUrl + (settings.ManifestUrl.Contains("?") ? "&" : "?") + query;
        }

        /// <summary>
        /// Fetches the manifest, derives the icon base, reloads what is installed, hands it to the
        /// card list, rebuilds the list, reports the game folder, and finally checks for a newer
        /// client.
        /// </summary>
        void LoadManifest()
        {
            Say("Fetching the mod list...");
            try { manifest = Manifest.Fetch(ManifestRequest()); }
            catch (Exception ex)
            {
                // On failure the list is rebuilt with a null manifest. That empties it and shows
                // "Could not fetch the mod list."
                Say("Could not fetch the mod list: " + ex.Message);
                manifest = null;
                FillCards();
                return;
            }
            // Icons live beside the manifest, so their address is read off it.
            try
            {
                // This uses the configured address, not the request built above.
                // "a/mods/list.json?x=1" becomes "a/mods". An address with no "/" makes Substring
                // throw, and the icon base is then cleared.
                string m = settings.ManifestUrl;
                int q = m.IndexOf('?');
                if (q >= 0) m = m.Substring(0, q);
                Theme.IconBase = m.Substring(0, m.LastIndexOf('/'));
            }
            catch (Exception) { Theme.IconBase = null; }
            installed = Installed.Load();
            // Runs after installed has been reloaded, so it sees the current state on disk.
            Actions.Adopt(manifest, settings, installed);
            cards.Installed = installed;
            cards.Settings = settings;
            FillCards();
            string folder = Game.Folder(settings);
            Say(Directory.Exists(folder) ? "Game folder: " + folder
                : "Game folder not found at " + folder + ". Start The Sims 3 once, or set the folder under Settings.");
            // The offer needs both a version and a download address in the manifest, and only
            // comes when that version is newer than this client.
            if (manifest.ClientVersion != null && manifest.ClientUrl != null
                && Newer(manifest.ClientVersion, Program.Version))
                OfferUpdate();
        }

        void OfferUpdate()
        {
            string v = manifest.ClientVersion;
            // Declining changes nothing except the status line. The question comes back on the
            // next LoadManifest.
            if (MessageBox.Show(this, "Client " + v + " is available (you have " + Program.Version
                + ").\n\nUpdate now? The installer downloads, runs, and this window closes.",
                "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
            { Say("Client " + v + " is available. Refresh to be asked again."); return; }
            try
            {
                Say("Downloading client " + v + "...");
                // Lets the status text paint before the blocking download starts.
                Application.DoEvents();
                byte[] installer = Net.Download(manifest.ClientUrl, manifest.ClientSha256);
                // The file name is taken from the download address. If that name is empty or does
                // not end in .exe, a name built from the version is used instead.
                string name = Path.GetFileName(new Uri(manifest.ClientUrl).LocalPath);
                if (name.Length == 0 || !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    name = "Sims3Mods-Setup-" + v + ".exe";
                string path = Path.Combine(Store.Dir(), name);
                File.WriteAllBytes(path, installer);
                // The installer is started before this window closes.
                Process.Start(path);
                Close();
            }
            catch (Exception ex)
            { Say("Could not download the update: " + ex.Message + " Get it at " + manifest.ClientUrl); }
        }

        /// <summary>
        /// The active tab is the one that is not Quiet. The search box only appears in the Browse
        /// view.
        /// </summary>
        void SetView(bool browse)
        {
            browsing = browse;
            tabMine.Quiet = browse; tabBrowse.Quiet = !browse;
            tabMine.Invalidate(); tabBrowse.Invalidate();
            search.Visible = browse;
            FillCards();
        }

        /// <summary>
        /// A mod counts as present if its package file exists or Actions.Replaced returns something
        /// for it. Either one puts it in "My mods".
        /// </summary>
        bool Present(ModEntry e)
        {
            return File.Exists(Game.PackagePath(settings, e.Package))
                || Actions.Replaced(e, settings) != null;
        }

        void FillCards()
        {
            // Remembers the current card so it can be selected again after the list is rebuilt, if
            // it is still listed.
            ModEntry keep = Selected();
            // No flicker while the list is being filled in.
            cards.BeginUpdate();
            cards.Items.Clear();
            string query = search.Query.ToLowerInvariant();
            int total = 0, shown = 0;
            string lastGroup = null;
            if (manifest != null)
                foreach (ModEntry e in manifest.Mods)
                {
                    // In "My mods" (browsing false), absent mods are skipped. In Browse, present
                    // ones are skipped.
                    if (Present(e) == browsing) continue;
                    // total counts every mod in the current view before the search filter. shown
                    // counts only those that pass it.
                    total++;
                    // The search applies only in Browse. It is a case-insensitive substring match
                    // on name, summary and details.
                    if (browsing && query.Length > 0
                        && !e.Name.ToLowerInvariant().Contains(query)
                        && !e.Summary.ToLowerInvariant().Contains(query)
                        && !e.Details.ToLowerInvariant().Contains(query)) continue;
                    // A heading is added whenever the group differs from the previous entry's
                    // group. Entries with an empty group get none, and a group that reappears
                    // later gets a second heading.
                    if (e.Group.Length > 0 && e.Group != lastGroup)
                    { cards.Items.Add(ModEntry.Heading(e.Group)); lastGroup = e.Group; }
                    cards.Items.Add(e);
                    shown++;
                }
            cards.EndUpdate();
            // Browse with a query, 3 matches out of 10: "3 of 10 mods you do not have". Without a
            // query and one mod: "1 mod you do not have". In "My mods" no filter applies, so total
            // equals shown.
            if (manifest == null) count.Text = "";
            else if (browsing) count.Text = shown + (query.Length > 0
                ? " of " + total + " mods you do not have" : " mod" + (total == 1 ? "" : "s") + " you do not have");
            else count.Text = total + " mod" + (total == 1 ? "" : "s") + " installed";
            // ShowDetail only resets this text when a card is selected, so the message set here
            // stays visible while the list is empty.
            if (shown == 0)
            {
                if (manifest == null) dEmpty.Text = "Could not fetch the mod list.";
                else if (browsing) dEmpty.Text = query.Length > 0 ? "Nothing matches that." : "You have every mod there is.";
                else dEmpty.Text = "No mods installed yet. Browse to find some.";
            }
            // Arrived from a link: find the mod and show it once, unless the kept one is still listed.
            if (Program.Preselect != null && cards.Items.IndexOf(keep) < 0)
                for (int i = 0; i < cards.Items.Count; i++)
                    if (cards.Items[i].Name == Program.Preselect) { keep = cards.Items[i]; Program.Preselect = null; break; }
            if (keep != null)
            {
                int k = cards.Items.IndexOf(keep);
                if (k >= 0) cards.SelectedIndex = k;
            }
            // Nothing kept or found: the first card is chosen so the page is not left empty. The
            // list ignores a heading, so the loop goes on to the next item.
            for (int i = 0; cards.SelectedIndex < 0 && i < cards.Items.Count; i++) cards.SelectedIndex = i;
            ShowDetail();
        }

        /// <summary>
        /// Compares as System.Version when both parse. "1.10" is then newer than "1.9", which an
        /// ordinal string compare would get wrong. If either fails to parse, the ordinal compare is
        /// used.
        /// </summary>
        public static bool Newer(string a, string b)
        {
            try { return new Version(Pad(a)) > new Version(Pad(b)); }
            catch (Exception) { return String.CompareOrdinal(a, b) > 0; }
        }

        /// <summary>
        /// System.Version needs at least two parts, so a bare "2" becomes "2.0".
        /// </summary>
        static string Pad(string v) { return v.Contains(".") ? v : v + ".0"; }

        ModEntry Selected() { return cards.SelectedItem; }

        /// <summary>
        /// Shows or hides the whole detail page depending on whether a card is selected, then fills
        /// in the name, version, conflicts, status, button labels and text.
        /// </summary>
        void ShowDetail()
        {
            ModEntry e = Selected();
            bool any = e != null;
            if (any) dEmpty.Text = "Pick a mod on the left.";
            dEmpty.Visible = !any;
            foreach (Control c in new Control[] { dName, dVersion, dStatus, dText, install, remove })
                c.Visible = any;
            if (dScroll != null) dScroll.Visible = any;
            if (!any) return;
            dName.Text = Actions.ShownName(e, settings);
            dVersion.Text = "Version " + e.Version
                + (e.Conflicts.Count > 0 ? "   |   Not for use with " + String.Join(", ", e.Conflicts.ToArray()) : "");
            Color sc;
            // The card list supplies the status wording and its colour, so the page matches the
            // card.
            dStatus.Text = cards.StatusOf(e, out sc, false);
            dStatus.ForeColor = sc;
            bool have = File.Exists(Game.PackagePath(settings, e.Package));
            // The label reads "Update" when the status text starts with "Update". Otherwise it is
            // "Reinstall" if the package file exists, or "Install" if not.
            install.Text = dStatus.Text.StartsWith("Update") ? "Update" : (have ? "Reinstall" : "Install");
            // This checks only the package file, so a mod listed as present through
            // Actions.Replaced can still have Remove disabled.
            remove.Enabled = have;
            Describe.Into(dText, (e.Details.Length > 0 ? e.Details : e.Summary) + ChangesText(e));
            if (dScroll != null) dScroll.Invalidate();
        }

        // A mod's changelog, shown on its page. If a version is about to arrive, the
        // changes since what is installed are pulled out on their own first;
        // otherwise the page says what happened to get here.
        string ChangesText(ModEntry e)
        {
            // Each change is read as an array whose first element is a version. It is compared
            // with Newer here and printed with the next two elements.
            if (e.Changes.Count == 0) return "";
            string have = installed.VersionOf(e.Name);
            bool arriving = have != null && Newer(e.Version, have);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            string section = null;
            foreach (string[] ch in e.Changes)
            {
                // With 1.2 installed and 1.4 offered, entries 1.4 and 1.3 fall under WHAT IS NEW
                // and 1.2 under EARLIER CHANGES. When nothing is installed, or no newer version is
                // offered, every entry goes under CHANGES.
                string s = arriving && Newer(ch[0], have) ? "WHAT IS NEW"
                         : (arriving ? "EARLIER CHANGES" : "CHANGES");
                // A heading is written each time the section changes from the previous entry's, so
                // the order of Changes decides how many headings appear.
                if (s != section) { section = s; sb.Append("\n\n").Append(section).Append("\n"); }
                sb.Append("  ").Append(ch[0]).Append("  ").Append(ch[1])
                  .Append("    ").Append(ch[2]).Append("\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns true and tells the user to close the game when it is running. Install and remove
        /// both stop in that case.
        /// </summary>
        bool GameBusy()
        {
            if (!Game.IsRunning()) return false;
            MessageBox.Show(this, "The Sims 3 is running. Close the game and the launcher, then try again.",
                "Game is running", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        /// <summary>
        /// Checks the game, the game folder, conflicts and requirements in that order, then
        /// installs. Any check can end the install before anything is downloaded.
        /// </summary>
        void InstallSelected()
        {
            ModEntry e = Selected();
            if (e == null || GameBusy()) return;
            if (!Directory.Exists(Game.Folder(settings)))
            {
                MessageBox.Show(this, "The Sims 3 folder was not found. Start the game once so it creates its folder, or set it under Settings.",
                    "No game folder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            foreach (string c in e.Conflicts)
            {
                // A conflicting mod is looked for as "<name>.package" under Mods\Packages in the
                // game folder. The user may still choose to go ahead.
                string p = Path.Combine(Game.Folder(settings), "Mods\\Packages\\" + c + ".package");
                if (File.Exists(p) && MessageBox.Show(this, e.Name + " does not work alongside " + c
                    + ", which is installed. Install anyway?", "Conflict",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            }
            // A mod may need another one installed first.
            foreach (string name in e.Requires)
            {
                ModEntry need = null;
                if (manifest != null)
                    foreach (ModEntry m in manifest.Mods) if (m.Name == name) need = m;
                if (need == null)
                {
                    MessageBox.Show(this, e.Name + " needs " + name + ", which is not on the site right now."
                        + " Nothing was installed.", "Needs another mod", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // A required mod is only installed when its package file is missing. One already
                // present is left as it is.
                if (!File.Exists(Game.PackagePath(settings, need.Package)))
                {
                    if (MessageBox.Show(this, e.Name + " needs " + need.Name + " installed first."
                        + " Install " + need.Name + " " + need.Version + " now, then " + e.Name + "?",
                        "Needs another mod", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                        return;
                    try
                    { Say("Downloading " + need.Name + " " + need.Version + "..."); Application.DoEvents();
                      Say(Actions.Install(need, settings, installed)); }
                    catch (Exception ex)
                    { Say("Install failed: " + ex.Message); MessageBox.Show(this, ex.Message, "Install failed", MessageBoxButtons.OK, MessageBoxIcon.Error); cards.Installed = installed; FillCards(); return; }
                }
            }
            try
            {
                Say("Downloading " + e.Name + " " + e.Version + "..."); Application.DoEvents();
                Say(Actions.Install(e, settings, installed) + " Start the game and play.");
            }
            catch (Exception ex)
            {
                Say("Install failed: " + ex.Message);
                MessageBox.Show(this, ex.Message, "Install failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The list is rebuilt whether or not the install succeeded.
            cards.Installed = installed;
            FillCards();
        }

        void RemoveSelected()
        {
            ModEntry e = Selected();
            if (e == null || GameBusy()) return;
            // Returns without a word when the package file is already gone, matching the disabled
            // Remove button.
            if (!File.Exists(Game.PackagePath(settings, e.Package))) return;
            if (MessageBox.Show(this, "Remove " + e.Name + "? Your other mods and your saves are left alone.",
                "Remove", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try { Say(Actions.Remove(e, settings, installed)); }
            catch (Exception ex) { Say("Remove failed: " + ex.Message); }
            cards.Installed = installed;
            FillCards();
        }

        /// <summary>
        /// A modal dialog built in code. Nothing is stored unless Save is pressed, and saving
        /// fetches the manifest again with the new values.
        /// </summary>
        void EditSettings()
        {
            using (Form f = new Form())
            {
                f.Text = "Settings"; f.Width = 640; f.Height = 306;
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.StartPosition = FormStartPosition.CenterParent;
                f.MaximizeBox = false; f.MinimizeBox = false;
                f.BackColor = Theme.Panel; f.ForeColor = Theme.Text; f.Font = Theme.Body;
                Label l1 = new Label(); l1.Text = "Sims 3 folder (empty means Documents\\Electronic Arts\\The Sims 3):";
                l1.Left = 16; l1.Top = 14; l1.Width = 600; l1.ForeColor = Theme.Muted;
                TextBox folder = new TextBox(); folder.Left = 16; folder.Top = 38; folder.Width = 490;
                folder.Text = settings.SimsFolder; folder.BackColor = Theme.CardSelected; folder.ForeColor = Theme.Text; folder.BorderStyle = BorderStyle.FixedSingle;
                FlatButton browse = new FlatButton(); browse.Text = "Browse"; browse.Quiet = true; browse.Left = 514; browse.Top = 34; browse.Width = 100; browse.Height = 30;
                browse.Click += delegate
                { using (FolderBrowserDialog d = new FolderBrowserDialog()) { if (d.ShowDialog(f) == DialogResult.OK) folder.Text = d.SelectedPath; } };
                Label l2 = new Label(); l2.Text = "Mod list address:";
                l2.Left = 16; l2.Top = 76; l2.Width = 600; l2.ForeColor = Theme.Muted;
                TextBox url = new TextBox(); url.Left = 16; url.Top = 100; url.Width = 598;
                url.Text = settings.ManifestUrl; url.BackColor = Theme.CardSelected; url.ForeColor = Theme.Text; url.BorderStyle = BorderStyle.FixedSingle;
                // ExePath is asked once to test the result and again to show it. The label then
                // names the program found, or says none was found yet.
                Label l3 = new Label(); l3.Text = "Game program (empty means found automatically"
                    + (Game.ExePath(settings) != null ? ": " + Game.ExePath(settings) : ", not found yet") + "):";
                l3.Left = 16; l3.Top = 138; l3.Width = 600; l3.ForeColor = Theme.Muted; l3.AutoEllipsis = true;
                TextBox exe = new TextBox(); exe.Left = 16; exe.Top = 162; exe.Width = 490;
                exe.Text = settings.GameExe; exe.BackColor = Theme.CardSelected; exe.ForeColor = Theme.Text; exe.BorderStyle = BorderStyle.FixedSingle;
                FlatButton browseExe = new FlatButton(); browseExe.Text = "Browse"; browseExe.Quiet = true;
                browseExe.Left = 514; browseExe.Top = 158; browseExe.Width = 100; browseExe.Height = 30;
                browseExe.Click += delegate
                { using (OpenFileDialog d = new OpenFileDialog()) { d.Filter = "Programs (*.exe)|*.exe";
                  d.Title = "The Sims 3 program (TS3W.exe or TS3.exe)";
                  if (d.ShowDialog(f) == DialogResult.OK) exe.Text = d.FileName; } };
                CheckBox report = new CheckBox(); report.Text = "Tell the site which mods are installed (a random id and the mod names, nothing else)";
                report.Left = 16; report.Top = 200; report.Width = 600; report.Checked = settings.Report;
                report.ForeColor = Theme.Text;
                FlatButton ok = new FlatButton(); ok.Text = "Save"; ok.Left = 404; ok.Top = 232; ok.Width = 100; ok.Height = 32;
                ok.DialogResult = DialogResult.OK;
                FlatButton cancel = new FlatButton(); cancel.Text = "Cancel"; cancel.Quiet = true;
                cancel.Left = 514; cancel.Top = 232; cancel.Width = 100; cancel.Height = 32;
                cancel.DialogResult = DialogResult.Cancel;
                f.Controls.AddRange(new Control[] { l1, folder, browse, l2, url, l3, exe, browseExe, report, ok, cancel });
                f.AcceptButton = ok; f.CancelButton = cancel;
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    // The folder and program paths are trimmed. An empty value means the automatic
                    // lookup described in the labels.
                    settings.SimsFolder = folder.Text.Trim();
                    settings.GameExe = exe.Text.Trim();
                    settings.Report = report.Checked;
                    // An empty address falls back to Program.DefaultManifest, so the setting is
                    // never left blank.
                    settings.ManifestUrl = url.Text.Trim().Length == 0 ? Program.DefaultManifest : url.Text.Trim();
                    settings.Save();
                    LoadManifest();
                }
            }
        }
    }
}
