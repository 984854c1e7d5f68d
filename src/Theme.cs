/*
 * Chooses a light or dark palette and paints Eto windows and controls with it so they match
 * Rhino's appearance. Of resolves the mode: an explicit mode wins, then Force, then Rhino's panel
 * brightness. In auto dark mode it takes the background, text and edit-box colours from Rhino
 * itself. Apply switches the Windows title bar through DWM for either palette. Only a dark palette
 * goes on to colour the root, its window and each control in the container's Children according to
 * the control's kind.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
// ライト/ダーク テーマ。Rhino のダークモードに合わせる。
// ・タイトルバー: Windows の DWM で切り替える（失敗したら何もしない）
// ・ウィンドウ/コントロールの地色と文字色をパレットで塗る
// ・SegmentedButton の中のボタンは LoadComplete のあとにも塗り直す
// ・リスト/グリッドは地色に加えて文字色も合わせる
namespace Obvitix.Tools.Rhino
{
    public static partial class Theme
    {
        public static readonly Color Accent = Color.FromArgb(0x2c, 0x78, 0xe0, 0xff);

        /// <summary>
        /// Checked only when Of is called with "auto"; any other value leaves auto detection in
        /// place.
        /// </summary>
        public static string Force;   // null / "light" / "dark"
        static object darkTemplate, darkToggleTemplate;

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Builds a fully opaque colour; alpha is the last argument and is fixed at 255.
        /// </summary>
        static Color C(int r, int g, int b) { return Color.FromArgb(r, g, b, 255); }

        public static Palette Light() { return new Palette { Dark = false,
            Bg = C(240,240,240), Text = C(20,20,22), Faint = C(130,130,136),
            Edit = C(255,255,255), Paper = C(250,250,248), Ink = C(26,26,28),
            Line = C(200,200,204), Pick = C(204, 228, 247) }; }   // #cce4f7
        public static Palette DarkPal() { return new Palette { Dark = true,
            Bg = C(50,50,50), Text = C(234,234,234), Faint = C(150,150,156),
            Edit = C(68,68,68), Paper = C(40,40,42), Ink = C(228,228,230),
            Line = C(86,86,90), Pick = C(62, 92, 124) }; }        // 文字との対比が出るように寄せる

        public static bool RhinoIsDark()
        {
            try { var c = global::Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(global::Rhino.ApplicationSettings.PaintColor.PanelBackground);
                  // Perceived brightness with 0.299/0.587/0.114 weights: a panel of 50,50,50 gives
                  // 50, which is below 128, so dark. If the colour lookup throws, the host's
                  // dark-mode flag is used, and false if that also fails.
                  return 0.299 * c.R + 0.587 * c.G + 0.114 * c.B < 128; }
            catch { try { return global::Rhino.Runtime.HostUtils.RunningInDarkMode; } catch { return false; } }
        }

        static Color FromRhino(global::Rhino.ApplicationSettings.PaintColor p)
        { var c = global::Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(p); return C(c.R, c.G, c.B); }

        /// <summary>mode: "auto" | "light" | "dark"</summary>
        public static Palette Of(string mode = "auto")
        {
            if (mode == "auto" && (Force == "dark" || Force == "light")) mode = Force;
            // Any mode other than "light" or "dark", such as null or "", counts as auto.
            bool auto = mode != "light" && mode != "dark";
            bool dk = mode == "dark" || (auto && RhinoIsDark());
            var p = dk ? DarkPal() : Light();
            // Rhino's own colours are used only when dark was detected, not when it was requested.
            // If a lookup throws, the fields already set keep Rhino's values and the rest keep
            // DarkPal's.
            if (dk && auto)  // Rhino 自身のダークの色に合わせる
                try {
                    p.Bg   = FromRhino(global::Rhino.ApplicationSettings.PaintColor.PanelBackground);
                    p.Text = FromRhino(global::Rhino.ApplicationSettings.PaintColor.TextEnabled);
                    p.Edit = FromRhino(global::Rhino.ApplicationSettings.PaintColor.EditBoxBackground);
                } catch { }
            return p;
        }

        static void Try(Action a) { try { a(); } catch { } }

        public static void Apply(Control root, Palette pal, ICollection<Control> keep = null)
        {
            if (root == null) return;
            // Runs before the light check so that a light palette also turns the title bar back to
            // light.
            Try(() => TitleBar((root as Window) ?? root.ParentWindow, pal.Dark));
            // With a light palette, control colours stay at the platform defaults.
            if (!pal.Dark) return;
            Try(() => root.BackgroundColor = pal.Bg);
            Try(() => { var w = root.ParentWindow; if (w != null) w.BackgroundColor = pal.Bg; });
            IEnumerable<Control> ch;
            // A root that is not a Container has no children to paint.
            try { ch = (root as Container)?.Children ?? new Control[0]; } catch { return; }
            int faint = pal.Faint.ToArgb();
            foreach (var c in ch)
            {
                bool k = keep != null && keep.Contains(c);
                // Colours are compared as ARGB values. A label already coloured Faint keeps its
                // text colour, though `k` only matters in the label/panel branch.
                if (c is TextControl tc) { if (tc.TextColor.ToArgb() == faint) k = true; }   // Faint の文字はそのまま
                if (c is ListBox || c is GridView)
                {
                    Try(() => c.BackgroundColor = pal.Bg); SetText(c, pal.Text);
                }
                else if (c is TextBox || c is NumericStepper || c is DropDown)
                {
                    Try(() => c.BackgroundColor = pal.Edit); SetText(c, pal.Text);
                }
                else if (c is Button) { Try(() => c.BackgroundColor = pal.Edit); SetText(c, pal.Text); Try(() => DarkButton(c, false)); }
                else if (c is SegmentedButton sb)
                { Action paint = () => { foreach (var tb in Segments(sb)) { Try(() => tb.BackgroundColor = pal.Edit); Try(() => tb.TextColor = pal.Text);
                                                                       Try(() => DarkButton(tb, true)); } };
                  paint();
                  Try(() => sb.LoadComplete += (o, e) => Try(paint)); }
                else if (!(c is Drawable))      // ラベルとパネル
                { Try(() => c.BackgroundColor = pal.Bg); if (!k) SetText(c, pal.Text); }
            }
        }

        static IEnumerable<ToggleButton> Segments(Control c)
        {
            // Reads the handler's "Control" property by reflection. A missing property, null
            // handler or non-Container result yields no segments.
            object h = null; try { h = c?.Handler?.GetType().GetProperty("Control")?.GetValue(c.Handler); } catch { }
            if (h is Container ct) foreach (var k in ct.Children) if (k is ToggleButton tb) yield return tb;
        }

        public static void DarkTitle(Window w) { TitleBar(w, true); }

        public static void TitleBar(Window w, bool dark)
        {
            // A no-op off Windows or without a window.
            if (w == null || Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            void Do() { Try(() => {
                var h = w.NativeHandle; if (h == IntPtr.Zero) return;
                int v = dark ? 1 : 0;                       // 0 = 明るい
                DwmSetWindowAttribute(h, 20, ref v, 4); }); }  // DWMWA_USE_IMMERSIVE_DARK_MODE
            // The native handle may still be zero before the window is shown, so the attribute is
            // set again on Shown. Every call adds another handler.
            Try(() => w.Shown += (o, e) => Do());
            Do();
        }

        static void SetText(Control c, Color col)
        {
            // Only these four control kinds get a text colour; any other control is left
            // unchanged.
            if (c is TextControl tc) Try(() => tc.TextColor = col);
            else if (c is NumericStepper ns) Try(() => ns.TextColor = col);
            else if (c is DropDown dd) Try(() => dd.TextColor = col);
            else if (c is ListBox lb) Try(() => lb.TextColor = col);
        }
    }
}
