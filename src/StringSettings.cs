/*
 * Holds the String command's spacing mode, step length, anchor and turn flag, which are loaded
 * once through Store, clamped by Clean and saved to the string file.
 */
using System;
using Obvitix.Kit;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// String の設定 (Obvitix / Quick)。
    ///
    /// <para><c>Step</c> が 0 のときは 1 m をモデル単位に直して使う。</para>
    /// </summary>
    public sealed class StringSettings
    {
        private const string File = "string";
        private static StringSettings current;

        public int Spacing { get; set; }
        public double Step { get; set; }
        public int Anchor { get; set; }
        public bool Turn { get; set; }

        public static readonly string[] SpacingNames = { "Fit", "Step" };
        public static readonly string[] AnchorNames = { "Bottom", "Center" };

        public static StringSettings Current
        {
            get
            {
                if (current != null) return current;
                // Loaded once and cached, so every caller shares and edits this one instance.
                var s = Store.Load<StringSettings>(File); s.Clean(); current = s;
                return s;
            }
        }

        public void Clean()
        {
            Spacing = Math.Max(0, Math.Min(SpacingNames.Length - 1, Spacing));
            Anchor = Math.Max(0, Math.Min(AnchorNames.Length - 1, Anchor));
            // Both indices are limited to their two names. Step turns NaN, infinity and negatives
            // into 0, which StepFor reads as one meter in model units, for example 1000 when the
            // model is in millimeters.
            Step = Math.Max(0.0, Store.Finite(Step));
        }

        public void Save() => Store.Save(File, this);

        public void Reset()
        {
            var d = new StringSettings();
            // Defaults come from a fresh instance: Spacing 0 (Fit), Step 0, Anchor 0 (Bottom) and
            // Turn false.
            Spacing = d.Spacing; Step = d.Step; Anchor = d.Anchor; Turn = d.Turn;
            Save();
        }

        /// <summary>0 のときは 1 m をモデル単位で読む</summary>
        public double StepFor(RhinoDoc doc) => Step > 0
            ? Step
            : RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
    }
}
