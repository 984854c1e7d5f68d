/*
 * Selects every visible object whose computed print colour is within a per-channel tolerance of at
 * least one reference colour. The command takes its references either from the picked objects or
 * from one colour chosen in a dialog. It merges duplicate colours by RGB, scans the document and
 * selects each match. SelPrintColorSettings holds the tolerance and the last chosen colour as one
 * lazily loaded shared instance, saved after each change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    public sealed class SelPrintColorSettings
    {
        public const int MaxTolerance = 64;
        private const string File = "ink";
        private static SelPrintColorSettings current;

        public int Tolerance { get; set; }
        /// <summary>
        /// ARGB of the colour last chosen in the Color dialog, used as that dialog's starting
        /// value; it defaults to black.
        /// </summary>
        public int Last { get; set; } = Color.Black.ToArgb ();

        public static SelPrintColorSettings Current {
            get {
                // Loaded and cleaned on first use; later reads return the same instance.
                if (current != null) return current;
                var s = Store.Load<SelPrintColorSettings> (File);
                s.Clean ();
                current = s;
                return s;
            }
        }

        public void Clean ()
        {
            // A stored 80 becomes 64, and -3 becomes 0.
            Tolerance = Math.Max (0, Math.Min (MaxTolerance, Tolerance));
        }

        public void Save () { Store.Save (File, this); }

        public void Reset ()
        {
            // Only Tolerance returns to its default; Last keeps the colour chosen last.
            Tolerance = new SelPrintColorSettings ().Tolerance;
            Save ();
        }

        public bool Near (Color a, Color b)
        {
            // R, G and B must each be within Tolerance, and alpha is ignored; with Tolerance 8,
            // (100,100,100) matches (108,92,100) but not (109,100,100).
            return Math.Abs (a.R - b.R) <= Tolerance && Math.Abs (a.G - b.G) <= Tolerance && Math.Abs (a.B - b.B) <= Tolerance;
        }
    }

    [Guid ("24643a94-d694-4d2f-bcde-a7eb17d634ee")]
    public sealed class SelPrintColorCommand : Command
    {
        public override string EnglishName { get => "SelPrintColor"; }

        protected override Result RunCommand (RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow (doc)) return Result.Cancel;

            var set = SelPrintColorSettings.Current;
            var go = new GetObject ();
            go.SetCommandPrompt (Lang.T ("印刷色の基準にするオブジェクトを選択", "Objects whose print color to match"));
            go.EnablePreSelect (true, true);
            go.SubObjectSelect = false;
            go.DeselectAllBeforePostSelect = false;
            var pool = new List<Color> ();
            var picked = false;
            GetResult gr;
            Picks.Keep (go);
            for (; ; ) {
                // The option is rebuilt on every pass so it starts from the tolerance saved after
                // the previous change.
                var tol = new OptionInteger (set.Tolerance, 0, SelPrintColorSettings.MaxTolerance);
                go.ClearCommandOptions ();
                var colorIdx = go.AddOption ("Color");
                go.AddOptionInteger ("Tolerance", ref tol, Lang.T ("チャンネルごとの許容差 (0-64)", "Tolerance per channel (0-64)"));
                SettingsOption.Add (go);
                gr = go.GetMultiple (1, 0);
                // The tolerance is saved after every prompt, including one that ends in cancel.
                set.Tolerance = tol.CurrentValue;
                set.Clean ();
                set.Save ();
                // A chosen colour replaces any object picks: it becomes the only reference and the
                // loop ends, while cancelling the dialog returns to the prompt.
                if (gr == GetResult.Option && go.OptionIndex () == colorIdx) {
                    var col = Color.FromArgb (set.Last);
                    if (RhinoGet.GetColor (Lang.T ("選択する印刷色", "Print color to select"), false, ref col) == Result.Success) {
                        set.Last = col.ToArgb ();
                        set.Save ();
                        pool.Add (col);
                        picked = true;
                        break;
                    }
                    Picks.Option (go);
                    continue;
                }
                // Other options go to SettingsOption.Picked, and the prompt repeats.
                if (gr != GetResult.Option) break;
                SettingsOption.Picked (go, EnglishName, mode);
                Picks.Option (go);
            }
            if (!picked) {
                // Without a chosen colour, only an object pick can continue; any other result ends
                // with Cancel.
                if (gr != GetResult.Object) { Picks.Release (go); return Result.Cancel; }
                foreach (var r in go.Objects ()) {
                    var o = r.Object ();
                    if (o != null) pool.Add (o.Attributes.ComputedPlotColor (doc));
                }
            }
            Picks.Release (go);

            // Colours that differ only in alpha merge into one reference, which cuts the
            // comparisons per object.
            pool = pool.GroupBy (c => c.ToArgb () & 0xFFFFFF).Select (g => g.First ()).ToList ();
            // Visible, unhidden, unlocked objects are scanned, with lights and reference objects
            // included and grips excluded; picked objects that pass this filter match their own
            // colour and are selected too.
            var es = new ObjectEnumeratorSettings {
                VisibleFilter = true, HiddenObjects = false, LockedObjects = false,
                NormalObjects = true, IncludeLights = true, IncludeGrips = false, ReferenceObjects = true };
            var ids = new List<Guid> ();
            foreach (var o in doc.Objects.GetObjectList (es)) {
                var c = o.Attributes.ComputedPlotColor (doc);
                if (pool.Any (k => set.Near (c, k))) ids.Add (o.Id);
            }
            doc.Objects.Select (ids);
            doc.Views.Redraw ();
            // The Japanese template has no {2}, so the plural suffix shows only in English; the
            // tolerance part appears only when it is above 0.
            RhinoApp.WriteLine (string.Format (Lang.T ("SelPrintColor: {0} 個を選択、印刷色 {1} 種{3}", "SelPrintColor: {0} selected, {1} print color{2}{3}"),
                ids.Count, pool.Count, pool.Count == 1 ? "" : "s", set.Tolerance > 0 ? string.Format (Lang.T ("、許容差 {0}", ", tolerance {0}"), set.Tolerance) : ""));
            return Result.Success;
        }
    }
}
