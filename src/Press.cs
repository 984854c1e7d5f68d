/*
 * Lets the user edit the shared Press settings in two ways: as a command-line option loop, or as a
 * page in the Settings window. Both read `PressSettings.Current`, write the plane and keep values
 * back into it, and save it after every change.
 */
using System;
using System.Runtime.InteropServices;
using Obvitix.Kit;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Command = Rhino.Commands.Command;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Command-line settings for Press: the plane each curve is pressed onto
    /// (Level: horizontal, at the curve's own mean height; Fit: the curve's
    /// least-squares plane) and whether the original curve is kept.
    /// Run interactively it opens the Settings window on the Press page.
    /// </summary>
    [Guid("20ac8b78-067c-4177-b746-1f388bb6deee")]
    public sealed class PressSettingsCommand : Command
    {
        public override string EnglishName { get { return "PressSettings"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Only non-interactive runs, such as scripts, reach the option loop below. An
            // interactive run opens the window and returns at once.
            if (mode == RunMode.Interactive) { QuickSettingsWindow.Open("Press"); return Result.Success; }
            PressSettings set = PressSettings.Current;
            OptionToggle keep = new OptionToggle(set.Keep, "No", "Yes");
            while (true)
            {
                // A new GetOption is built on each pass, so the plane list always starts at the
                // value saved on the previous pass.
                GetOption go = new GetOption();
                go.SetCommandPrompt(Lang.T("Press 設定", "Press settings"));
                go.AcceptNothing(true);
                // `Array.IndexOf` returns -1 for a stored plane that is not in `Planes`.
                // `Math.Max` turns that into the first entry.
                int listIndex = go.AddOptionList("Plane", PressSettings.PlaneNames,
                                    Math.Max(0, Array.IndexOf(PressSettings.Planes, set.Plane)));
                go.AddOptionToggle("Keep", ref keep);
                GetResult res = go.Get();
                // Enter ends the loop with Success, and anything else, such as Esc, cancels.
                // Values saved on earlier passes stay saved either way.
                if (res != GetResult.Option) return res == GetResult.Nothing ? Result.Success : Result.Cancel;
                // Only the list option changes the plane. The Keep toggle updates through its ref
                // on every pass.
                if (go.Option().Index == listIndex)
                    set.Plane = PressSettings.Planes[go.Option().CurrentListOptionIndex];
                set.Keep = keep.CurrentValue;
                set.Save();
            }
        }
    }

    /// <summary>The Settings page for Press.</summary>
    public sealed class PressPage : SettingsPage
    {
        public override void Concept(Graphics g, RectangleF r, Palette p) { Bands.ZPress(g, r, p); }
        public override string Title { get { return T("Press 設定", "Press Settings"); } }

        private RadioGrid plane;
        private readonly CheckBox keep = new CheckBox();

        protected override Control Create()
        {
            plane = Pick(new[] { "Level", "Fit" }, new[] {
                T("平均の高さで水平に", "horizontal, at the curve's mean height"),
                T("最小二乗の平面へ", "onto the curve's least-squares plane") }, 0, null);
            plane.Pictures(Thumbs.PressPlane, 0);
            TableLayout body = Body();
            body.Rows.Add(new TableRow(Caption(T("平面", "Plane")), plane));
            body.Rows.Add(new TableRow(null, Note(T("カーブごとに、自分の点 (頂点 / 制御点) から決めます", "decided per curve, from its own vertices / control points"))));
            body.Rows.Add(new TableRow(null, Check(keep, T("元のカーブを残す", "keep the original curve"))));
            return body;
        }

        protected override void Fill()
        {
            PressSettings set = PressSettings.Current;
            // A stored plane missing from `Planes` selects the first choice instead of nothing.
            plane.SelectedIndex = Math.Max(0, Array.IndexOf(PressSettings.Planes, set.Plane));
            keep.Checked = set.Keep;
        }

        protected override void Changed()
        {
            PressSettings set = PressSettings.Current;
            // `SelectedIndex` is -1 when nothing is selected, which maps to the first plane.
            set.Plane = PressSettings.Planes[Math.Max(0, plane.SelectedIndex)];
            // `Checked` is a nullable bool, and an indeterminate (null) state counts as not kept.
            set.Keep = keep.Checked == true;
            set.Save();
        }

        protected override void Reset() { PressSettings.Current.Reset(); }
    }
}
