/*
 * Runs one modeless settings window at a time: the left column lists tabs built from the catalog
 * groups, and the right side shows the chosen settings page. The static `open` field holds the
 * live instance, so `Open` either reuses it or builds a new one. Selection runs through
 * SelectName, then Select, then ShowTab or ShowLicence, and ends in ShowPage. ShowPage creates
 * each page lazily, themes it once, reloads it and records the last page and the per-tab page in
 * QuickSettingsState. Changing the language or pressing Run closes the window and reopens it or
 * starts the command afterwards through AsyncInvoke.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Obvitix.Kit;
using Eto.Drawing;
using Eto.Forms;
using Rh = Rhino;
using Rhino.Commands;
using Command = Rhino.Commands.Command;

namespace Obvitix.Tools.Rhino
{
    // Quick の設定窓：左に分類ごとの列（下に Licence）、右に選んだ項目の設定ページ。
    public sealed class QuickSettingsWindow : Form
    {
        /// <summary>
        /// Key is the tab's identity for the per-tab memory: the group's English name, "Toolbars"
        /// or "Other". Pages holds indexes into QuickPages.All in display order. Each Tiers item
        /// pairs the position in Pages where a sub-heading starts with its label.
        /// </summary>
        sealed class Tab { public string Key, Label; public readonly List<int> Pages = new List<int>(); public readonly List<(int, string)> Tiers = new List<(int, string)>(); }
        /// <summary>
        /// The live window; the Closed handler clears it only while it still points at that
        /// instance, so a newer window is never dropped.
        /// </summary>
        static QuickSettingsWindow open;
        /// <summary>
        /// True only while OpenAndWait is pumping; ShowRun and RunShown read it to keep Run
        /// disabled.
        /// </summary>
        static bool holding;
        readonly SettingsPage[] pages;
        /// <summary>
        /// Marks that page i's content already had Theme.Apply, so each page is styled once however
        /// often it is shown.
        /// </summary>
        readonly bool[] themed;
        readonly Label heading;
        readonly Label line;
        readonly Scrollable host;
        readonly Palette pal;
        readonly Drawable band;
        readonly Button run;
        readonly HashSet<SettingsPage> hooked = new HashSet<SettingsPage>();
        readonly List<Tab> tabs = new List<Tab>();
        readonly QuickSideTabs side;
        readonly QuickSideTabs foot;
        /// <summary>
        /// licPage is the Licence page index or -1; tabNow is the selected tab index, or -1 while
        /// Licence is shown.
        /// </summary>
        int licPage = -1, tabNow = -1;
        /// <summary>
        /// Index of the page currently in host; -1 before the first ShowPage.
        /// </summary>
        int shown = -1;

        public static void Open(string name = null)
        {
            try
            {
                // When a window is already open, it is reselected only if a name is given, and its
                // Run button is refreshed because holding may have changed since it was drawn.
                if (open != null)
                {
                    if (name != null) open.SelectName(name);
                    open.ShowRun(open.shown);
                    open.BringToFront();
                    return;
                }
                // The language is set before construction because every label is built through T
                // in the constructor.
                try { Lang.Choice = CommonPrefs.Lang(); } catch { }
                var w = new QuickSettingsWindow();
                open = w;
                w.Closed += (o, e) => { if (open == w) open = null; };
                w.Owner = Rh.UI.RhinoEtoApp.MainWindow;
                // On first show, shrinks the window to the work area with an 8 px margin, centres
                // it on Rhino's main window, then clamps it inside. Example: work area 0..1920,
                // main window X 1500 width 800, window 780: x = 1500+10 = 1510, clamped to
                // 1920-780-8 = 1132.
                w.Shown += (o, e) => Guard(() =>
                {
                    var mw = Rh.UI.RhinoEtoApp.MainWindow.Bounds;
                    var wa = Screen.FromRectangle(mw).WorkingArea;
                    var s = w.Size;
                    int sw = (int)Math.Min(s.Width, wa.Width - 16), sh = (int)Math.Min(s.Height, wa.Height - 16);
                    if (sw != s.Width || sh != s.Height) w.Size = s = new Size(sw, sh);
                    int x = mw.X + (mw.Width - s.Width) / 2, y = mw.Y + (mw.Height - s.Height) / 2;
                    x = (int)Math.Max(wa.X + 8, Math.Min(x, wa.X + wa.Width - s.Width - 8));
                    y = (int)Math.Max(wa.Y + 8, Math.Min(y, wa.Y + wa.Height - s.Height - 8));
                    w.Location = new Point(x, y);
                });
                // Without a name, the last page saved in QuickSettingsState comes back.
                w.SelectName(name ?? QuickSettingsState.Current.Page);
                w.Show();
            }
            catch (Exception ex) { Rh.RhinoApp.WriteLine("QuickSettings: " + ex.Message); }
        }

        /// 項目の表からではなくコマンドの「途中」から開けられた時に使う。閉じるまで戻らない。
        public static void OpenAndWait(string name)
        {
            // Set before Open so the first ShowRun already disables Run.
            holding = true;
            try
            {
                Open(name);
                // Ends when the Closed handler clears open; RhinoApp.Wait lets Rhino process
                // events so the window stays usable while the caller is blocked, and the sleep
                // avoids a busy spin.
                while (open != null)
                {
                    Rh.RhinoApp.Wait();
                    Thread.Sleep(15);
                }
            }
            catch (Exception ex) { Rh.RhinoApp.WriteLine("QuickSettings: " + ex.Message); }
            finally { holding = false; }
        }

        void SelectName(string name)
        {
            // Tries an exact page name first, then the catalog group containing the name (that tab
            // opens at its remembered page), then the saved last page; Select turns a missing
            // index into page 0.
            int i = QuickPages.IndexOf(name ?? "");
            if (i >= 0) { Select(i); return; }
            var g = name == null ? null : QuickCatalog.GroupOf(name);
            int ti = g == null ? -1 : tabs.FindIndex(t => t.Key == g.En);
            if (ti >= 0) { ShowTab(ti, -1); return; }
            Select(QuickPages.IndexOf(QuickSettingsState.Current.Page));
        }

        QuickSettingsWindow()
        {
            // Entries stay null until ShowPage first needs that page.
            pages = new SettingsPage[QuickPages.All.Length];
            themed = new bool[QuickPages.All.Length];
            heading = new Label { Font = SystemFonts.Bold(SystemFonts.Default().Size + 1) };
            line = new Label { Wrap = WrapMode.Word };
            host = new Scrollable { Border = BorderType.None, ExpandContentWidth = false, ExpandContentHeight = false };
            pal = Theme.Of("auto");
            // Concept strip; ShowPage makes it visible only for pages with HasConcept.
            band = new Drawable { Height = 96, Visible = false };
            run = new Button();
            Title = T("(Quick) 設定", "(Quick) Settings");
            Minimizable = false; Maximizable = false; Resizable = true;
            Padding = new Padding(8);
            ClientSize = new Size(780, 620);
            MinimumSize = new Size(600, 400);

            // Must run before the side tabs are filled and before the foot checks licPage.
            BuildTabs();
            side = new QuickSideTabs(pal);
            var gs = new QuickSideTabs.Genre[tabs.Count];
            for (int ti = 0; ti < tabs.Count; ti++)
            {
                // Each Genre mirrors one Tab, so Picked hands back a tab index and page index that
                // ShowTab understands.
                var g = gs[ti] = new QuickSideTabs.Genre { Label = tabs[ti].Label };
                foreach (var tier in tabs[ti].Tiers) g.Tiers.Add(tier);
                foreach (int p in tabs[ti].Pages)
                {
                    g.Pages.Add(p);
                    g.Names.Add(QuickPages.All[p].Item1);
                    g.Cats.Add(CatName(QuickCatalog.Find(QuickPages.All[p].Item1)));
                }
            }
            side.SetGenres(gs);
            side.Picked += (k, i) => Guard(() => ShowTab(k, i));
            foot = new QuickSideTabs(pal) { Height = 42 };
            var lic = new QuickSideTabs.Genre { Label = T("ライセンス", "Licence") };
            // The foot shows a Licence entry only when such a page exists; its Picked handler
            // ignores the indexes.
            foot.SetGenres(licPage >= 0 ? new[] { lic } : new QuickSideTabs.Genre[0]);
            foot.Picked += (k, i) => Guard(ShowLicence);
            var left = new TableLayout { Spacing = new Size(0, 0) };
            left.Rows.Add(new TableRow(new TableCell(side)) { ScaleHeight = true });
            left.Rows.Add(new TableRow(new TableCell(foot)));
            line.TextColor = pal.Faint;

            var defaults = new Button { Text = "Defaults", ToolTip = T("このページだけ既定に戻す", "this page only") };
            var close = new Button { Text = "Close" };
            var lang = new DropDown { ToolTip = T("表示言語（Auto は Rhino の言語）", "display language (Auto follows Rhino)") };
            lang.Items.Add("Auto (Rhino)", "auto");
            for (int i = 0; i < Lang.Codes.Length; i++) lang.Items.Add(Lang.Names[i], Lang.Codes[i]);
            lang.SelectedKey = Lang.Choice;
            lang.SelectedKeyChanged += (o, e) => Guard(() => SetLang(lang.SelectedKey));
            // Resets only the visible page.
            defaults.Click += (o, e) => Guard(() => { if (shown >= 0) pages[shown].Defaults(); });
            close.Click += (o, e) => Guard(Close);
            run.Click += (o, e) => Guard(RunShown);

            var page = new TableLayout { Spacing = new Size(0, 6) };
            page.Rows.Add(new TableRow(new TableCell(heading)));
            page.Rows.Add(new TableRow(new TableCell(line)));
            page.Rows.Add(new TableRow(new TableCell(band)));
            page.Rows.Add(new TableRow(new TableCell(host)) { ScaleHeight = true });

            // Fills the strip with the paper colour, draws a one-pixel border offset by half a
            // pixel, then lets the page draw its concept; errors are logged instead of escaping
            // the paint handler.
            band.Paint += (o, e) => { try { var sp = shown >= 0 ? pages[shown] : null; if (sp == null || !sp.HasConcept) return; var gph = e.Graphics; gph.AntiAlias = true; var r = new RectangleF(0, 0, band.Width, band.Height); gph.FillRectangle(pal.Paper, r); using (var p = new Pen(pal.Line)) gph.DrawRectangle(p, 0.5f, 0.5f, band.Width - 1, band.Height - 1); sp.Concept(gph, r, pal); } catch (Exception ex) { Rh.RhinoApp.WriteLine("QuickSettings concept: " + ex.Message); } };

            var split = new TableLayout { Spacing = new Size(0, 0) };
            // The left column keeps its natural width while the framed page area takes the rest.
            split.Rows.Add(new TableRow(new TableCell(left, false), new TableCell(new QuickSideFrame(pal, page), true)) { ScaleHeight = true });

            var bottom = new TableLayout { Spacing = new Size(6, 0) };
            bottom.Rows.Add(new TableRow(defaults, new TableCell(null, true), new Label { Text = T("言語", "Language"), VerticalAlignment = VerticalAlignment.Center }, lang, run, close));

            var outer = new TableLayout { Spacing = new Size(0, 8) };
            outer.Rows.Add(new TableRow(new TableCell(split)) { ScaleHeight = true });
            outer.Rows.Add(new TableRow(bottom));
            Content = outer;
            if (pal.Dark) try { BackgroundColor = pal.Bg; } catch { }
            Theme.Apply(outer, pal);
        }

        void SetLang(string code)
        {
            // Ignores an empty or unchanged code, so reselecting the current language does
            // nothing.
            if (string.IsNullOrEmpty(code) || code == Lang.Choice) return;
            CommonPrefs.SetLang(code);
            Lang.Choice = code;
            string page = shown >= 0 ? QuickPages.All[shown].Item1 : null;
            var loc = Location;
            // The window is rebuilt rather than relabelled, since labels are fixed at
            // construction; this runs after the current event returns, and the same page and
            // position are restored on the new window.
            Application.Instance.AsyncInvoke(() => Guard(() =>
            {
                Close();
                Open(page);
                if (open != null) open.Location = loc;
            }));
        }

        /// 分類名を表示言語で返す。英語では出さず、訳の無い言語（原文のまま）でも出さない。
        static string CatName(QuickCatalog.Entry e)
        {
            // A null entry gives "". A name appears only outside English, and only when the
            // language is Japanese or Lang.Tr changed the text; a language with no translation
            // gets "" rather than the Japanese source.
            if (e == null) return "";
            var L = Lang.Current;
            if (L == "en") return "";
            string c = Lang.Tr(e.Ja);
            return c != e.Ja || L == "ja" ? c : "";
        }

        /// 列は Toolbars、仕分け表の群の順、最後に Other。Licence は下の別枠。
        /// 仕分け表に無い設定は Other。
        void BuildTabs()
        {
            // placed keeps each page in one tab only: Toolbar and Licence are claimed first, and a
            // page listed in two groups stays in the first.
            var placed = new bool[QuickPages.All.Length];
            int tv = QuickPages.IndexOf("Toolbar");
            if (tv >= 0) { AddTab("Toolbars", T("ツールバー", "Toolbars")).Pages.Add(tv); placed[tv] = true; }
            int li = QuickPages.IndexOf("Licence");
            if (li >= 0) { licPage = li; placed[li] = true; }
            foreach (var g in QuickCatalog.Groups)
            {
                // This local shadows the T method, hence the qualified calls; the tab is created
                // lazily, so a group with no existing pages gets no tab.
                Tab T = null;
                QuickCatalog.Tier lastTier = null;
                foreach (var e in g.Entries)
                {
                    int i = QuickPages.IndexOf(e.Name);
                    if (i < 0 || placed[i]) continue;
                    if (T == null) T = AddTab(g.En, QuickSettingsWindow.T(g.Ja, g.En));
                    var tier = g.TierOf(e.Name);
                    // A heading is added only when the tier object changes, at the position of its
                    // first page. Example: two pages in tier A, then one in tier B, gives (0, A)
                    // and (2, B).
                    if (tier != null && !ReferenceEquals(tier, lastTier))
                    {
                        T.Tiers.Add((T.Pages.Count, QuickSettingsWindow.T(tier.Ja, tier.En)));
                        lastTier = tier;
                    }
                    T.Pages.Add(i);
                    placed[i] = true;
                }
            }
            Tab rest = null;
            // Every page not placed so far goes into Other, in QuickPages order.
            for (int i = 0; i < placed.Length; i++) if (!placed[i])
                {
                    if (rest == null) rest = AddTab("Other", T("その他", "Other"));
                    rest.Pages.Add(i);
                }
        }

        Tab AddTab(string key, string label)
        {
            var tab = new Tab { Key = key, Label = label };
            tabs.Add(tab);
            return tab;
        }

        int TabOf(int page)
        {
            // Returns the first tab holding the page; because of placed there is at most one.
            for (int k = 0; k < tabs.Count; k++) if (tabs[k].Pages.Contains(page)) return k;
            return -1;
        }

        void ShowTab(int k, int i)
        {
            if (k < 0 || k >= tabs.Count) return;
            var tb = tabs[k];
            if (tb.Pages.Count == 0) return;
            // When i is not in this tab (for example -1 from SelectName), the page remembered for
            // this tab is used, and otherwise the tab's first page.
            if (!tb.Pages.Contains(i))
            {
                // この列で前に開いていた項目へ。それもここに無い時は先頭へ。
                string was = null; try { var saved = QuickSettingsState.Current.Tabs; if (saved != null) saved.TryGetValue(tb.Key, out was); } catch { }
                i = was != null ? QuickPages.IndexOf(was) : -1;
                if (!tb.Pages.Contains(i)) i = tb.Pages[0];
            }
            tabNow = k;
            side.Show(k, i);
            // Clears the Licence highlight in the foot.
            foot.Show(-1, -1);
            ShowPage(i);
        }

        void ShowLicence()
        {
            if (licPage < 0) return;
            // tabNow is -1 so ShowPage does not record Licence as a tab's remembered page.
            tabNow = -1;
            side.Show(-1, -1);
            foot.Show(0, licPage);
            ShowPage(licPage);
        }

        void Select(int i)
        {
            // Any out-of-range index, including -1 from an unknown saved name, becomes page 0.
            if (i < 0 || i >= pages.Length) i = 0;
            if (i == licPage) { ShowLicence(); return; }
            int k = TabOf(i);
            if (k < 0) { ShowPage(i); return; }
            ShowTab(k, i);
        }

        void ShowPage(int i)
        {
            if (i < 0 || i >= pages.Length) return;
            // Built on first show from the factory in QuickPages.All, then cached.
            var page = pages[i] ?? (pages[i] = QuickPages.All[i].Item2());
            var panel = page.Content;
            if (!themed[i]) { Theme.Apply(panel, pal); themed[i] = true; }
            // Load runs on every show, so controls reflect the stored settings each time.
            page.Load();
            heading.Text = page.Title;
            var e = QuickCatalog.Find(QuickPages.All[i].Item1);
            string cat = CatName(e);
            line.Text = e == null ? "" : ((cat.Length > 0 ? cat + " ― " : "") + T(e.LineJa, e.LineEn));
            // Content is swapped only when the page changes; hooked attaches the Updated handler
            // once per page, and that handler repaints only while its page is still shown.
            if (shown != i)
            {
                host.Content = panel;
                if (hooked.Add(page)) page.Updated += (o, e2) => { try { if (pages[shown] == (object)page) { band.Invalidate(); heading.Text = page.Title; } } catch { } };
            }
            shown = i;
            band.Visible = page.HasConcept;
            if (band.Visible) band.Invalidate();
            ShowRun(i);
            {
                // Always records the last page; it also records the page for the current tab when
                // the page belongs to that tab, and saves only when something changed.
                var s = QuickSettingsState.Current;
                string nm = QuickPages.All[i].Item1; bool ch = s.Page != nm;
                s.Page = nm;
                if (tabNow >= 0 && tabNow < tabs.Count && tabs[tabNow].Pages.Contains(i))
                {
                    if (s.Tabs == null) s.Tabs = new Dictionary<string, string>();
                    string key = tabs[tabNow].Key, old;
                    if (!s.Tabs.TryGetValue(key, out old) || old != nm) { s.Tabs[key] = nm; ch = true; }
                }
                if (ch) s.Save();
            }
        }

        static Guid CommandOf(int i)
        {
            // Guid.Empty means no command of that name, which disables Run.
            if (i < 0 || i >= QuickPages.All.Length) return Guid.Empty;
            try { return Command.LookupCommandId(QuickPages.All[i].Item1, true); }
            catch { return Guid.Empty; }
        }

        void ShowRun(int i)
        {
            string n = i >= 0 && i < QuickPages.All.Length ? QuickPages.All[i].Item1 : "";
            run.Text = "Run " + n;
            // Disabled while holding, because the command that opened the window continues once it
            // closes.
            run.Enabled = !holding && CommandOf(i) != Guid.Empty;
            run.ToolTip = holding ? T("コマンドの途中で開いています。閉じるとそのコマンドが新しい設定で続きます", "opened from a running command: close this window and that command goes on with the new settings")
                                  : T("窓を閉じてこのコマンドを始める（設定は保存済み）", "close this window and start the command (settings are already saved)");
        }

        void RunShown()
        {
            // Rechecks ShowRun's conditions at click time.
            if (holding || shown < 0 || CommandOf(shown) == Guid.Empty) return;
            string name = QuickPages.All[shown].Item1;
            // Closes first, then runs the command on the next Idle; the handler removes itself
            // before RunScript so it fires once. In a Rhino macro, "!" cancels any running command
            // and "_" marks an English command name.
            Application.Instance.AsyncInvoke(() => Guard(() =>
            {
                Close();
                EventHandler once = null;
                once = (o, e) => { try { Rh.RhinoApp.Idle -= once; Rh.RhinoApp.RunScript("!_" + name, false); } catch (Exception ex) { Rh.RhinoApp.WriteLine("QuickSettings run: " + ex.Message); } };
                Rh.RhinoApp.Idle += once;
            }));
        }

        /// ページごとに窓のスクリーンショットを撮る ― 色の確認用。
        public static void Shots(string dir, string mode, string[] names, string prefix = null)
        {
            try
            {
                // Closes any open window so a fresh one is built under the forced theme; Force is
                // cleared again when done or on error.
                Theme.Force = mode;
                if (open != null) { open.Close(); open = null; }
                Open(names.Length > 0 ? names[0] : null);
                var win = open;
                if (win == null) return;
                var wa = Screen.FromRectangle(win.Bounds).WorkingArea;
                // Makes the window as tall as the work area allows, up to 1300, near the top of
                // the screen.
                win.Height = (int)Math.Min(wa.Height - 20, 1300);
                win.Location = new Point(win.Location.X, (int)wa.Y + 10);
                // Two timer ticks per page: phase 0 selects the page, and phase 1, half a second
                // later, captures it after it has painted.
                int k = 0, phase = 0;
                var t = new UITimer { Interval = 0.5 };
                t.Elapsed += (o, e) =>
                {
                    try
                    {
                        if (k >= names.Length) { t.Stop(); Theme.Force = null; Rh.RhinoApp.WriteLine("Shots done " + mode); return; }
                        if (phase == 0) { win.Select(QuickPages.IndexOf(names[k])); phase = 1; return; }
                        // Bounds are logical units scaled by LogicalPixelSize for CopyFromScreen;
                        // a width of 780 at 1.5 becomes 1170.
                        var b = win.Bounds; float s = 1; try { s = win.Screen.LogicalPixelSize; } catch { }
                        int X = (int)(b.X * s), Y = (int)(b.Y * s), W = (int)(b.Width * s), H = (int)(b.Height * s);
                        using (var bmp = new System.Drawing.Bitmap(W, H))
                        {
                            using (var g = System.Drawing.Graphics.FromImage(bmp)) g.CopyFromScreen(X, Y, 0, 0, new System.Drawing.Size(W, H));
                            // Saves each file as prefix (or mode), an underscore and the page
                            // name, with a .png extension.
                            bmp.Save(Path.Combine(dir, (prefix ?? mode) + "_" + names[k] + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                        }
                        k++; phase = 0;
                    }
                    catch (Exception ex) { t.Stop(); Theme.Force = null; Rh.RhinoApp.WriteLine("Shots: " + ex.Message); }
                };
                t.Start();
            }
            catch (Exception ex) { Theme.Force = null; Rh.RhinoApp.WriteLine("Shots: " + ex.Message); }
        }

        static bool IsJa => Lang.IsJa;
        static string T(string ja, string en) { return Lang.T(ja, en); }
        /// <summary>
        /// Logs exceptions from UI handlers to the Rhino command line instead of letting them
        /// escape the event.
        /// </summary>
        static void Guard(Action a) { try { a(); } catch (Exception ex) { Rh.RhinoApp.WriteLine("QuickSettings: " + ex.Message); } }
    }
}
