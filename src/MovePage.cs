/*
 * Provides a settings page and two Rhino commands for moving objects. The page copies
 * MoveSettings.Current into its controls in Fill. Changed writes every control back and saves,
 * mapping each radio grid's index to the matching entry of MoveSettings.Anchors or Distances.
 * MoveTap and MoveToClick both pick objects with Mover.Pick and can widen the pick to whole
 * groups. Each then reads a target with GetPoint while Mover.DragBox previews the box, and passes
 * one translation vector to Mover.Translate. MoveTap also stores the anchor chosen on its command
 * line in the same settings.
 */
using System;
using Obvitix.Kit;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Obvitix.Tools.Rhino
{
    public sealed class MovePage : SettingsPage
    {
        private readonly CheckBox groups = new CheckBox();
        private RadioGrid anchorGrid, distGrid;
        private readonly CheckBox select = new CheckBox();
        public override void Concept(Graphics g, RectangleF r, Palette p) { Bands.ZMove(g, r, p); }
        public override string Title { get { return T("Move 設定", "Move Settings"); } }
        protected override Control Create()
        {
            // Grid positions are turned into settings by index through MoveSettings.Anchors in
            // Fill and Changed, so the label order here has to follow that array.
            anchorGrid = Pick(new[] { "Center", "Bottom", "Top" },
                new[] { T("箱の中心をクリック点へ", "the box center goes to the click"),
                    T("底面の中心をクリック点へ", "the bottom center goes to the click"),
                    T("上面の中心をクリック点へ", "the top center goes to the click") }, 0);
            anchorGrid.Pictures(Thumbs.Anchors(Ck.Anchor.Center, Ck.Anchor.Bottom, Ck.Anchor.Top), 0);
            distGrid = Pick(new[] { "0", "Last" },
                new[] { T("毎回 0 から入力", "start from 0 every time"), T("前回の距離をそのまま Enter で", "Enter repeats the last distance") }, 0);
            var t = new TableLayout { Spacing = new Eto.Drawing.Size(10, 8) };
            t.Rows.Add(new TableRow(null, Check(groups, T("グループはまとめて動かす", "move whole groups"))));
            t.Rows.Add(new TableRow(null, Note(T("Drop / Swap / Shuffle / Root も従います", "Drop / Swap / Shuffle / Root follow it too"))));
            t.Rows.Add(new TableRow(Caption(T("MoveTap の基準", "MoveTap anchor")), anchorGrid));
            t.Rows.Add(new TableRow(null, Note(T("コマンド中の Anchor でも切り替えられます", "Anchor on the command line flips it too"))));
            t.Rows.Add(new TableRow(Caption(T("MoveX/Y/Z の既定値", "MoveX/Y/Z default")), distGrid));
            t.Rows.Add(new TableRow(null, Check(select, T("動かしたものを選択したままにする", "leave the moved objects selected"))));
            return t;
        }
        protected override void Fill()
        {
            var m = MoveSettings.Current;
            groups.Checked = m.Groups;
            // IndexOf returns -1 for a stored value that is not in the array, and Math.Max turns
            // that into the first entry instead of an invalid selection.
            anchorGrid.SelectedIndex = Math.Max(0, Array.IndexOf(MoveSettings.Anchors, m.Anchor));
            distGrid.SelectedIndex = Math.Max(0, Array.IndexOf(MoveSettings.Distances, m.Distance));
            select.Checked = m.SelectMoved;
        }
        protected override void Changed()
        {
            var m = MoveSettings.Current;
            m.Groups = groups.Checked == true;
            // This is the same guard in the other direction: a negative selected index is read as
            // entry 0.
            m.Anchor = MoveSettings.Anchors[Math.Max(0, anchorGrid.SelectedIndex)];
            m.Distance = MoveSettings.Distances[Math.Max(0, distGrid.SelectedIndex)];
            m.SelectMoved = select.Checked == true;
            // Every edit saves at once, so the stored settings track the page without a separate
            // apply step.
            m.Save();
        }
        protected override void Reset() { MoveSettings.Current.Reset(); }
    }

    // Translate picked objects so that an anchor of their box lands on a clicked point,
    // with a drag preview of the box.
    // Anchor switches between the box's center, bottom, and top on the command line.
    [System.Runtime.InteropServices.Guid("a22fd842-eb65-4b0f-aa47-344c10e0a6cc")]
    public sealed class MoveTapCommand : global::Rhino.Commands.Command
    {
        public override string EnglishName { get { return "MoveTap"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;
            var s = MoveSettings.Current;
            RhinoObject[] picked = Mover.Pick(Lang.T("移動するオブジェクトを選択", "Objects to move"), false, out GetResult res, "Move", mode);
            if (picked == null) return Result.Cancel;
            if (s.Groups) picked = Mover.WithGroups(doc, picked);
            var bb = Mover.Box(picked);
            if (!bb.IsValid) return Result.Failure;

            // anchor is the working index into MoveSettings.Anchors. The DragBox callback captures
            // this variable and reads it each time it runs, so choices made in the loop below move
            // the preview's reference point.
            int anchor = Math.Max(0, Array.IndexOf(MoveSettings.Anchors, s.Anchor));
            var gp = new GetPoint();
            gp.SetCommandPrompt(Lang.T("移動先", "Target"));
            gp.PermitObjectSnap(true);
            Mover.DragBox(gp, bb, () => MoveSettings.AnchorOf(bb, MoveSettings.Anchors[anchor]));
            GetResult gr;
            while (true)
            {
                // Options are cleared and added again on every pass, so the Anchor list always
                // shows the current choice as its selected item.
                gp.ClearCommandOptions();
                int iAnchor = gp.AddOptionList("Anchor", new[] { "Center", "Bottom", "Top" }, anchor);
                SettingsOption.Add(gp);
                gr = gp.Get();
                if (gr != GetResult.Option) break;
                // If the option opened the settings page, the anchor is read again from the stored
                // settings, which may have changed there. Otherwise only the Anchor list can
                // change it.
                if (SettingsOption.Picked(gp, "Move", mode))
                    anchor = Math.Max(0, Array.IndexOf(MoveSettings.Anchors, s.Anchor));
                else if (gp.Option().Index == iAnchor)
                    anchor = gp.Option().CurrentListOptionIndex;
            }
            // The anchor is saved before the result is checked, so it persists even when the user
            // cancels. It must also run before the move below, which reads s.Anchor rather than
            // the local index.
            if (MoveSettings.Anchors[anchor] != s.Anchor) { s.Anchor = MoveSettings.Anchors[anchor]; s.Save(); }
            if (gr != GetResult.Point) return Result.Cancel;

            // The move carries the chosen anchor point of the box onto the click. For example, an
            // anchor point at (0,0,5) and a click at (10,0,0) give a move of (10,0,-5).
            var move = gp.Point() - MoveSettings.AnchorOf(bb, s.Anchor);
            // A move shorter than a thousandth of the absolute tolerance leaves the objects
            // untouched and reports Nothing. At a tolerance of 0.01 that limit is 0.00001.
            if (move.Length < doc.ModelAbsoluteTolerance * 0.001) return Result.Nothing;
            int n = Mover.Translate(doc, picked, _ => move, s.SelectMoved);
            RhinoApp.WriteLine(Lang.T("MoveTap: {0} 個を移動", "MoveTap: {0} moved"), n);
            return Result.Success;
        }
    }

    // Two-click Move: pick a point to move from, then a target.
    [System.Runtime.InteropServices.Guid("e5d97988-0f5b-43c6-b407-c2a920ed6c33")]
    public sealed class MoveToClickCommand : global::Rhino.Commands.Command
    {
        public override string EnglishName { get { return "MoveToClick"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;
            var s = MoveSettings.Current;
            RhinoObject[] picked = Mover.Pick(Lang.T("移動するオブジェクトを選択", "Objects to move"), false, out GetResult res, "Move", mode);
            if (picked == null) return Result.Cancel;
            if (s.Groups) picked = Mover.WithGroups(doc, picked);

            var from = new GetPoint();
            from.SetCommandPrompt(Lang.T("移動元の点", "Point to move from"));
            from.PermitObjectSnap(true);
            if (from.Get() != GetResult.Point) return Result.Cancel;

            var to = new GetPoint();
            to.SetCommandPrompt(Lang.T("移動先の点", "Point to move to"));
            to.PermitObjectSnap(true);
            // The second pick draws a line from the first point, and the box preview is offset
            // from that same point, so it follows the cursor as the final move would.
            to.SetBasePoint(from.Point(), true);
            to.DrawLineFromPoint(from.Point(), true);
            Mover.DragBox(to, Mover.Box(picked), () => from.Point());
            if (to.Get() != GetResult.Point) return Result.Cancel;

            var move = to.Point() - from.Point();
            if (move.Length < doc.ModelAbsoluteTolerance * 0.001) return Result.Nothing;
            int n = Mover.Translate(doc, picked, _ => move, s.SelectMoved);
            RhinoApp.WriteLine(Lang.T("MoveToClick: {0} 個を移動", "MoveToClick: {0} moved"), n);
            return Result.Success;
        }
    }
}
