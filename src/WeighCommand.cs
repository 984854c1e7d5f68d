/*
 * Weighs closed solids by density. WeighSettings holds a material index and a custom density,
 * loaded once into a shared static instance that both the command and WeighPage edit. The command
 * prompts for objects while letting the user change the material or density. It turns each closed
 * volume into kilograms using the model-to-metre scale, then draws a mass dot at each centroid.
 * When more than one solid is weighed, it also adds a point and a total dot at the mass-weighted
 * centre.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Obvitix.Kit;
using Obvitix.Tools.Rhino;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>Weigh settings. Density is kg/m3; the volume comes out in
    /// model-units3 and is rescaled to metres3.</summary>
    public sealed class WeighSettings
    {
        const string File = "weigh";
        /// <summary>
        /// Stays null until Current is first read; after that, every caller shares this one object.
        /// </summary>
        static WeighSettings current;

        /// <summary>The built-in materials, in the order Weigh asks for them.</summary>
        public static readonly string[] Materials = { "Concrete", "Steel", "Timber", "Aluminium", "Glass", "Stone", "Water", "Custom" };
        /// <summary>kg/m3 for each of them. Custom takes its number from Custom below.</summary>
        public static readonly double[] Densities = { 2300, 7850, 500, 2700, 2500, 2600, 1000, 0 };

        /// <summary>
        /// An index into both Materials and Densities. The last index, Custom, makes Density return
        /// Custom instead of its table entry of 0.
        /// </summary>
        public int Material { get; set; }
        public double Custom { get; set; } = 1000;

        public static WeighSettings Current
        {
            // Loads, cleans and caches on first use. Later reads return the same object, so edits
            // from the page and the command both land in it.
            get { if (current != null) return current; var s = Store.Load<WeighSettings>(File); s.Clean(); return current = s; }
        }

        public void Clean()
        {
            // An out-of-range index falls back to 0, so a stored 9 becomes Concrete.
            Material = Material < 0 || Material >= Materials.Length ? 0 : Material;
            // Keeps the custom density from going below zero.
            Custom = Math.Max(0, Store.Finite(Custom));
        }

        /// <summary>The density that applies: the chosen material's, or the custom number.</summary>
        public double Density { get { return Material != Materials.Length - 1 ? Densities[Material] : Custom; } }

        public void Save() { Store.Save(File, this); }
        /// <summary>
        /// Copies a fresh instance's defaults into this object instead of replacing it, so holders
        /// of Current see the reset.
        /// </summary>
        public void Reset() { var d = new WeighSettings(); Material = d.Material; Custom = d.Custom; Save(); }
    }

    /// <summary>Weigh — for each picked closed solid, how much it weighs in kg (density) and
    /// where its centre of mass is, as text dots (and a point for the whole pick) on the
    /// "○Weigh" layer. Enter weighs everything visible.</summary>
    [Guid("8f3b2d6e-1a47-4c90-b5e2-c7d94a1f6038")]
    public sealed class WeighCommand : Command
    {
        /// <summary>
        /// Objects already on this layer are skipped when weighing, and the layer is cleared before
        /// new results are drawn.
        /// </summary>
        const string LayerName = "○Weigh";
        /// <summary>
        /// The same filter is used for picking and for the Enter-means-all-visible set.
        /// </summary>
        const ObjectType Kinds = ObjectType.Brep | ObjectType.Mesh | ObjectType.Extrusion | ObjectType.SubD;
        static readonly Color LayerColor = Color.FromArgb(120, 90, 200);

        public override string EnglishName { get { return "Weigh"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;
            var s = WeighSettings.Current;
            var go = new GetObject { GeometryFilter = Kinds };
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            // Allows Enter with nothing picked; the Nothing result then weighs every visible
            // object.
            go.AcceptNothing(true);
            Picks.Keep(go);

            GetResult res;
            // Each pass rebuilds the options, so the prompt shows the current material and
            // density. Choosing an option re-prompts, and any other result leaves the loop.
            while (true)
            {
                go.ClearCommandOptions();
                go.SetCommandPrompt(string.Format(Lang.T("量るソリッドを選択 (Enter = 表示中すべて。{0} {1} kg/m3)", "Solids to weigh (Enter = all visible; {0} {1} kg/m3)"),
                    WeighSettings.Materials[s.Material], AnalysisKit.F(s.Density, 0)));
                int iList = go.AddOptionList("Material", WeighSettings.Materials, s.Material);
                var dbl = new OptionDouble(s.Custom, 0, 1e6);
                go.AddOptionDouble("Custom", ref dbl, Lang.T("密度 kg/m3 (Material = Custom)", "density in kg/m3 (Material = Custom)"));
                SettingsOption.Add(go);
                res = go.GetMultiple(1, 0);
                // The Custom value comes back through dbl, not through OptionIndex. It is read
                // after every call, including the last one before the break.
                s.Custom = dbl.CurrentValue;
                if (res != GetResult.Option) break;
                // Only the list option changes Material; the density and settings options are
                // handled separately.
                if (go.OptionIndex() == iList) s.Material = go.Option().CurrentListOptionIndex;
                s.Clean(); s.Save();
                SettingsOption.Picked(go, EnglishName, mode);
                Picks.Option(go);
            }
            // Saves again because the last Custom read happens after the loop breaks.
            s.Clean(); s.Save();

            RhinoObject[] objs;
            // Nothing means all visible and Object means the picked objects. Cancel or any other
            // result releases the pick and cancels.
            if (res == GetResult.Nothing)
                objs = QuickOut.AllVisible(doc, Kinds);
            else if (res == GetResult.Object)
                objs = go.Objects().Select(o => o.Object()).Where(o => o != null).ToArray();
            else
            {
                Picks.Release(go);
                return Result.Cancel;
            }
            Picks.Release(go);

            // model units3 -> metres3: density is given in metres
            double toM3 = Math.Pow(RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters), 3);
            double density = s.Density;
            var parts = new List<(double kg, Point3d c)>();
            // Counts objects that have no closed volume; they are reported but not drawn.
            int open = 0; bool cancelled = false;
            using (var bar = Progress.Start("Weigh", objs.Length, true))
            {
                foreach (var obj in objs)
                {
                    bar.Step(1);
                    // A cancel returns before anything is cleared or drawn.
                    if (bar.Cancelled) { cancelled = true; break; }
                    if (AnalysisKit.OnLayer(doc, obj, LayerName)) continue;
                    var mp = Volume(obj.Geometry);
                    if (mp == null) { open++; continue; }
                    // Abs keeps the mass positive when the computed volume comes out negative. For
                    // example, 2 m3 of steel gives 2 × 7850 = 15700 kg.
                    parts.Add((Math.Abs(mp.Volume) * toM3 * density, mp.Centroid));
                }
            }
            if (cancelled) return Progress.CancelResult("Weigh");

            // Old results are cleared even when nothing new is drawn.
            doc.Objects.UnselectAll();
            AnalysisKit.Clear(doc, LayerName);
            // Reached when every object was open or skipped; only the open count is reported.
            if (parts.Count == 0)
            {
                RhinoApp.WriteLine(Lang.T("Weigh: 閉じたソリッドがない (開いた {0} 個をスキップ)", "Weigh: no closed solids ({0} open skipped)"), open);
                doc.Views.Redraw();
                return Result.Nothing;
            }

            // The layer is looked up or made only once there is something to put on it.
            int layer = QuickOut.LayerIndex(doc, LayerName, LayerColor);
            var attr = QuickOut.Attr(doc, layer);

            double total = 0;
            Vector3d moment = Vector3d.Zero;
            foreach (var p in parts)
            {
                doc.Objects.AddTextDot(Mass(p.kg), p.c, attr);
                total += p.kg;
                // Sums mass times the centroid position, so the division below gives the
                // mass-weighted average.
                moment += p.kg * (Vector3d)p.c;
            }
            // the centre of mass over a mixed pick is the mass-weighted average of the centroids
            Point3d cm = total > 0 ? (Point3d)(moment / total) : parts[0].c;
            // With a single solid, its own dot already marks the centre, so no point or total is
            // added.
            if (parts.Count > 1)
            {
                doc.Objects.AddPoint(cm, AnalysisKit.Tagged(doc, layer, EnglishName));
                doc.Objects.AddTextDot("total " + Mass(total), cm, attr);
            }
            doc.Views.Redraw();

            RhinoApp.WriteLine(string.Format(Lang.T("Weigh: ソリッド {0} 個、合計 {1} ({2} {3} kg/m3){4}。重心 {5}, {6}, {7} -> {8}",
                "Weigh: {0} solid(s), total {1} ({2} {3} kg/m3){4}; centre of mass {5}, {6}, {7} -> {8}"), parts.Count, Mass(total),
                WeighSettings.Materials[s.Material], AnalysisKit.F(density, 0), open > 0 ? string.Format(Lang.T("、開いた {0} 個をスキップ", ", {0} open skipped"), open) : "",
                AnalysisKit.Fmt(doc, cm.X), AnalysisKit.Fmt(doc, cm.Y), AnalysisKit.Fmt(doc, cm.Z), LayerName));
            return Result.Success;
        }

        /// <summary>Volume properties of one object, or null if it has no closed volume.</summary>
        static VolumeMassProperties Volume(GeometryBase g)
        {
            // A mesh counts only if it is closed, and a SubD only if it is solid and converts to a
            // Brep. Everything else goes through SolidKit.Of and must give a solid Brep.
            var m = g as Mesh;
            if (m != null) return m.IsClosed ? VolumeMassProperties.Compute(m) : null;
            var subd = g as SubD;
            if (subd != null)
            {
                if (!subd.IsSolid) return null;
                Brep b0 = subd.ToBrep(SubDToBrepOptions.Default);
                return b0 == null ? null : VolumeMassProperties.Compute(b0);
            }
            Brep b = SolidKit.Of(g);
            return b == null || !b.IsSolid ? null : VolumeMassProperties.Compute(b);
        }

        static string Mass(double kg)
        {
            // From 1000 kg upward the mass is shown in tonnes, with 2 decimals below 100 t and 1
            // decimal at or above it. Below 1000 kg it is shown in kilograms, with 2 decimals
            // under 10 kg and 1 from 10 kg.
            if (kg >= 1000) return AnalysisKit.F(kg / 1000, kg >= 100000 ? 1 : 2) + " t";
            return AnalysisKit.F(kg, kg >= 10 ? 1 : 2) + " kg";
        }
    }

    /// <summary>Weigh Settings.</summary>
    public sealed class WeighPage : SettingsPage
    {
        RadioGrid material;
        NumberPick custom;

        public override string Title { get { return T("Weigh 設定", "Weigh Settings"); } }

        protected override global::Eto.Forms.Control Create()
        {
            // Each material gets a tip showing its density. The last entry, Custom, has a table
            // density of 0, so it points to the number field instead.
            var names = new string[WeighSettings.Materials.Length];
            var tips = new string[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = WeighSettings.Materials[i];
                tips[i] = i < names.Length - 1
                    ? WeighSettings.Densities[i] + " kg/m3"
                    : T("下の密度", "the density below");
            }
            material = Pick(names, tips, 4, null);
            custom = Number(new double[] { 1000 }, new[] { "1000" }, 0, 1e6, false, 70);

            var body = Body();
            body.Rows.Add(new global::Eto.Forms.TableRow(Caption(T("材料", "Material")), material));
            body.Rows.Add(new global::Eto.Forms.TableRow(Caption(T("任意の密度 kg/m3", "Custom kg/m3")), custom));
            body.Rows.Add(new global::Eto.Forms.TableRow(null, Note(T(
                "閉じたソリッドだけ。モデル単位は m3 に換算",
                "closed solids only; model units are converted to m3"))));
            return body;
        }

        protected override void Fill()
        {
            var s = WeighSettings.Current;
            material.SelectedIndex = s.Material;
            custom.Value = s.Custom;
        }

        protected override void Changed()
        {
            var s = WeighSettings.Current;
            // A selected index of -1 (nothing chosen) is stored as 0, Concrete; Clean then also
            // guards the upper end.
            s.Material = Math.Max(0, material.SelectedIndex);
            s.Custom = custom.Value;
            s.Clean();
            s.Save();
        }

        protected override void Reset()
        {
            WeighSettings.Current.Reset();
        }
    }
}
