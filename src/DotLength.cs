/*
 * Defines the DotLength settings, the command that measures curves and its Toolbox page, all
 * sharing one settings object. The first read of DotLengthSettings.Current loads the stored
 * settings, runs Clean on them and caches them, so the command and the page see the same instance
 * for the rest of the session. The command hands DotKit.RunObjects a curve filter, a prompt and a
 * function that turns each picked object into a success flag, a measured value and a dot position.
 * Objects that fail are reported with the "no length" text.
 */
using System;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using static Obvitix.Kit.Lang;

namespace Obvitix.Tools.Rhino
{
    /// <summary>Settings for DotLength.</summary>
    public sealed class DotLengthSettings : DotSettings
    {
        private static readonly string File = DotKit.File("DotLength");
        private static DotLengthSettings current;

        public DotLengthSettings() { }

        public override DotKind Kind { get { return DotKind.Length; } }

        public static DotLengthSettings Current
        {
            get
            {
                // Later calls return the cached object, so edits the page saves are what the next
                // run of the command reads.
                if (current != null) return current;
                var s = Store.Load<DotLengthSettings>(File);
                // Clean runs before caching, so no caller ever sees the loaded values before it.
                s.Clean();
                current = s;
                return s;
            }
        }

        public override void Save() { Store.Save(File, this); }

        /// <summary>
        /// The defaults come from a freshly constructed instance and are applied to this one, which
        /// is normally the cached Current, and then saved.
        /// </summary>
        public override void Reset() { CopyShared(new DotLengthSettings()); Save(); }
    }

    /// <summary>
    /// Places the length of curves as dots, one at the middle of each curve.
    /// </summary>
    [System.Runtime.InteropServices.Guid("0BF43274-59C8-405C-B3DA-84A89CBE6E9D")]
    public sealed class DotLengthCommand : Command
    {
        public override string EnglishName { get { return "DotLength"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // When Trial.Allow refuses, the command cancels before anything is picked.
            if (!Trial.Allow(doc)) return Result.Cancel;
            return DotKit.RunObjects(doc, mode, EnglishName, DotLengthSettings.Current, ObjectType.Curve,
                T("測る曲線を選択", "Curves to measure"), o =>
            {
                var c = o.Geometry as Curve;
                // Geometry that is not a curve returns the failure tuple, so RunObjects places no
                // dot for it.
                if (c == null) return (false, 0, Point3d.Unset);
                double len = c.GetLength();
                // Zero length counts as a failure. The dot sits halfway along the curve by arc
                // length, not by parameter: a curve 10 units long gets its dot 5 units from its
                // start.
                return len > 0 ? (true, len, c.PointAtNormalizedLength(0.5)) : (false, 0, Point3d.Unset);
            }, T("長さなし", "no length"));
        }
    }

    /// <summary>The Toolbox page for DotLength.</summary>
    public sealed class DotLengthPage : DotPage
    {
        public override string Title { get { return string.Format(T("{0} 設定", "{0} Settings"), "DotLength"); } }
        protected override DotSettings S { get { return DotLengthSettings.Current; } }
        protected override string Remark
        {
            get { return T("曲線の長さを、曲線の中ほどにドットで残します", "each curve's length, left as a dot at its middle"); }
        }
    }
}
