/*
 * Builds a grouped legend from the layers of the selected objects. It takes the swatch size and
 * column count from LegendSettings, either typed as options or changed through the settings page.
 * Each layer becomes a square swatch with a solid hatch in the layer's colour, followed by the
 * layer's full path as text. Layers fill columns top to bottom, in the document's layer sort
 * order. Every object is placed on the ○Legend layer, and the objects are grouped only when there
 * is more than one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino;

/// <summary>○Legend 凡例。選んだオブジェクトのレイヤについて、レイヤごとに塗り (色見本) とレイヤ名を
/// 横に並べて、クリック点を左上にした凡例をひとかたまり (グループ) にして置く。色見本は凡例専用の線で
/// 囲った長方形にソリッドのハッチを掛ける。</summary>
[System.Runtime.InteropServices.Guid("71c3e9a5-0d48-4b2f-8e6a-c4f2b9d7a013")]
public sealed class LegendCommand : Command
{
    public override string EnglishName => "Legend";

    private const string LayerName = "○Legend";
    private static readonly System.Drawing.Color LayerColor = System.Drawing.Color.FromArgb(60, 60, 60);

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // When Trial.Allow returns false the command cancels before any prompt.
        if (!Trial.Allow(doc)) return Result.Cancel;
        var s = LegendSettings.Current;
        double tol = doc.ModelAbsoluteTolerance;
        // The size must be at least ten times the model tolerance; columns are limited to 1
        // through 50.
        var sizeOpt = new OptionDouble(s.Size, tol * 10, double.MaxValue);
        var colsOpt = new OptionInteger(s.Columns, 1, 50);

        var sel = new GetObject();
        sel.SetCommandPrompt(Obvitix.Kit.Lang.T("レイヤを凡例に載せるオブジェクトを選択", "Objects whose layers go in the legend"));
        sel.SubObjectSelect = false;
        sel.EnablePreSelect(true, true);
        // At least one object is required and there is no upper limit; preselected objects are
        // accepted.
        if (sel.GetMultiple(1, 0) != GetResult.Object) return Result.Cancel;
        // A set of layer indexes, so several objects on one layer list it once; a missing object
        // gives -1, which no layer index matches.
        var picked = new HashSet<int>(sel.Objects().Select(o => o.Object()?.Attributes.LayerIndex ?? -1));

        Point3d at;
        GetPoint gp;
        GetResult gr;
        // Each option click saves the values and asks again. When SettingsOption.Picked returns
        // true, the option fields are refreshed from the settings so the prompt shows them.
        while (true)
        {
            gp = new GetPoint();
            gp.SetCommandPrompt(Obvitix.Kit.Lang.T("凡例の左上の角", "Top-left corner of the legend"));
            gp.AddOptionDouble("Size", ref sizeOpt);
            gp.AddOptionInteger("Columns", ref colsOpt);
            SettingsOption.Add(gp);
            gr = gp.Get();
            // The typed values are copied back after every Get, even on cancel, but saved only on
            // an option or a point.
            s.Size = sizeOpt.CurrentValue;
            s.Columns = colsOpt.CurrentValue;
            if (gr != GetResult.Option) break;
            s.Clean(); s.Save();
            if (SettingsOption.Picked(gp, EnglishName, mode)) { sizeOpt.CurrentValue = s.Size; colsOpt.CurrentValue = s.Columns; }
        }
        // Enter or Esc without a point ends the command here.
        if (gr != GetResult.Point) return Result.Cancel;
        at = gp.Point();
        s.Clean(); s.Save();

        // 拾ったオブジェクトのレイヤを、凡例専用のレイヤを除いて、文書のソート順に並べる。
        int own = doc.Layers.FindByFullPath(LayerName, -1);
        // The legend layer is left out, so picking an old legend never lists ○Legend; own is -1
        // when that layer does not exist yet.
        var list = doc.Layers.Where(l => l != null && !l.IsDeleted && l.Index != own && picked.Contains(l.Index)).OrderBy(l => l.SortIndex).ToList();
        if (list.Count == 0) { RhinoApp.WriteLine(Obvitix.Kit.Lang.T("Legend: 載せるレイヤがない", "Legend: no layers to list")); return Result.Nothing; }

        // クリック点を凡例プレーン上の 0 に対応する原点 (左端・上端) にする。
        var view = doc.Views.ActiveView;
        var wp = view != null ? view.ActiveViewport.ConstructionPlane() : Plane.WorldXY;
        // The click is projected onto the active construction plane (World XY without a view);
        // legend x runs right and y runs up on that plane.
        var frame = new Plane(wp.ClosestPoint(at), wp.XAxis, wp.YAxis);

        // With size 100, the label height is 60 and the gap between rows and before the text is
        // 30.
        double box = s.Size, label = box * 0.6, gap = box * 0.3;
        int cols = Math.Min(s.Columns, list.Count);
        // Columns fill top to bottom: with 5 layers and 2 columns, rows = 3, column 0 holds layers
        // 0 to 2 and column 1 holds layers 3 and 4.
        int rows = (int)Math.Ceiling(list.Count / (double)cols);
        var style = doc.DimStyles.Current;
        int li = QuickOut.LayerIndex(doc, LayerName, LayerColor);
        var attr = QuickOut.Attr(doc, li);
        int solid = SolidPattern(doc);
        var ids = new List<Guid>();
        double x = 0;
        for (int c = 0; c < cols; c++)
        {
            double w = 0;
            for (int r = 0; r < rows; r++)
            {
                int i = c * rows + r;
                if (i >= list.Count) break;
                var L = list[i];
                // Rows go down the plane: with size 100, row 1 has top -130 and its swatch spans
                // -130 to -230.
                double top = -r * (box + gap);
                // 色見本。凡例専用の線で囲った長方形に、ソリッドのハッチを掛ける。
                // ハッチが掛からない環境では枠線だけにして、処理ごと落とさない。
                var outline = new PolylineCurve(new Polyline(new[] { frame.PointAt(x, top - box), frame.PointAt(x + box, top - box), frame.PointAt(x + box, top), frame.PointAt(x, top), frame.PointAt(x, top - box) }));
                // The hatch stays on the legend layer but takes the listed layer's colour by
                // object colour, while the outline keeps the legend layer's colour.
                var sa = attr.Duplicate();
                sa.ColorSource = ObjectColorSource.ColorFromObject;
                sa.ObjectColor = L.Color;
                Hatch[] hs = null;
                // A negative pattern index or an exception from Hatch.Create leaves only the
                // outline.
                try { hs = solid >= 0 ? Hatch.Create(new Curve[] { outline }, solid, 0, 1, tol) : null; } catch (Exception) { hs = null; }
                if (hs != null)
                    foreach (var h in hs) { var hid = doc.Objects.AddHatch(h, sa); if (hid != Guid.Empty) ids.Add(hid); }
                ids.Add(doc.Objects.AddCurve(outline, attr));
                // レイヤ名 (箱の右、箱の高さの中央から横書き)。
                var tp = new Plane(frame.PointAt(x + box + gap, top - box / 2), frame.XAxis, frame.YAxis);
                var te = TextEntity.Create(L.FullPath, tp, style, false, 0, 0);
                if (te != null)
                {
                    te.TextHeight = label; te.DimensionScale = 1.0; te.Justification = TextJustification.Left | TextJustification.Middle;
                    var bb = te.GetBoundingBox(tp);
                    // w keeps the widest label in the column; without a valid box it is estimated
                    // as characters × label × 0.7.
                    w = Math.Max(w, bb.IsValid ? bb.Max.X - bb.Min.X : L.FullPath.Length * label * 0.7);
                    var tid = doc.Objects.AddText(te, attr);
                    if (tid != Guid.Empty) ids.Add(tid);
                }
            }
            // The next column starts past the swatch, gap, widest label and two swatch widths:
            // size 100 with a 400-wide label moves x by 730.
            x += box + gap + w + 2 * box;
        }

        // Failed additions return Guid.Empty and are dropped before grouping and reporting.
        ids.RemoveAll(g => g == Guid.Empty);
        if (ids.Count > 1) doc.Groups.Add(ids);
        RhinoApp.WriteLine(string.Format(Obvitix.Kit.Lang.T("Legend: レイヤ {0} 個を {1} 列で {2} に", "Legend: {0} layer(s) in {1} column(s) on {2}"), list.Count, cols, LayerName));
        return SolidKit.Done(doc, ids);
    }

    /// <summary>
    /// Returns the index of the document's solid pattern, found by the default solid pattern's name
    /// or else added to the table.
    /// </summary>
    private static int SolidPattern(RhinoDoc doc)
    {
        var d = HatchPattern.Defaults.Solid;
        var f = doc.HatchPatterns.FindName(d.Name);
        return f != null ? f.Index : doc.HatchPatterns.Add(d);
    }
}
