/*
 * Runs the Fit command, which scales selected objects so that one bounding-box size, or all three,
 * equals a typed value. RunCommand first collects the objects while the axis can be changed. It
 * then asks for the size, offering the Axis, Mode and Anchor options and the last size used for
 * the current axis as the default. It stores every choice in the shared FitSettings.Current before
 * calling Scale. Scale uses Factors to turn each group's box and the target into per-axis factors,
 * and FitScalePresetCommand reuses it.
 */
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Obvitix.Tools.Rhino;

[Guid("7e85bf2e-3a12-48bc-89f9-bf65b1ee1c34")]
public sealed class FitCommand : Command
{
    public override string EnglishName => "Fit";

    /// <summary>
    /// These display names are index-parallel to FitSettings.Axes, Modes and Anchors, so an option
    /// list index picks the matching lowercase stored key.
    /// </summary>
    public static readonly string[] AxisNames = new[] { "X", "Y", "Z", "XYZ" };
    public static readonly string[] ModeNames = new[] { "Each", "Group" };
    public static readonly string[] AnchorNames = new[] { "Bottom", "Top", "Center", "World0" };

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!Trial.Allow(doc)) return Result.Cancel;

        var set = FitSettings.Current;
        // An unknown stored axis gives IndexOf -1, which Math.Max turns into index 0, the X entry.
        int axis = Math.Max(0, Array.IndexOf(FitSettings.Axes, set.Axis));

        var go = new GetObject();
        go.SetCommandPrompt(Lang.T("拡縮するオブジェクトを選択", "Objects to scale"));
        go.EnablePreSelect(true, true);
        go.SubObjectSelect = false;
        Picks.Keep(go);

        GetResult res;
        while (true)
        {
            // Options are cleared and re-added on each pass so the Axis list shows the index
            // chosen on the previous pass.
            go.ClearCommandOptions();
            int oAxis = go.AddOptionList("Axis", AxisNames, axis);
            _ = SettingsOption.Add(go);
            res = go.GetMultiple(1, 0);
            if (res != GetResult.Option) break;

            if (go.Option().Index == oAxis)
            {
                axis = go.Option().CurrentListOptionIndex;
                set.Axis = FitSettings.Axes[axis];
                set.Save();
            }
            else
            {
                // The current axis is saved before the settings option runs, and afterwards it is
                // read back because that option may have changed the stored value.
                set.Axis = FitSettings.Axes[axis];
                set.Save();
                SettingsOption.Picked(go, "Fit", mode);
                axis = Math.Max(0, Array.IndexOf(FitSettings.Axes, set.Axis));
            }
            Picks.Option(go);
        }
        if (res != GetResult.Object) return Result.Cancel;

        // Object references that resolve to null are dropped, and if none remain the command
        // cancels.
        var picked = go.Objects().Select(r => r.Object()).Where(o => o != null).ToArray();
        if (picked.Length == 0) return Result.Cancel;

        int mode2 = Math.Max(0, Array.IndexOf(FitSettings.Modes, set.Mode));
        int anchor = Math.Max(0, Array.IndexOf(FitSettings.Anchors, set.Anchor));

        string unit = doc.GetUnitSystemName(true, false, false, true);
        var gn = new GetNumber();

        // The default differs per axis, so this is re-run whenever the axis changes; a stored last
        // value of 0 means no default is offered.
        void Prompt()
        {
            gn.SetCommandPrompt(string.Format(Lang.T("{0} の寸法 ({1})", "{0} size ({1})"), AxisNames[axis], unit));
            double last = set.LastOf(FitSettings.Axes[axis]);
            if (last > 0) gn.SetDefaultNumber(last); else gn.ClearDefault();
        }
        // The lower limit is strict, so 0 itself is rejected.
        gn.SetLowerLimit(0, true);
        Prompt();

        while (true)
        {
            gn.ClearCommandOptions();
            int oAxis = gn.AddOptionList("Axis", AxisNames, axis);
            int oMode = gn.AddOptionList("Mode", ModeNames, mode2);
            int oAnchor = gn.AddOptionList("Anchor", AnchorNames, anchor);
            int oSet = SettingsOption.Add(gn);
            res = gn.Get();
            if (res != GetResult.Option) break;

            int idx = gn.Option().Index, cur = gn.Option().CurrentListOptionIndex;
            // After the settings option, all three local indices are rebuilt from the saved
            // settings, because the option may have changed any of them.
            if (idx == oSet)
            {
                set.Axis = FitSettings.Axes[axis];
                set.Mode = FitSettings.Modes[mode2];
                set.Anchor = FitSettings.Anchors[anchor];
                set.Save();
                SettingsOption.Picked(gn, "Fit", mode);
                axis = Math.Max(0, Array.IndexOf(FitSettings.Axes, set.Axis));
                mode2 = Math.Max(0, Array.IndexOf(FitSettings.Modes, set.Mode));
                anchor = Math.Max(0, Array.IndexOf(FitSettings.Anchors, set.Anchor));
                Prompt();
                continue;
            }
            if (idx == oAxis) { axis = cur; Prompt(); }
            if (idx == oMode) mode2 = cur;
            if (idx == oAnchor) anchor = cur;
        }

        string axisKey = FitSettings.Axes[axis];
        set.Axis = axisKey;
        set.Mode = FitSettings.Modes[mode2];
        set.Anchor = FitSettings.Anchors[anchor];
        double target = res == GetResult.Number ? gn.Number() : 0;
        // Any result other than a positive number, including NaN, still persists the chosen
        // options but cancels without scaling.
        if (!(target > 0)) { set.Save(); return Result.Cancel; }

        // Only a successful size is remembered as the next default for this axis.
        set.SetLast(axisKey, target);
        set.Save();

        return Scale(doc, picked, set, axisKey, target, AxisNames[axis], unit);
    }

    internal static Result Scale(RhinoDoc doc, RhinoObject[] picked, FitSettings set, string axis, double target, string axisName, string unit)
    {
        // Any mode other than "each" puts all picked objects into one group, so they share one
        // bounding box and one transform.
        var groups = set.Mode == "each" ? picked.Select(p => new[] { p }).ToArray() : [picked];

        int done = 0, skipped = 0;
        var next = new List<Guid>();

        doc.Views.RedrawEnabled = false;
        try
        {
            foreach (var group in groups)
            {
                var box = BoundingBox.Empty;
                // If no geometry gives a valid box, the group is passed over without counting it
                // as skipped.
                foreach (var o in group) box.Union(o.Geometry.GetBoundingBox(true));
                if (!box.IsValid) continue;

                // A null result means the requested size is zero on this box, for example a flat
                // curve when fitting Z, so all objects in the group count as skipped.
                if (Factors(axis, box, target) is not Vector3d f) { skipped += group.Length; continue; }

                var xf = Transform.Scale(new Plane(FitSettings.AnchorOf(box, set.Anchor), Vector3d.ZAxis), f.X, f.Y, f.Z);

                foreach (var o in group)
                {
                    // The original is replaced, and the returned new id is what gets reselected;
                    // Guid.Empty marks a failed transform that is not counted.
                    var id = doc.Objects.Transform(o.Id, xf, true);
                    if (id == Guid.Empty) continue;
                    next.Add(id);
                    done++;
                }
            }
        }
        finally
        {
            // Running in finally re-enables redraw and reselects the replaced objects even if a
            // transform throws.
            doc.Objects.UnselectAll();
            doc.Objects.Select(next);
            doc.Views.RedrawEnabled = true; doc.Views.Redraw();
        }

        RhinoApp.WriteLine($"Fit {axisName} ({target:0.###} {unit}, {set.Mode}, {set.Anchor}): {done}/{picked.Length}{(skipped > 0 ? string.Format(Lang.T("、寸法のない {0} 個をスキップ", ", {0} without size skipped"), skipped) : "")}");
        // If nothing was transformed the result is Nothing rather than Success.
        return done > 0 ? Result.Success : Result.Nothing;
    }

    internal static Vector3d? Factors(string axis, BoundingBox bb, double target)
    {
        // Used only for "xyz": an axis with near-zero length keeps factor 1. For example, a
        // 100×200×0 box with target 50 gives (0.5, 0.25, 1).
        double F(double len) => len > RhinoMath.ZeroTolerance ? target / len : 1;
        var d = bb.Diagonal;
        // A single-axis fit scales only that axis. For example, target 3000 on a box 1500 high
        // gives a Z factor of 2. Any key other than x, y or xyz falls through to Z.
        return axis switch
        {
            "x" => d.X > RhinoMath.ZeroTolerance ? new Vector3d(target / d.X, 1, 1) : null,
            "y" => d.Y > RhinoMath.ZeroTolerance ? new Vector3d(1, target / d.Y, 1) : null,
            "xyz" => d.X > RhinoMath.ZeroTolerance || d.Y > RhinoMath.ZeroTolerance || d.Z > RhinoMath.ZeroTolerance
                ? new Vector3d(F(d.X), F(d.Y), F(d.Z)) : null,
            _ => d.Z > RhinoMath.ZeroTolerance ? new Vector3d(1, 1, target / d.Z) : null,
        };
    }
}
