/*
 * Defines DotVolume's settings, command and Toolbox page in the same pattern as DotLength, with
 * volume defaults of Unit 2 and Decimals 4. The command accepts surfaces, breps, meshes and
 * extrusions. The measure function computes volume mass properties only for solid breps, solid
 * extrusions (converted to a brep) and closed meshes. Any other geometry, or a volume of zero, is
 * reported as "not closed". The dot goes at the volume centroid.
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
    /// <summary>Settings for DotVolume.</summary>
    public sealed class DotVolumeSettings : DotSettings
    {
        private static readonly string File = DotKit.File("DotVolume");
        private static DotVolumeSettings current;

        /// <summary>
        /// These values also come back on Reset, which copies from a new instance. On the page,
        /// Decimals 4 selects "3" and Unit 2 selects the third unit entry.
        /// </summary>
        public DotVolumeSettings() { Unit = 2; Decimals = 4; }

        public override DotKind Kind { get { return DotKind.Volume; } }

        public static DotVolumeSettings Current
        {
            get
            {
                // Cached after the first load, so the page and the command share one instance.
                if (current != null) return current;
                var s = Store.Load<DotVolumeSettings>(File);
                s.Clean();
                current = s;
                return s;
            }
        }

        public override void Save() { Store.Save(File, this); }

        public override void Reset() { CopyShared(new DotVolumeSettings()); Save(); }
    }

    /// <summary>
    /// Places the enclosed volume of closed solids and meshes as dots, each at the
    /// volume centroid.
    /// </summary>
    [System.Runtime.InteropServices.Guid("BBC9A6D8-4A3A-4EA0-BE54-962ED2C36FB1")]
    public sealed class DotVolumeCommand : Command
    {
        public override string EnglishName { get { return "DotVolume"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;
            // Surface is in the pick filter, but only geometry that passes one of the three checks
            // below produces a value.
            return DotKit.RunObjects(doc, mode, EnglishName, DotVolumeSettings.Current,
                ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.Extrusion,
                T("測る閉じたソリッド・メッシュを選択", "Closed solids or meshes to measure"), o =>
            {
                VolumeMassProperties vmp = null;
                var go = o.Geometry;
                {
                    // The type tests run in order and the first match wins. Solidity, or
                    // closedness for a mesh, is required before any computation, so open shapes
                    // leave vmp null.
                    if (go is Brep brep && brep.IsSolid)
                        vmp = VolumeMassProperties.Compute(brep);
                    else if (go is Extrusion ext && ext.IsSolid)
                        vmp = VolumeMassProperties.Compute(ext.ToBrep());
                    else if (go is Mesh mesh && mesh.IsClosed)
                        vmp = VolumeMassProperties.Compute(mesh);
                }
                // The absolute volume is used, so a computed volume of -8 is reported as 8. An
                // exactly zero volume, like a null result, yields the failure tuple.
                return vmp != null && Math.Abs(vmp.Volume) > 0
                    ? (true, Math.Abs(vmp.Volume), vmp.Centroid) : (false, 0, Point3d.Unset);
            }, T("閉じていない", "not closed"));
        }
    }

    /// <summary>The Toolbox page for DotVolume.</summary>
    public sealed class DotVolumePage : DotPage
    {
        public override string Title { get { return string.Format(T("{0} 設定", "{0} Settings"), "DotVolume"); } }
        protected override DotSettings S { get { return DotVolumeSettings.Current; } }
        protected override string Remark
        {
            get
            {
                return T("閉じた立体・メッシュの体積を、重心にドットで残します",
                    "volume of closed solids and meshes, as a dot at the volume centroid");
            }
        }
    }
}
