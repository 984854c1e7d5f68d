/*
 * Starts the always-on level mode and keeps taking points, passing each one to LevelLive.Click
 * with the shared record. The Bake option writes the record into the drawing, Clear empties it and
 * the copy kept in the document, and Off stops the mode and returns at once. Leaving with Enter or
 * Esc does not stop the mode. It only stores the points in the document when LIVE_REMEMBER is set.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino;

/// <summary>○LevelOn。常時表示モードに入り、クリックした点を続けて記録する。
/// Bake で図面に書き出し、Clear で記録を消し、Off でモードを解除する。</summary>
[System.Runtime.InteropServices.Guid("c84e19a7-3f2b-4d6c-b0e5-7a9d1c4f2e63")]
public sealed class LevelOnCommand : Command
{
    public override string EnglishName => "LevelOn";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var s0 = LevelSettings.Current;
        // Points are loaded from the document only when the record is empty, so points held from
        // an earlier run are kept.
        var c = LevelLive.Start();
        // 記録が空で LIVE_REMEMBER なら、文書に残した点を読み戻す。
        if (c.Points.Count == 0 && s0.Bool("LIVE_REMEMBER")) c.Points = LevelLive.FromDoc(doc);
        doc.Views.Redraw();

        // 指示のたびに設定を読み直して反映する。
        while (true)
        {
            var s = LevelSettings.Current;
            var L = s.LangCode();
            var gp = new GetPoint();
            // The prompt is rebuilt each time so it shows the current language and count.
            gp.SetCommandPrompt(LevelMsg.Live(L, 0, 0) + "  (" + LevelMsg.Live(L, 1, c.Count()) + ")");
            gp.AcceptNothing(true);
            // The hover reads the current settings on every frame, not the ones captured for this
            // prompt.
            gp.DynamicDraw += (o, e) => { try { var sl = LevelSettings.Current; sl.DrawHover(e, sl.Formatter(doc)(e.CurrentPoint.Z)); } catch { } };
            var iBake = gp.AddOption("Bake");
            var iClear = gp.AddOption("Clear");
            var iOff = gp.AddOption("Off");
            var r = gp.Get();
            if (r == GetResult.Point)
            {
                var n = LevelLive.Click(doc, c, gp.Point());
                // A negative result from Click prints nothing.
                if (n >= 0) RhinoApp.WriteLine(LevelMsg.Live(L, n, 0));
                doc.Views.Redraw();
            }
            else if (r == GetResult.Option)
            {
                int oi = gp.OptionIndex();
                // Reports how many objects BakeNow returned.
                if (oi == iBake) RhinoApp.WriteLine(LevelMsg.Live(L, 3, LevelLive.BakeNow(doc, c).Count));
                else if (oi == iClear) { c.Clear(); LevelLive.ForgetDoc(doc); RhinoApp.WriteLine(LevelMsg.Live(L, 4, 0)); }
                else if (oi == iOff) { LevelLive.Stop(doc, true); RhinoApp.WriteLine(LevelMsg.Live(L, 5, 0)); return Result.Success; }
                // Off has already returned, so only Bake and Clear reach this redraw.
                doc.Views.Redraw();
            }
            else break;
        }
        // LIVE_REMEMBER なら、記録した点を文書に残す。
        if (LevelSettings.Current.Bool("LIVE_REMEMBER") && c.Points.Count > 0)
            LevelLive.ToDoc(doc, c.Points);
        // The live mode is still on here, so the view is redrawn for its display.
        doc.Views.Redraw();
        return Result.Success;
    }
}
