/*
 * Settings page for the Outward command. Create builds two picture radio grids for mode and center
 * plus two explanatory notes. Fill copies the stored OutwardSettings into the grids, and Changed
 * writes the selections back, cleans them and saves. Reset hands off to
 * OutwardSettings.Current.Reset.
 */
using System;
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
    /// <summary>Settings for Outward.</summary>
    public sealed class OutwardPage : SettingsPage
    {
        private RadioGrid modePick, center;

        public override string Title { get { return T("Outward 設定", "Outward Settings"); } }

        protected override Control Create()
        {
            // The option order must stay Out, In. The index is stored as Mode, and the command
            // treats 0 as away.
            modePick = Pick(
                new[] { "Out", "In" },
                new[] { T("法線を中心から離れる向きに", "normals point away from the center"),
                        T("法線を中心へ向ける", "normals point toward the center") },
                0, null).Pictures(Thumbs.OutwardMode, 0);
            // The order Own, Common, Point, Up matches Center 0 to 3 as the command branches on
            // them, so reordering changes behaviour.
            center = Pick(
                new[] { "Own", "Common", "Point", "Up" },
                new[] { T("オブジェクトごとに自分の中心", "each object's own center"),
                        T("選んだもの全体の中心", "the center of everything picked"),
                        T("クリックした点", "a picked point"),
                        T("外向き = 上 (+Z)、内向き = 下", "Out faces up (+Z), In faces down") },
                0, null).Pictures(Thumbs.OutwardCenter, 0);
            var t = Body();
            t.Rows.Add(new TableRow(Caption(T("向き", "Mode")), modePick));
            t.Rows.Add(new TableRow(Caption(T("中心", "Center")), center));
            t.Rows.Add(new TableRow(null, Note(T("閉じたソリッドは中心に関係なく、外向き = 外側、内向き = 内側",
                                                 "closed solids ignore the center: Out = outside, In = inside"))));
            t.Rows.Add(new TableRow(null, Note(T("メッシュは先に面の向きをそろえます", "meshes get their faces unified first"))));
            return t;
        }

        protected override void Fill()
        {
            var s = OutwardSettings.Current;
            modePick.SelectedIndex = s.Mode;
            center.SelectedIndex = s.Center;
        }

        protected override void Changed()
        {
            var s = OutwardSettings.Current;
            // Math.Max turns a SelectedIndex of -1, meaning no choice, into 0 before it is stored.
            s.Mode = Math.Max(0, modePick.SelectedIndex);
            s.Center = Math.Max(0, center.SelectedIndex);
            s.Clean();
            s.Save();
        }

        protected override void Reset() { OutwardSettings.Current.Reset(); }
    }
}
