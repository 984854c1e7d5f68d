/*
 * Ranks picked objects by one measure and labels them with their rank, keeping the choices in
 * RankSettings.Current between runs. RunCommand loops on one object prompt. Each option click
 * updates and saves the settings, then prompts again, until objects are picked or the prompt ends.
 * It drops earlier rank dots from the pick and measures each object under a progress bar, with
 * Measure giving NaN when an object has no value. It then sorts and removes the old dots for these
 * objects. As set, it lines them up along X, renames them, and adds a dot per object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino;

/// <summary>
/// Ranks the picked objects from largest (or smallest) on a value - volume,
/// area, length, height, size, or where they sit up the Z - and gives each a
/// number and its exact value, as a dot and on the object itself if you ask.
/// Dots go on one layer (○Rank) and are replaced when you rank again.
/// </summary>
[System.Runtime.InteropServices.Guid("a334f703-5658-4f15-b72f-89c2bf8dbeae")]
public sealed class RankCommand : Command
{
    /// <summary>
    /// Full layer path used both to find earlier dots and to put new ones on.
    /// </summary>
    const string LayerName = "○Rank";

    /// <summary>The id of the object a dot was ranked for.</summary>
    public const string OfKey = "quick.rank.of";

    public override string EnglishName => "Rank";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!Trial.Allow(doc))
            return Result.Cancel;

        var current = RankSettings.Current;

        var go = new GetObject();
        go.SetCommandPrompt(Lang.T("順位を付けるオブジェクトを選択", "Objects to rank"));
        go.EnablePreSelect(true, true);
        go.SubObjectSelect = false;
        Picks.Keep(go);

        while (true)
        {
            go.ClearCommandOptions();
            // These returned indices are how a later option click is told apart as By or Order.
            int byIdx = go.AddOptionList("By", RankSettings.Bys, current.By);
            int orderIdx = go.AddOptionList("Order", RankSettings.Orders, current.Order);

            var dotsOpt = new OptionToggle(current.Dots, "No", "Yes");
            var nameOpt = new OptionToggle(current.Name, "No", "Yes");
            var lineOpt = new OptionToggle(current.Line, "No", "Yes");
            var gapOpt = new OptionDouble(current.Gap, 0, 1e12);
            go.AddOptionToggle("Dots", ref dotsOpt);
            go.AddOptionToggle("Name", ref nameOpt);
            go.AddOptionToggle("Line", ref lineOpt);
            go.AddOptionDouble("Gap", ref gapOpt, Lang.T("並べたオブジェクトの間隔 (0 = 自動)", "space between lined-up objects (0 = Auto)"));
            SettingsOption.Add(go);

            // At least one object, with no upper limit.
            var res = go.GetMultiple(1, 0);

            // Loops back without copying the toggle values below into current.
            if (res == GetResult.Option && SettingsOption.Picked(go, EnglishName, mode))
            {
                Picks.Option(go);
                continue;
            }

            // Copied on every pass, including the one that ends the pick, so a toggle change is
            // kept whatever comes next.
            current.Dots = dotsOpt.CurrentValue;
            current.Name = nameOpt.CurrentValue;
            current.Line = lineOpt.CurrentValue;
            current.Gap = gapOpt.CurrentValue;

            if (res == GetResult.Option)
            {
                if (go.OptionIndex() == byIdx) current.By = go.Option().CurrentListOptionIndex;
                if (go.OptionIndex() == orderIdx) current.Order = go.Option().CurrentListOptionIndex;
                current.Clean();
                current.Save();
                Picks.Option(go);
                continue;
            }

            // Settings are saved before the result is checked, so they persist even when the
            // prompt is cancelled.
            current.Clean();
            current.Save();

            if (res != GetResult.Object)
            {
                Picks.Release(go);
                return Result.Cancel;
            }

            // Drops null objects and any object carrying OfKey, so rank dots are never ranked
            // themselves. Distinct removes an object picked twice.
            var picked = go.Objects()
                .Select(o => o.Object())
                .Where(o => o != null && string.IsNullOrEmpty(o.Attributes.GetUserString(OfKey)))
                .Distinct()
                .ToArray();
            Picks.Release(go);

            // Measuring each one is the slow part, so show how far it has got.
            var ranked = new List<(RhinoObject Obj, double Value, BoundingBox Box)>();
            int missing = 0;
            bool cancelled = false;
            using (var bar = Progress.Start("Rank", picked.Length))
                foreach (var o in picked)
                {
                    bar.Step();
                    if (bar.Cancelled) { cancelled = true; break; }

                    var bb = o.Geometry.GetBoundingBox(true);
                    // An invalid box also yields NaN, and the object is counted as missing rather
                    // than ranked.
                    double v = bb.IsValid ? Measure(o.Geometry, bb, current.By, doc.ModelAbsoluteTolerance) : double.NaN;
                    if (double.IsNaN(v)) { missing++; continue; }
                    ranked.Add((o, v, bb));
                }
            if (cancelled)
                return Progress.CancelResult("Rank");
            if (ranked.Count == 0)
            {
                RhinoApp.WriteLine(Lang.T("Rank: {0} を持つものがない", "Rank: nothing has a {0}"),
                    RankSettings.Bys[current.By].ToLowerInvariant());
                return Result.Nothing;
            }

            // Order 0 is largest first. The LINQ sorts are stable, so equal values keep their pick
            // order.
            ranked = current.Order == 0
                ? ranked.OrderByDescending(m => m.Value).ToList()
                : ranked.OrderBy(m => m.Value).ToList();

            // Only dots made for objects ranked now are replaced. Dots for other objects stay.
            var rankedIds = new HashSet<Guid>(ranked.Select(m => m.Obj.Id));

            var old = new List<Guid>();
            int oldLayer = doc.Layers.FindByFullPath(LayerName, -1);
            if (oldLayer >= 0)
                foreach (var o in doc.Objects.FindByLayer(doc.Layers[oldLayer]) ?? new RhinoObject[0])
                {
                    // A dot whose OfKey is missing or not a Guid is kept.
                    if (Guid.TryParse(o.Attributes.GetUserString(OfKey) ?? "", out var of)
                        && rankedIds.Contains(of))
                        old.Add(o.Id);
                }

            var shifts = new Dictionary<Guid, Vector3d>();
            if (current.Line)
            {
                // Where the row starts, from where it already stands. A gap of
                // zero spaces them for the size of these objects.
                var first = ranked[0].Box;
                // Auto gap is a fifth of the mean box width: widths 10 and 30 give a gap of 4.
                double gap = current.Gap > 0 ? current.Gap
                    : 0.2 * ranked.Average(m => m.Box.Max.X - m.Box.Min.X);
                double x = first.Min.X;

                foreach (var m in ranked)
                {
                    // Each object's box is moved so its min X sits at x, its centre Y matches the
                    // first box's centre Y, and its bottom matches the first box's bottom.
                    shifts[m.Obj.Id] = new Vector3d(
                        x - m.Box.Min.X,
                        first.Center.Y - m.Box.Center.Y,
                        first.Min.Z - m.Box.Min.Z);
                    // With the first box at X 0..10 and a gap of 4, the next object starts at 14.
                    x += m.Box.Max.X - m.Box.Min.X + gap;
                }
            }

            string unit = doc.GetUnitSystemName(true, true, true, false);
            // By 0 (volume) gets cubed units and 1 (area) squared. By 5 gets no suffix, and every
            // other measure gets the plain unit.
            string suffix = current.By == 0 ? unit + "³"
                : current.By == 1 ? unit + "²"
                : current.By == 5 ? ""
                : unit;
            // Clamped to 0..6 for the "F" format, so precision 3 prints 12.3456 as 12.346.
            int decimals = Math.Max(0, Math.Min(6, doc.ModelDistanceDisplayPrecision));

            var made = new List<Guid>();
            int dots = 0;
            doc.Views.RedrawEnabled = false;
            try
            {
                // Done inside try so the finally below still restores redraw and selection if a
                // later step throws.
                foreach (var id in old) doc.Objects.Delete(id, true);

                // The layer is only looked up or made when dots are wanted. Otherwise -1 is never
                // used.
                int layer = current.Dots
                    ? QuickOut.LayerIndex(doc, LayerName, Color.FromArgb(200, 60, 120))
                    : -1;

                for (int i = 0; i < ranked.Count; i++)
                {
                    var (o, value, box) = ranked[i];
                    var id = o.Id;
                    // Rank is 1-based, so prefix "R" gives R1, R2 and so on.
                    string name = current.Prefix + (i + 1);

                    // Move the object first, so the name and the dot follow it
                    // to where it ends up.
                    if (shifts.TryGetValue(id, out var shift) && !shift.IsTiny())
                    {
                        var moved = doc.Objects.Transform(id, Transform.Translation(shift), true);
                        if (moved != Guid.Empty)
                        {
                            // A transformed object can come back under a new id, so every later
                            // step uses that id.
                            id = moved;
                            box.Transform(Transform.Translation(shift));
                        }
                    }

                    if (current.Name)
                    {
                        // Looked up by the current id, which may be the one returned by the
                        // transform.
                        var placed = doc.Objects.FindId(id);
                        if (placed != null)
                        {
                            var atts = placed.Attributes.Duplicate();
                            atts.Name = name;
                            doc.Objects.ModifyAttributes(placed, atts, true);
                        }
                    }
                    // Ids gathered here are reselected at the end, whether or not names or dots
                    // were added.
                    made.Add(id);

                    if (!current.Dots)
                        continue;

                    var attr = QuickOut.Attr(doc, layer);
                    // Holds the id after any move, so the next run finds and replaces this dot.
                    attr.SetUserString(OfKey, id.ToString());

                    string text = name + "  " + value.ToString("F" + decimals) + (suffix.Length > 0 ? " " + suffix : "");
                    // Sits over the box centre at the box top.
                    var dot = new TextDot(text, new Point3d(box.Center.X, box.Center.Y, box.Max.Z));
                    if (doc.Objects.AddTextDot(dot, attr) != Guid.Empty)
                        dots++;
                }
            }
            finally
            {
                doc.Objects.UnselectAll();
                doc.Objects.Select(made);
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }

            // The three parts after {2} are each empty unless objects were skipped, dots were
            // added, or objects were lined up.
            RhinoApp.WriteLine(string.Format(
                Lang.T("Rank: {0} 個を {1} で順位付け、{2} が先{3}{4}{5}",
                       "Rank: {0} ranked by {1}, {2} first{3}{4}{5}"),
                ranked.Count, RankSettings.Bys[current.By].ToLowerInvariant(),
                RankSettings.Orders[current.Order].ToLowerInvariant(),
                missing > 0 ? string.Format(Lang.T("、それのない {0} 個をスキップ", ", {0} without it skipped"), missing) : "",
                dots > 0
                    ? string.Format(Lang.T("、{1} にドット {0} 個", ", {0} dot(s) on {1}"), dots, LayerName)
                        + (old.Count > 0 ? string.Format(Lang.T(" (古いもの {0} 個を置換)", " ({0} old replaced)"), old.Count) : "")
                    : "",
                current.Line ? Lang.T("、整列", ", lined up") : ""));
            return Result.Success;
        }
    }

    /// <summary>The measure, or NaN when the object has none (no volume, not planar).</summary>
    static double Measure(GeometryBase g, BoundingBox bb, int by, double tol)
    {
        try
        {
            // Height, size and Z come from the box alone, so any object with a valid box has them.
            switch (by)
            {
                case 3: return bb.Max.Z - bb.Min.Z;
                case 4: return bb.Diagonal.Length;
                case 5: return bb.Min.Z;
            }

            if (by == 2)
            {
                var c = g as Curve;
                return c == null ? double.NaN : c.GetLength();
            }

            // Extrusions, SubDs and surfaces become Breps so one Brep branch serves volume and
            // area.
            if (g is Extrusion ex) g = ex.ToBrep();
            if (g is SubD sd) g = sd.ToBrep(SubDToBrepOptions.Default);
            if (g is Surface sf) g = sf.ToBrep();

            if (by == 0)
            {
                if (g is Brep b && b.IsSolid)
                    return Math.Abs(VolumeMassProperties.Compute(b, true, false, false, false)?.Volume ?? double.NaN);
                if (g is Mesh m && m.IsClosed)
                    return Math.Abs(VolumeMassProperties.Compute(m, true, false, false, false)?.Volume ?? double.NaN);
                return double.NaN;
            }

            // Area covers Breps, meshes, hatches and closed curves planar within the model
            // tolerance. Anything else gives NaN.
            return g switch
            {
                Brep b => AreaMassProperties.Compute(b, true, false, false, false)?.Area ?? double.NaN,
                Mesh m => AreaMassProperties.Compute(m, true, false, false, false)?.Area ?? double.NaN,
                Curve c when c.IsClosed && c.IsPlanar(tol) => AreaMassProperties.Compute(c, tol)?.Area ?? double.NaN,
                Hatch h => AreaMassProperties.Compute(h)?.Area ?? double.NaN,
                _ => double.NaN,
            };
        }
        catch (Exception) { return double.NaN; }
    }
}
