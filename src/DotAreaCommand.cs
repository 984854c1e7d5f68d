/*
 * Defines DotArea's stored settings and the command that measures selected objects through
 * DotKit.RunObjects. Measure is the per-object callback, returning whether it measured, the area,
 * and the centroid where the dot goes. Settings load from their file on first use, are cleaned,
 * and then stay cached in a static for later calls.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using static Obvitix.Kit.Lang;

namespace Obvitix.Tools.Rhino
{
    /// <summary>DotArea の設定。</summary>
    public sealed class DotAreaSettings : DotSettings
    {
        private static readonly string File = DotKit.File("DotArea");
        private static DotAreaSettings current;

        public DotAreaSettings()
        {
            // DotArea's defaults: unit 2 and three decimals. Reset restores them by copying from a
            // fresh instance through CopyShared.
            Unit = 2;
            Decimals = 3;
        }
        public override DotKind Kind { get { return DotKind.Area; } }

        public static DotAreaSettings Current
        {
            get
            {
                // Only the first call loads from file; every later call returns the same instance,
                // which Save and Reset then write.
                if (current != null) return current;
                var c = Store.Load<DotAreaSettings>(File);
                c.Clean();
                return current = c;
            }
        }

        public override void Save() { Store.Save(File, this); }
        public override void Reset() { CopyShared(new DotAreaSettings()); Save(); }
    }

    /// <summary>
    /// DotArea. 面積を面の重心にドットで残す。
    /// 測れる面 — 閉じた平面曲線・面・ポリサーフェス・押し出し・メッシュ・ハッチ。
    /// 開いた/非平面の曲線・面積の無い物はスキップ。
    /// </summary>
    [System.Runtime.InteropServices.Guid("9e6da670-e2ea-4f0d-a1e1-87026a4431ca")]
    public sealed class DotAreaCommand : Command
    {
        public override string EnglishName { get { return "DotArea"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            // The filter also admits open or non-planar curves; Measure rejects them, and the last
            // argument is the text for that case.
            return DotKit.RunObjects(doc, mode, EnglishName, DotAreaSettings.Current, ObjectType.Curve | ObjectType.Surface
                | ObjectType.Brep | ObjectType.PolysrfFilter | ObjectType.Extrusion | ObjectType.Mesh | ObjectType.Hatch,
                T("測る閉曲線・サーフェス・メッシュ・ハッチを選択", "Closed curves, surfaces, meshes or hatches to measure"),
                Measure, T("開いた/非平面の曲線、または面積なし", "open / non-planar curves or no area"));
        }

        /// <summary>1 物体の (ok, 面積, 重心)。</summary>
        private static (bool ok, double value, Point3d centroid) Measure(RhinoObject o)
        {
            // Falls back to 0.001 when the object has no document.
            double tol = o.Document?.ModelAbsoluteTolerance ?? 0.001;
            AreaMassProperties m = null;
            // Geometry of any type not listed leaves m null and is reported as not measured.
            switch (o.Geometry)
            {
                case Curve c:
                    if (!c.IsClosed || !c.IsPlanar(tol)) return (false, 0, Point3d.Unset);
                    m = AreaMassProperties.Compute(c, tol);
                    break;
                case Brep b:
                    m = AreaMassProperties.Compute(b);
                    break;
                case Extrusion x:
                    m = AreaMassProperties.Compute(x.ToBrep());
                    break;
                case Mesh mesh:
                    m = AreaMassProperties.Compute(mesh);
                    break;
                case Hatch h:
                    m = AreaMassProperties.Compute(h);
                    break;
            }
            // A zero area, as from a degenerate shape, also counts as not measured, so no dot is
            // placed at its centroid.
            return m != null && m.Area > 0 ? (true, m.Area, m.Centroid) : (false, 0, Point3d.Unset);
        }
    }
}
