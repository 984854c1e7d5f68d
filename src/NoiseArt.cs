/*
 * Edits noise settings in three forms: rows on a settings page, a small preview picture, and
 * command-line options. NoiseRows and NoiseOptions both edit a NoiseSpec and call Clean around
 * their reads and writes. Each radio thumbnail in NoiseRows is drawn by NoiseArt.Draw with the
 * live Scale and Seed. NoiseArt sizes its preview in metres converted to model units, so a
 * thumbnail covers the same real-world span whatever the document's units.
 */
using System;
using Obvitix.Kit;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    // The noise rows of a settings page: kind, scale and seed.
    public sealed class NoiseRows
    {
        private readonly RadioGrid kind;
        private readonly NumberPick scale, seed;

        public NoiseRows(Action edited)
        {
            kind = new RadioGrid(Noise.Labels, 5, new[]
            {
                T("無相関", "uncorrelated"), T("1/f、自然なゆらぎ", "1/f, natural wobble"), T("1/f²、なだらかな起伏", "1/f², gentle drift"),
                T("高域、粒がそろう", "high-pass, even grain"), T("さらに高域", "even higher-pass"), T("なめらかな勾配ノイズ", "smooth gradient noise"),
                T("Perlin のオクターブ重ね", "stacked Perlin octaves"), T("最寄りの種点までの距離 (セル)", "distance to the nearest seed (cells)"),
                T("最小距離を守る配置 (Scale = 距離)", "minimum-distance spacing (Scale = distance)")
            }, 300);
            // Scale is bounded from 0 to 1e12, and the seed to the full int range.
            scale = new NumberPick(new[] { 0.0, 100.0, 1000.0, 10000.0 }, new[] { "1 m", "100", "1000", "10000" }, 0, 1e12, false, 70);
            seed = new NumberPick(new[] { 1.0, 2, 3 }, new[] { "1", "2", "3" }, int.MinValue, int.MaxValue, true, 70);
            var drawers = new Action<Graphics, RectangleF, Palette>[Noise.Labels.Length];
            // k is copied on each iteration so every lambda keeps its own kind. The drawers read
            // scale.Value and seed.IntValue when painted, which is why the handlers below call
            // kind.Refresh after either number changes.
            for (int i = 0; i < drawers.Length; i++)
            {
                NoiseKind k = (NoiseKind)i;
                drawers[i] = (g, r, p) => NoiseArt.Draw(g, r, new NoiseSpec { Kind = Noise.Keys[(int)k], Scale = scale.Value, Seed = seed.IntValue }, Ck.Accent);
            }
            kind.Pictures(drawers, 5);
            kind.SelectedIndexChanged += (o, e) => edited();
            scale.ValueChanged += (o, e) => { kind.Refresh(); edited(); };
            seed.ValueChanged += (o, e) => { kind.Refresh(); edited(); };
        }

        public void AddTo(TableLayout t)
        {
            t.Rows.Add(new TableRow(Caption(T("ノイズ", "Noise")), kind));
            t.Rows.Add(new TableRow(Caption(Units(T("スケール", "Scale"))), scale));
            t.Rows.Add(new TableRow(null, Note(T("特徴の大きさ (モデル単位)。1 m はどの単位でも 1 メートル。Poisson では点の最小距離", "feature size in model units, 1 m = 1 metre in any unit; for Poisson the minimum spacing"))));
            t.Rows.Add(new TableRow(Caption(T("シード", "Seed")), seed));
        }

        public void Fill(NoiseSpec n)
        {
            // Clean runs before the controls are loaded, so out-of-range stored values never reach
            // them.
            n.Clean();
            kind.SelectedIndex = (int)n.Get();
            scale.Value = n.Scale;
            seed.Value = n.Seed;
            kind.Refresh();
        }

        public void Read(NoiseSpec n)
        {
            // A negative selected index is read as the first kind. Clean runs afterwards to bring
            // the typed Scale and Seed back into range.
            n.Set((NoiseKind)Math.Max(0, kind.SelectedIndex));
            n.Scale = scale.Value;
            n.Seed = seed.IntValue;
            n.Clean();
        }

        private static string T(string ja, string en) { return Lang.T(ja, en); }

        private static string Units(string s)
        {
            string name = "";
            // With no active document, an empty unit name, or any exception, the caption is
            // returned without a unit suffix.
            try { name = RhinoDoc.ActiveDoc?.GetUnitSystemName(true, false, true, true) ?? ""; } catch { }
            return name.Length > 0 ? s + " (" + name + ")" : s;
        }

        private static Label Caption(string s)
        {
            return new Label { Text = s, VerticalAlignment = VerticalAlignment.Center };
        }

        private static Label Note(string s)
        {
            return new Label { Text = s, TextColor = Theme.Of("auto").Faint, Wrap = WrapMode.Word, Width = 300 };
        }
    }

    // Noise drawn over a span of metres, as dots sized by the noise value.
    // UnitsPerMeter() gives how many model units make one metre.
    public static class NoiseArt
    {
        public static double UnitsPerMeter()
        {
            try
            {
                // Without an active document, 1000 model units per metre are used. A zero,
                // negative or infinite scale, or an exception, falls back to 1.
                var doc = RhinoDoc.ActiveDoc; if (doc == null) return 1000.0;
                // UnitScale(Meters, model) is the factor from metres to model units, for example
                // 1000 in a millimetre document.
                double u = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
                return (u > 0 && !double.IsInfinity(u)) ? u : 1.0;
            }
            catch { return 1.0; }
        }

        public static void Draw(Graphics g, RectangleF r, NoiseSpec n, Color c, double metres = 10)
        {
            n = n.Copy().Clean();
            NoiseKind kind = n.Get();
            double units = UnitsPerMeter();
            double scale = n.ScaleFor(units);
            // sx is the previewed width in model units, sy keeps the rectangle's aspect ratio, and
            // k converts model units to pixels. For example, 10 m in millimetres on a 100x50
            // rectangle gives sx 10000, sy 5000 and k 0.01.
            double sx = metres * units, sy = sx * r.Height / Math.Max(1, r.Width);
            float k = (float)(r.Width / sx);
            if (kind == NoiseKind.Poisson)
            {
                // The minimum spacing is kept at no less than a 26th of the width, so a small
                // scale cannot crowd the preview. The dot radius is that spacing in pixels times
                // 0.22, clamped between 1.1 and 2.4.
                double minDist = Math.Max(scale, sx / 26);
                var points = Noise.Poisson(n.SeedBits, minDist, new[] { 0, 0, sx, sy }, null, 30, 500);
                float dot = Math.Max(1.1f, Math.Min(2.4f, (float)(minDist * k * 0.22)));
                foreach (var p in points)
                    g.FillEllipse(c, r.X + (float)p[0] * k - dot, r.Y + (float)p[1] * k - dot, dot * 2, dot * 2);
                return;
            }
            // One blob per ~5.5px; the blob size follows the noise value, so the pattern reads directly.
            int nx = Math.Max(4, (int)(r.Width / 5.5f)), ny = Math.Max(3, (int)Math.Round((double)(nx * r.Height / r.Width)));
            float cw = r.Width / nx, ch = r.Height / ny, maxR = Math.Min(cw, ch) * 0.55f;
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    // Each cell samples the noise at its centre in model space. Noise.Unit turns
                    // the result into the fraction of maxR used as the radius, and radii under
                    // 0.35 px are not drawn.
                    double x = (i + 0.5) * sx / nx, y = (j + 0.5) * sy / ny;
                    float v = (float)Noise.Unit(kind, Noise.Value(kind, n.SeedBits, scale, x, y, 5, 0.5, 2.0));
                    float rr = maxR * v;
                    if (rr < 0.35f) continue;
                    g.FillEllipse(c, r.X + (i + 0.5f) * cw - rr, r.Y + (j + 0.5f) * ch - rr, rr * 2, rr * 2);
                }
        }
    }

    // The noise options on a command line: the kind list, Scale and Seed.
    public sealed class NoiseOptions
    {
        private readonly NoiseSpec spec;
        private OptionDouble scale;
        private OptionInteger seed;
        private int iKind = -1;

        public NoiseOptions(NoiseSpec n) { spec = n.Clean(); }

        public void Add(GetBaseClass go)
        {
            // Fresh option objects are built from the current spec on each call, so adding again
            // after the options are cleared shows the latest values.
            scale = new OptionDouble(spec.Scale, 0.0, 1e12);
            seed = new OptionInteger(spec.Seed);
            iKind = go.AddOptionList("Noise", Noise.Labels, (int)spec.Get());
            go.AddOptionDouble("Scale", ref scale);
            go.AddOptionInteger("Seed", ref seed);
        }

        public bool Handle(GetBaseClass go)
        {
            bool picked = false;
            var opt = go.Option();
            // Scale and Seed are copied back on every call, whichever option fired, and only a
            // pick from the Noise list returns true. Before Add runs, iKind is -1 and both fields
            // are null, so only Clean takes effect.
            if (opt != null && opt.Index == iKind) { spec.Set((NoiseKind)opt.CurrentListOptionIndex); picked = true; }
            if (scale != null) spec.Scale = scale.CurrentValue;
            if (seed != null) spec.Seed = seed.CurrentValue;
            spec.Clean();
            return picked;
        }
    }
}
