/*
 * Places a text dot for each clicked point, showing its Z value formatted by the current
 * LevelSettings, until the user presses Enter or Esc. Settings are read again after every click,
 * so changes made between clicks apply to the next dot. One layer cache is shared across all
 * clicks and passed to DotLayer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino;

/// <summary>○Level。クリックした点ごとに、その標高値を書いたドットを置く。
/// 何も指示しないか Esc で終わる。</summary>
[System.Runtime.InteropServices.Guid("5b0f3c2e-8d61-4a7e-9c43-2e1d7f6a9b58")]
public sealed class LevelCommand : Command
{
    public override string EnglishName => "Level";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var s0 = LevelSettings.Current;
        var f0 = s0.Formatter(doc);
        var langCode = s0.LangCode();
        var first = LevelMsg.Prompt(langCode);
        // Kept across the loop so DotLayer can reuse layer indexes it has already resolved.
        var layerCache = new Dictionary<string, int>();

        // 点ごとに設定を読み直すので、途中で設定を変えてもよい。
        int nPoints = 0;
        while (true)
        {
            var gp = new GetPoint();
            gp.SetCommandPrompt(nPoints == 0 ? first : first + "  (" + nPoints + ")");
            gp.AcceptNothing(true);
            // Local copies fix the settings and formatter for this prompt's hover; the lambda
            // would otherwise see s0 and f0 reassigned later.
            var hs = s0; var hf = f0;
            // Errors while drawing the hover preview are swallowed so they never end the point
            // input.
            gp.DynamicDraw += (o, e) => { try { hs.DrawHover(e, hf(e.CurrentPoint.Z)); } catch { } };
            // Enter (nothing) or Esc leaves the loop.
            if (gp.Get() != GetResult.Point) break;

            var pt = gp.Point();
            var s = s0 = LevelSettings.Current;   // ループ中に変わったかもしれない
            var f = f0 = s.Formatter(doc);
            // COLOR_SYNC なら、指した相手の表示色とレイヤを引き継ぐ。
            int[] syncRgb = null;
            string syncPath = null;
            if (s.Bool("COLOR_SYNC"))
            {
                var ro = gp.PointOnObject()?.Object();
                // Existing text dots are skipped, so clicking a level dot does not copy its own
                // colour and layer.
                if (ro != null && !(ro.Geometry is TextDot))
                {
                    var c = ro.Attributes.DrawColor(doc);
                    syncRgb = new int[] { c.R, c.G, c.B };
                    int li = ro.Attributes.LayerIndex;
                    // An out-of-range layer index gives an empty path.
                    syncPath = li >= 0 && li < doc.Layers.Count ? doc.Layers[li].FullPath : "";
                }
            }
            var idx = s.DotLayer(doc, layerCache, syncRgb, syncPath);
            // Colour order: the synced object colour first, then in "structured" layer mode the
            // chosen layer's colour, otherwise the LAYER_COLOR setting.
            var rgb = syncRgb ?? (s.Str("LAYER_OUTPUT_MODE") == "structured" ? Col(doc.Layers[idx].Color) : s.Rgb("LAYER_COLOR"));
            s.AddDot(doc, f(pt.Z), pt, idx, rgb, LevelSettings.DocUnitKey(doc));
            nPoints++;
            doc.Views.Redraw();
        }
        if (nPoints > 0) RhinoApp.WriteLine(LevelMsg.Done(langCode, nPoints));
        // Success only when at least one dot was placed.
        return nPoints > 0 ? Result.Success : Result.Nothing;
    }

    private static int[] Col(Color c) => new int[] { c.R, c.G, c.B };
}
