/*
 * Moves picked objects straight up or down so that their top or bottom lands on a chosen Z level.
 * LiftBase.RunCommand checks the trial, picks the objects and asks the subclass for a level
 * through AskLevel. It then saves the chosen side, moves each object by the Z difference and
 * reports how many objects moved and how many were skipped. LiftCommand takes the level as a typed
 * number, as Enter for the remembered level, or as a picked text or dot read by LevelOf, and Enter
 * at the object prompt clears that level. BaseZ supplies each object's reference height, and
 * objects without one are skipped.
 */
using System;
using System.Globalization;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>LiftV / Lift。高さ方向に動かしてレベルに合わせる。Lift は Enter でレベルを忘れる。</summary>
    public abstract class LiftBase : Command
    {
        /// <summary>
        /// Returns null to cancel the command. It may change bottom through the ref parameter to
        /// follow the Base toggle.
        /// </summary>
        protected abstract double? AskLevel(RhinoDoc doc, ref bool bottom, RunMode mode);
        protected virtual bool ForgetsOnEnter { get { return false; } }
        protected virtual void Forget() { }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;
            // The name argument passes "Lift" for LiftV and the command's own EnglishName
            // otherwise.
            global::Rhino.DocObjects.RhinoObject[] targets = Mover.Pick(
                ForgetsOnEnter ? Lang.T("高さを合わせるオブジェクトを選択 (Enter: レベルを忘れる)",
                                 "Objects to lift (Enter: forget the level)")
                               : Lang.T("高さを合わせるオブジェクトを選択", "Objects to lift"),
                ForgetsOnEnter, out GetResult gr,
                EnglishName == "LiftV" ? "Lift" : EnglishName, mode);
            // This is checked before targets, so for Lift an Enter with nothing picked clears the
            // level instead of cancelling.
            if (gr == GetResult.Nothing && ForgetsOnEnter)
            {
                Forget();
                return Result.Nothing;
            }
            if (targets == null) return Result.Cancel;

            LiftSettings s = LiftSettings.Current;
            // The starting side comes from the settings, and AskLevel may flip it.
            bool bottom = s.StartBottom;
            double? level = AskLevel(doc, ref bottom, mode);
            if (!level.HasValue) return Result.Cancel;
            // LastBottom is saved so that a Base of "last" starts from this side next time.
            // Current returns the same cached object that AskLevel changed, so this Save also
            // keeps its LastZ.
            s.LastBottom = bottom;
            s.Save();

            // Each object gets a purely vertical offset. For example, level 3000 with a top at
            // 2500 gives (0, 0, 500). Objects for which BaseZ gives null get no vector.
            int moved = Mover.Translate(doc, targets, o =>
            {
                double? z = BaseZ(o.Geometry, bottom);
                return z.HasValue ? new Vector3d(0, 0, level.Value - z.Value) : (Vector3d?)null;
            }, s.SelectMoved);

            // The invariant culture and the "0" format round the level to a whole number. For
            // example, 3 of 5 objects moved to 3000 prints "Lift (Top): 3 -> Z=3000 / skipped 2".
            string msg = string.Format(CultureInfo.InvariantCulture, "{0} ({1}): {2} -> Z={3:0}",
                EnglishName, bottom ? "Bottom" : "Top", moved, level.Value);
            if (moved < targets.Length) msg += " / skipped " + (targets.Length - moved);
            global::Rhino.RhinoApp.WriteLine(msg);
            return Result.Success;
        }

        /// <summary>上（Max.Z）か下（Min.Z）の高さ。点なら自分の Z。使いにくい図形は null。</summary>
        static double? BaseZ(GeometryBase g, bool bottom)
        {
            // A point uses its own Z whichever side is chosen. Other geometry uses a fast,
            // non-tight bounding box, and an invalid box gives null.
            if (g is Point p) return p.Location.Z;
            BoundingBox b = g.GetBoundingBox(false);
            return b.IsValid ? (bottom ? b.Min.Z : b.Max.Z) : (double?)null;
        }
    }

    [System.Runtime.InteropServices.Guid("224815f7-c345-4d32-ad12-69d820459064")]
    public sealed class LiftCommand : LiftBase
    {
        public override string EnglishName { get { return "Lift"; } }
        protected override bool ForgetsOnEnter { get { return true; } }
        /// <summary>
        /// Clearing sets LastZ to 0, so Enter at the next level prompt means Z = 0.
        /// </summary>
        protected override void Forget()
        {
            LiftSettings s = LiftSettings.Current;
            s.LastZ = 0;
            s.Save();
            global::Rhino.RhinoApp.WriteLine(Lang.T("Lift: レベルを消去", "Lift: level forgotten"));
        }

        protected override double? AskLevel(RhinoDoc doc, ref bool bottom, RunMode mode)
        {
            LiftSettings s = LiftSettings.Current;
            // false shows as Top and true as Bottom, and the toggle starts from the side passed
            // in.
            var toggle = new OptionToggle(bottom, "Top", "Bottom");
            while (true)
            {
                // The getter is rebuilt on every pass, so the options and the default reflect any
                // change from the previous pass.
                var gl = new GetObject();
                gl.SetCommandPrompt(Lang.T("レベル: 数値、レベルのテキストかドット", "Level: a number, a level text or dot"));
                // The default shows LastZ with up to three decimals in the invariant culture.
                gl.SetCommandPromptDefault(s.LastZ.ToString("0.###", CultureInfo.InvariantCulture));
                // Only annotation objects and text dots can be picked as a level source.
                gl.GeometryFilter = global::Rhino.DocObjects.ObjectType.Annotation | global::Rhino.DocObjects.ObjectType.TextDot;
                gl.DisablePreSelect();
                gl.SubObjectSelect = false;
                gl.AcceptNothing(true);
                // The second argument allows zero, so 0 is a valid typed level.
                gl.AcceptNumber(true, true);
                gl.AddOptionToggle("Base", ref toggle);
                SettingsOption.Add(gl);
                GetResult res = gl.Get();
                // bottom is read after every Get, so a Base flip is kept whichever way the loop
                // ends.
                bottom = toggle.CurrentValue;

                double? z;
                switch (res)
                {
                    case GetResult.Nothing:
                        z = s.LastZ;
                        break;
                    case GetResult.Number:
                        z = gl.Number();
                        break;
                    case GetResult.Option:
                        // When Picked returns false, the option was something else, such as Base,
                        // and the prompt repeats. When it returns true, the toggle is reset to
                        // StartBottom of the possibly changed settings.
                        if (!SettingsOption.Picked(gl, EnglishName, mode)) continue;
                        toggle.CurrentValue = bottom = s.StartBottom;
                        continue;
                    case GetResult.Object:
                    {
                        // A text with no readable number asks again instead of cancelling.
                        z = LevelOf(gl.Object(0).Object(), doc, s.Bare);
                        if (z.HasValue) break;
                        RhinoApp.WriteLine(Lang.T("Lift: そのテキストに数値がない", "Lift: no number in that text"));
                        continue;
                    }
                    default:
                        // Cancel and every other result return null, which makes RunCommand
                        // cancel.
                        return null;
                }
                // LastZ is only set in memory here. RunCommand's Save writes it to the store.
                s.LastZ = z.Value;
                return z;
            }
        }

        /// <summary>レベルを読む。ドットはその Z、テキストは単位記号（m / cm / mm）と
        /// Lift 設定の「単位なしの数」で読む。</summary>
        internal static double? LevelOf(global::Rhino.DocObjects.RhinoObject obj, RhinoDoc doc, LevelText.Bare bare)
        {
            // A dot gives its point's Z, not its text. Any other object is read through its
            // DisplayText, with a scale that converts millimetres to model units.
            if (obj?.Geometry is TextDot dot)
                return dot.Point.Z;
            return LevelText.Parse((obj as global::Rhino.DocObjects.AnnotationObjectBase)?.DisplayText,
                                   bare,
                                   RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem));
        }
    }
}
