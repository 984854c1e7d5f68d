/*
 * Holds DotBox's stored choices on top of the shared DotSettings: what to measure per (object,
 * group or all) and how to write it (Box or One). It also turns a bounding box into dot text. Text
 * and Flat compute the same threshold, so Text leaves out the height exactly when Flat is true.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Obvitix.Tools.Rhino
{
    /// <summary>DotBox の設定 — 測る単位 (物体ごと | グループごと | 全体) と書き方。</summary>
    public sealed class DotBoxSettings : DotSettings
    {
        public static readonly string[] Pers = { "Object", "Group", "All" };
        private static readonly string File = DotKit.File("DotBox");
        private static DotBoxSettings current;

        public int Per { get; set; }               // Pers の番号

        public DotBoxSettings() { Replace = true; }

        public override DotKind Kind { get { return DotKind.Length; } }

        public static readonly string[] Styles = { "Box", "One" };
        public int Style { get; set; }             // Styles の番号

        public static DotBoxSettings Current
        {
            get
            {
                if (current != null) return current;
                var c = Store.Load<DotBoxSettings>(File);
                c.Clean();
                return current = c;
            }
        }

        public override void Clean()
        {
            base.Clean();
            // Clamps indexes read from file into range; a stored Per of 5 becomes 2 (All) and -1
            // becomes 0.
            Per = Math.Max(0, Math.Min(Pers.Length - 1, Per));
            Style = Math.Max(0, Math.Min(Styles.Length - 1, Style));
        }
        public override void Save() { Store.Save(File, this); }

        public override void Reset()
        {
            // Resets this instance in place, so Current keeps pointing at the same object.
            var fresh = new DotBoxSettings();
            Per = fresh.Per;
            Style = fresh.Style;
            CopyShared(fresh);
            Save();
        }

        /// <summary>外接箱の寸法 "W x D x H" — 高さが書式の桁で消えるほど薄ければ 2 つだけを出す。</summary>
        public string Text(BoundingBox bb, RhinoDoc doc)
        {
            int dec = DotKit.Dec(this, doc);
            var d = bb.Diagonal;
            // drop is half of the last printed digit divided by Convert(1), floored at the model
            // tolerance. With 2 decimals and Convert(1) of 1 it is 0.005; a smaller height would
            // print as zero, so only width and depth are written.
            double drop = Math.Max(doc.ModelAbsoluteTolerance,
                0.5 * Math.Pow(10, -dec) / Math.Max(1e-12, DotKit.Convert(this, doc, 1)));
            var parts = new List<string> { DotKit.Num(this, doc, d.X), DotKit.Num(this, doc, d.Y) };
            if (d.Z >= drop) parts.Add(DotKit.Num(this, doc, d.Z));
            return DotKit.Pre(this) + string.Join(" x ", parts) + DotKit.Suffix(this, doc);
        }

        /// <summary>高さが書式の桁で消えるほど薄いか ("平た" か)。</summary>
        public bool Flat(BoundingBox bb, RhinoDoc doc)
        {
            int dec = DotKit.Dec(this, doc);
            double drop = Math.Max(doc.ModelAbsoluteTolerance,
                0.5 * Math.Pow(10, -dec) / Math.Max(1e-12, DotKit.Convert(this, doc, 1)));
            return bb.Diagonal.Z < drop;
        }

        /// <summary>One の筆記 — "W=750", "D=520", "H=2190"。</summary>
        public string Axis(string axis, double v, RhinoDoc doc)
        {
            // One labelled axis value, with the same prefix and suffix that Text uses.
            return DotKit.Pre(this) + axis + "=" + DotKit.Num(this, doc, v) + DotKit.Suffix(this, doc);
        }
    }
}
