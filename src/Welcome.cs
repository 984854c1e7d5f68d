using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Obvitix.Kit;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using RC = Rhino.Commands;

namespace Obvitix.Tools.Rhino
{
    /// <summary>Reopens the Welcome window from the menu, a button, or the command line.</summary>
    [Guid("93227dda-ab24-42c5-a783-ff5a76938317")]
    public sealed class QuickWelcomeCommand : RC.Command
    {
        public override string EnglishName { get { return "QuickWelcome"; } }

        protected override RC.Result RunCommand(RhinoDoc doc, RC.RunMode mode)
        {
            WelcomeWindow.Open();
            return RC.Result.Success;
        }
    }

    /// <summary>The installation pane. Shown on the first load; later loads open it only
    /// from <see cref="QuickWelcomeCommand"/>.</summary>
    public sealed class WelcomeWindow : Form
    {
        const string ShownKey = "WelcomeShown";
        const string SampleName = "QuickSample.3dm";
        static WelcomeWindow open;

        readonly Label result;

        /// <summary>The first load of an install: once, at the first Idle, restore the QuickBars
        /// that ship as default, then open the pane. Later loads never run it. Guarded on its own
        /// full setup, so an exception here cannot tear down the whole assembly load in OnLoad.</summary>
        public static void FirstRun(PlugIn plugin)
        {
            // Once the flag is set, later loads return here and never subscribe.
            if (plugin == null || plugin.Settings.GetBool(ShownKey, false)) return;

            EventHandler once = null;
            once = (o, e) =>
            {
                try
                {
                    // Unsubscribed first, so the handler runs only once even if a later step
                    // throws.
                    RhinoApp.Idle -= once;
                    // The flag is set and saved before the bars and the pane, so a failure there
                    // does not repeat the first run on the next load. If saving throws, the flag
                    // still holds in memory for this session.
                    plugin.Settings.SetBool(ShownKey, true);
                    try { plugin.SaveSettings(); } catch (Exception) { }

                    try
                    {
                        // Only the first bar marked Default is applied.
                        QuickBars.Bar first = QuickBars.All.FirstOrDefault(b => b.Default);
                        if (first != null) QuickBars.Apply(first, true);
                    }
                    catch (Exception ex) { RhinoApp.WriteLine("QuickWelcome: " + ex.Message); }

                    // The pane opens even if restoring the bar failed, because that failure is
                    // caught above.
                    Open();
                }
                catch (Exception ex) { RhinoApp.WriteLine("QuickWelcome: " + ex.Message); }
            };
            RhinoApp.Idle += once;
        }

        public static void Open() { Open(null); }

        /// <summary>Opens, or raises the pane already open. <paramref name="at"/> keeps its
        /// screen position when it is reopened for a change of language.</summary>
        static void Open(Point? at)
        {
            try
            {
                // Only one pane at a time; a second call raises the existing one.
                if (open != null) { open.BringToFront(); return; }
                // If reading the preference fails, the current language is kept.
                try { Obvitix.Kit.Lang.Choice = CommonPrefs.Lang(); } catch (Exception) { }
                var w = new WelcomeWindow();
                open = w;
                // The check keeps a late Closed from an older pane from clearing the reference to
                // a newer one, as happens in the rebuild in SetLang.
                w.Closed += delegate { if (open == w) open = null; };
                w.Owner = RhinoEtoApp.MainWindow;
                // Fitting and placing wait for Shown, so the pane has a real size to work from.
                w.Shown += delegate { Guard(() => { w.Fit(); w.Location = at ?? Centre(w); }); };
                w.Show();
            }
            catch (Exception ex) { RhinoApp.WriteLine("QuickWelcome: " + ex.Message); }
        }

        /// <summary>The middle of Rhino's window, kept on screen.</summary>
        static Point Centre(Window w)
        {
            Rectangle main = RhinoEtoApp.MainWindow.Bounds;
            RectangleF work = Screen.FromRectangle(main).WorkingArea;
            Size s = w.Size;
            // With the main window at 0,0 and 1920 by 1080, a 400 by 300 pane lands at 760, 390.
            // The lines below keep an 8 px margin inside the working area. When the pane is larger
            // than that area, the left and top edges win.
            int x = main.X + (main.Width - s.Width) / 2;
            int y = main.Y + (main.Height - s.Height) / 2;
            x = (int)Math.Max(work.X + 8, Math.Min(x, work.X + work.Width - s.Width - 8));
            y = (int)Math.Max(work.Y + 8, Math.Min(y, work.Y + work.Height - s.Height - 8));
            return new Point(x, y);
        }

        WelcomeWindow()
        {
            Title = "(Quick) for Rhino";
            Minimizable = false;
            Maximizable = false;
            Resizable = false;
            ShowInTaskbar = false;
            Padding = PanelKit.WindowPadding;

            var heading = new Label { Text = "(Quick) for Rhino" };
            try
            {
                heading.Font = SystemFonts.Bold(SystemFonts.Default().Size + 3);
            }
            catch { }

            var rows = new TableLayout { Spacing = new Size(0, 8) };
            rows.Rows.Add(new TableRow(heading));
            rows.Rows.Add(new TableRow(PanelKit.Caption(Obvitix.Kit.Lang.T(
                "(Quick) をインストールしました。サンプルファイルを開くと、すべてのコマンドを試せます。",
                "Thank you for installing (Quick). Open the sample file and try every command."), 330)));
            rows.Rows.Add(new TableRow(PanelKit.Caption(Obvitix.Kit.Lang.T(
                "ご自分のファイルでは 9 日間無料です。そのあとはライセンスキーが必要です（USD 18、1 キーで PC 1 台）。",
                "On your own files, it is free for 9 days. After that, you need a key (USD 18, one key for one PC)."), 330)));
            string licence;
            // If the licence line throws, its message is shown in its place.
            try { licence = LicencePage.StateLine(); } catch (Exception ex) { licence = ex.Message; }
            rows.Rows.Add(new TableRow(Wrapped(PanelKit.Header(licence), 330)));

            var lang = new DropDown
            {
                ToolTip = Obvitix.Kit.Lang.T("表示言語（Auto は Rhino の言語）", "display language (Auto follows Rhino)")
            };
            lang.Items.Add("Auto (Rhino)", "auto");
            for (int i = 0; i < Obvitix.Kit.Lang.Codes.Length; i++)
                lang.Items.Add(Obvitix.Kit.Lang.Names[i], Obvitix.Kit.Lang.Codes[i]);
            // Set before the handler is attached, so the initial value does not trigger SetLang.
            lang.SelectedKey = Obvitix.Kit.Lang.Choice;
            lang.SelectedKeyChanged += delegate { Guard(() => SetLang(lang.SelectedKey)); };
            var row = new TableLayout { Spacing = new Size(6, 0) };
            row.Rows.Add(new TableRow(PanelKit.Caption(Obvitix.Kit.Lang.T("言語", "Language"), 0), new TableCell(lang, true)));
            rows.Rows.Add(new TableRow(row));

            // Hidden until OpenSample has something to report.
            result = PanelKit.Note("", 330);
            result.Visible = false;
            rows.Rows.Add(new TableRow(result));

            // Here open is the button, not the static pane reference.
            var open = new Button { Text = "Open Sample" };
            var buy = PanelKit.Button("Buy");
            var options = PanelKit.Button("Settings");
            var ok = PanelKit.Button("OK");
            open.Click += delegate { Guard(OpenSample); };
            buy.Click += delegate { Guard(QuickBuyCommand.Open); };
            // Closed first, so the two windows are not open together.
            options.Click += delegate { Guard(() => { Close(); QuickSettingsWindow.Open(); }); };
            ok.Click += delegate { Close(); };

            var content = new TableLayout { Spacing = new Size(0, 8) };
            content.Rows.Add(new TableRow(rows));
            content.Rows.Add(new TableRow(PanelKit.Buttons(open, buy, options, ok)));
            Content = content;
            PanelKit.Paint(this, content);
        }

        /// <summary>Grows the pane to its content where the screen has the room.</summary>
        void Fit()
        {
            // The pane only grows, never shrinks below its current client size.
            SizeF p = Content.GetPreferredSize(new SizeF(float.PositiveInfinity, float.PositiveInfinity));
            var want = new Size((int)Math.Ceiling(p.Width) + Padding.Horizontal,
                                (int)Math.Ceiling(p.Height) + Padding.Vertical);
            Size cur = ClientSize;
            if (want.Width > cur.Width || want.Height > cur.Height)
                ClientSize = new Size(Math.Max(want.Width, cur.Width), Math.Max(want.Height, cur.Height));
        }

        static Label Wrapped(Label l, int width)
        {
            l.Width = width;
            l.Wrap = WrapMode.Word;
            return l;
        }

        /// <summary>Opens the bundled sample. If it is missing the note says so instead of the
        /// window closing on nothing.</summary>
        void OpenSample()
        {
            string missing = SampleMissing();
            if (missing != null)
            {
                result.Text = missing;
                result.Visible = true;
                return;
            }

            // `-Open` must not run while Eto is still inside the button click.
            Eto.Forms.Application.Instance.AsyncInvoke(delegate
            {
                // Closing here, then opening on the next Idle, lets the pane go before the file
                // loads.
                Guard(delegate { Close(); OpenSampleLater(); });
            });
        }

        /// <summary>Where the sample sits: in the plug-in's own folder.</summary>
        static string SamplePath()
        {
            // When the assembly folder is null, the result is the bare file name.
            return Path.Combine(Path.GetDirectoryName(typeof(WelcomeWindow).Assembly.Location) ?? "", SampleName);
        }

        /// <summary>Why the sample cannot be opened, or null when it can.</summary>
        public static string SampleMissing()
        {
            string path = SamplePath();
            return File.Exists(path) ? null
                : string.Format(Obvitix.Kit.Lang.T("{0} がプラグインのフォルダにありません: {1}", "{0} is not in the plug-in folder: {1}"), SampleName, Path.GetDirectoryName(path));
        }

        /// <summary>Opens the sample on the next idle, so the pane closes first.</summary>
        public static void OpenSampleLater()
        {
            string path = SamplePath();
            EventHandler once = null;
            once = (o, e) =>
            {
                try
                {
                    RhinoApp.Idle -= once;
                    // The path is quoted so that folders with spaces survive; the script is not
                    // echoed.
                    RhinoApp.RunScript("_-Open \"" + path + "\"", false);
                }
                catch (Exception ex) { RhinoApp.WriteLine("QuickWelcome: " + ex.Message); }
            };
            RhinoApp.Idle += once;
        }

        void SetLang(string code)
        {
            // Picking the language already in use does not rebuild the pane.
            if (string.IsNullOrEmpty(code) || code == Obvitix.Kit.Lang.Choice) return;
            CommonPrefs.SetLang(code);
            Obvitix.Kit.Lang.Choice = code;

            // The pane is laid out once, when it is built, so to repaint it is rebuilt in
            // place: the reply to a button otherwise lags a language behind.
            Point pos = Location;
            // The position is captured before Close, so the rebuilt pane reopens where this one
            // stood.
            Eto.Forms.Application.Instance.AsyncInvoke(delegate
            {
                Guard(delegate { Close(); Open(pos); });
            });
        }

        static void Guard(Action a)
        {
            // Exceptions go to the command line and never propagate into Eto or Rhino.
            try { a(); } catch (Exception ex) { RhinoApp.WriteLine("QuickWelcome: " + ex.Message); }
        }
    }
}
