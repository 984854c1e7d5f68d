/*
 * Settings pane that shows and edits the CenterPoint options: Fill copies the stored values into a
 * radio grid and a check box, and Changed writes them back, cleans them and saves.
 */
using Eto.Forms;
using Obvitix.Kit;
using System;

namespace Obvitix.Tools.Rhino
{
    /// <summary>Settings pane for the CenterPoint command.</summary>
    public sealed class CenterPointPage : SettingsPage
    {
        RadioGrid at;
        readonly CheckBox each = new CheckBox();

        public override string Title { get { return T("CenterPoint 設定", "CenterPoint Settings"); } }

        protected override Control Create()
        {
            // The choices give indices 0, 1 and 2, which Where in the command reads as box center,
            // bottom center and block insertion point.
            at = Pick(new[] { "Center", "Bottom", "Base" }, new[] { T("外接箱の中心", "center of the bounding box"), T("外接箱の底面の中心", "bottom center of the bounding box"), T("ブロックは挿入点 (ガムボールの位置)、ほかは中心", "a block's insertion point (where its gumball sits), else the center") }); at.Pictures(Thumbs.Anchors(Ck.Anchor.Center, Ck.Anchor.Bottom, Ck.Anchor.Insertion));
            var p = Body();
            p.Rows.Add(new TableRow(Caption(T("置く場所", "At")), at));
            p.Rows.Add(new TableRow(null, Check(each, T("ひとつずつ点を置く", "one point per object"))));
            p.Rows.Add(new TableRow(null, Note(T("オフなら選んだもの全体の中心にひとつ", "off: one point for the whole selection"))));
            return p;
        }

        protected override void Fill()
        {
            var cur = CenterPointSettings.Current;
            at.SelectedIndex = cur.At; each.Checked = cur.Each;
        }

        protected override void Changed()
        {
            var cur = CenterPointSettings.Current;
            // An index of -1, meaning no radio choice, is clamped to 0 (Center).
            cur.At = Math.Max(0, at.SelectedIndex);
            // Checked is a nullable bool, so an indeterminate box counts as off.
            cur.Each = each.Checked == true;
            cur.Clean(); cur.Save();
        }

        protected override void Reset() { CenterPointSettings.Current.Reset(); }
    }
}
