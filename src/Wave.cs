/*
 * Displaces curves, surfaces, polysurfaces, extrusions, meshes and SubD objects by a sine wave and
 * replaces them in the document. RunCommand reads the shared WaveSettings, lets the user pick
 * objects while editing options, then runs a live preview whose slider setters write back into
 * that same settings object. Once the preview is accepted, each object is rebuilt through Waved,
 * and all results are written with Put only after every object has been computed. WaveMorph gives
 * the world-axis displacement, MorphCurve and AlongCurve resample curves so the wave keeps its
 * shape, and WavePage edits the same settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Obvitix.Kit;
using Command = Rhino.Commands.Command;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Wave — 曲線・面・メッシュ・SubD に正弦の波を打たせる。振幅と波長で調整。
    /// </summary>
    [Guid("4a1c6e2b-9d37-4f58-b0e1-7c2a5d8f3e94")]
    public sealed class WaveCommand : Command
    {
        public override string EnglishName { get { return "Wave"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;
            var set = WaveSettings.Current;

            // 対象選択（現在の設定をその場で調整できる）
            var go = new GetObject();
            go.SetCommandPrompt(Lang.T("波打たせるオブジェクトを選択", "Objects to wave"));
            go.GeometryFilter = ObjectType.Curve | ObjectType.Surface | ObjectType.Brep
                | ObjectType.Extrusion | ObjectType.Mesh | ObjectType.SubD;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            Picks.Keep(go);
            GetResult r;
            while (true)
            {
                go.ClearCommandOptions();
                // Options are rebuilt on every pass so they show the values left by the previous
                // option click; the Length range stays above zero because it divides into the wave
                // number.
                var amp = new OptionDouble(set.Amplitude, -1e12, 1e12);
                var len = new OptionDouble(set.Length, 1e-9, 1e12);
                var phase = new OptionDouble(set.Phase, -360, 360);
                go.AddOptionDouble("Amplitude", ref amp);
                go.AddOptionDouble("Length", ref len, "wavelength");
                int oDir = go.AddOptionList("Direction", WaveSettings.Directions, set.Direction);
                int oAlong = go.AddOptionList("Along", WaveSettings.Alongs, set.Along);
                go.AddOptionDouble("Phase", ref phase, "degrees");
                SettingsOption.Add(go);

                r = go.GetMultiple(1, 0);
                // Numeric options are copied back after every GetMultiple whatever its result, so
                // a value typed before picking objects is still kept.
                set.Amplitude = amp.CurrentValue;
                set.Length = len.CurrentValue;
                set.Phase = phase.CurrentValue;
                // Only an option click keeps the loop going; object selection, cancel and any
                // other result end it and are sorted out after the loop.
                if (r != GetResult.Option) break;
                int idx = go.OptionIndex();
                // List options are told apart by comparing against the indices returned when they
                // were added.
                if (idx == oDir) set.Direction = go.Option().CurrentListOptionIndex;
                else if (idx == oAlong) set.Along = go.Option().CurrentListOptionIndex;
                set.Clean();
                set.Save();
                SettingsOption.Picked(go, EnglishName, mode);
                Picks.Option(go);
            }
            set.Clean();
            set.Save();
            if (r != GetResult.Object) { Picks.Release(go); return Result.Cancel; }

            // Distinct drops the same object arriving more than once, and null objects are
            // dropped.
            var objs = go.Objects().Select(o => o.Object()).Where(o => o != null).Distinct().ToArray();
            Picks.Release(go);
            if (objs.Length == 0) return Result.Nothing;

            // ----- 設定つまみで対象へプレビュー -----
            double tol = doc.ModelAbsoluteTolerance;
            // The preview works on duplicates captured once, so repeated preview jobs do not touch
            // document geometry.
            var srcs = objs.Select(o => o.Geometry.Duplicate()).ToArray();
            double scale = LiveTune.Size(objs);
            // Slider bounds follow the object size: for a size of 1000, amplitude gets −250 to 250
            // and length 10 to 2000.
            var ampFit = LiveTune.Fit(set.Amplitude, -scale * 0.25, scale * 0.25);
            var lenFit = LiveTune.Fit(set.Length, scale / 100.0, scale * 2.0);
            if (!LiveTune.Run(doc, mode, EnglishName, set,
                k => k.Slider(Lang.T("振幅", "Amplitude"), ampFit.Item1, ampFit.Item2, false,
                        () => set.Amplitude, x => set.Amplitude = x, x => x.ToString("0.#"))
                    .Slider(Lang.T("波長", "Length"), lenFit.Item1, lenFit.Item2, true,
                        () => set.Length, x => set.Length = x, x => x.ToString("0.#"))
                    .Slider(Lang.T("位相", "Phase"), 0, 360, false,
                        () => (set.Phase + 360.0) % 360.0, x => set.Phase = x, x => x.ToString("0") + "°")
                    .Choice(Lang.T("方向", "Direction"), WaveSettings.Directions,
                        () => set.Direction, i => set.Direction = i)
                    .Choice(Lang.T("変位", "Along"), WaveSettings.Alongs,
                        () => set.Along, i => set.Along = i),
                () => { var s = LiveTune.Copy(set); s.Clean();
                        // Each job uses a cleaned copy of the settings taken at its start, so
                        // later slider moves do not change a job already running; an exception in
                        // Waved yields a null entry instead of ending the preview.
                        return new LiveJob(ct => srcs.Select(g =>
                        { try { return Waved(g, s, tol); } catch { return null; } }).ToList()); },
                objs.Select(o => o.Id).ToList())) return Result.Cancel;
            set.Clean(); set.Save();

            int changed = 0, skipped = 0;
            // Results are gathered first, so cancelling part way returns before any document
            // object has been replaced.
            var done = new List<(RhinoObject, GeometryBase)>();
            using (var prg = Progress.Start("Wave", objs.Length, true))
            {
                foreach (var o in objs)
                {
                    prg.Step(1);
                    if (prg.Cancelled) return Progress.CancelResult("Wave");
                    var src = o.Geometry.Duplicate();
                    GeometryBase made;
                    // Geometry is duplicated again from the document object, and the accepted
                    // settings rather than a preview copy are used.
                    if (!prg.Await(ct => { try { return Waved(src, set, tol); } catch { return null; } }, out made))
                        return Progress.CancelResult("Wave");
                    // A null result means the object could not be waved and counts as skipped.
                    if (made == null) { skipped++; continue; }
                    done.Add((o, made));
                }
            }
            // Redraw is off while objects are replaced, and the finally block turns it back on
            // even if the loop throws.
            doc.Views.RedrawEnabled = false;
            try
            {
                foreach (var (o, made) in done)
                {
                    bool ok;
                    // A replacement that throws or returns false is counted as skipped rather than
                    // ending the loop.
                    try { ok = Put(doc, o, made); } catch (Exception) { ok = false; }
                    if (ok) changed++; else skipped++;
                }
            }
            finally { doc.Views.RedrawEnabled = true; }
            doc.Views.Redraw();
            RhinoApp.WriteLine(string.Format(
                Lang.T("Wave: {0} 個を波打たせた{1}", "Wave: {0} object(s) waved{1}"),
                changed, skipped > 0 ? string.Format(Lang.T("、{0} 個はできない", ", {0} could not be"), skipped) : ""));
            // Success needs at least one replaced object; all skipped gives Failure.
            return changed > 0 ? Result.Success : Result.Failure;
        }

        /// <summary>波を打たせたコピー。作れなければ null。</summary>
        private static GeometryBase Waved(GeometryBase g, WaveSettings set, double tol)
        {
            // Every branch morphs a copy, never the input, and returns null when the morph fails
            // or the result is invalid.
            var wave = new WaveMorph(set, tol);
            switch (g)
            {
                case Curve c:
                    // Along value 2 uses the along-curve method for curves only; other geometry
                    // with Along 2 falls through to the Z displacement in MorphPoint.
                    var made = set.Along == 2 ? AlongCurve(c, set, tol) : MorphCurve(c, wave, set);
                    return made != null && made.IsValid ? made : null;
                // Extrusion is tested before Surface because it derives from Surface; it is
                // converted to a Brep and morphed as one.
                case Extrusion x:
                    var xb = x.ToBrep(true);
                    return xb != null && wave.Morph(xb) && xb.IsValid ? xb : null;
                case Brep b:
                    var bb = b.DuplicateBrep();
                    return wave.Morph(bb) && bb.IsValid ? bb : null;
                case Surface s:
                    var sb = s.ToBrep();
                    return sb != null && wave.Morph(sb) && sb.IsValid ? sb : null;
                case Mesh mesh:
                    var m = mesh.DuplicateMesh();
                    return wave.Morph(m) && m.IsValid ? m : null;
                case SubD sd:
                    var sdw = (SubD)sd.Duplicate();
                    // SubD results are kept on a successful morph without an IsValid check.
                    return wave.Morph(sdw) ? sdw : null;
            }
            return null;
        }

        /// <summary>
        /// Waved returns only curves, Breps, meshes or SubD, so these four cases cover its results;
        /// anything else is not replaced.
        /// </summary>
        private static bool Put(RhinoDoc doc, RhinoObject o, GeometryBase r)
        {
            switch (r)
            {
                case Curve c: return doc.Objects.Replace(o.Id, c);
                case Brep b: return doc.Objects.Replace(o.Id, b);
                case Mesh m: return doc.Objects.Replace(o.Id, m);
                case SubD sd: return doc.Objects.Replace(o.Id, sd);
            }
            return false;
        }

        #region Morph のしくみ

        /// <summary>正弦で変位させる morph。</summary>
        private sealed class WaveMorph : SpaceMorph
        {
            /// <summary>
            /// amp is in model units, k is the wave number in radians per unit and ph the phase in
            /// radians; Length 1000 gives k ≈ 0.00628.
            /// </summary>
            private readonly double amp, k, ph;
            private readonly int dir, along;
            public WaveMorph(WaveSettings s, double tol)
            {
                amp = s.Amplitude;
                k = 2 * Math.PI / s.Length;
                ph = s.Phase * Math.PI / 180.0;
                dir = s.Direction; along = s.Along;
                Tolerance = tol;
                // False lets the morph refine NURBS geometry instead of moving only the existing
                // control points.
                PreserveStructure = false;
                QuickPreview = false;        // 間引かず必ず適用する
            }
            public override Point3d MorphPoint(Point3d p)
            {
                // With Direction 0, amplitude 100, Length 1000 and Phase 0, a point at X = 250
                // gives sin(π/2) = 1 and so d = 100.
                double t = dir == 0 ? p.X : p.Y;
                double d = amp * Math.Sin(k * t + ph);
                // Along 1 moves points in plan square to the travel direction: a wave along X
                // moves Y, a wave along Y moves X; every other Along value moves Z.
                return along == 1 ? (dir != 0 ? new Point3d(p.X + d, p.Y, p.Z)
                                               : new Point3d(p.X, p.Y + d, p.Z))
                                  : new Point3d(p.X, p.Y, p.Z + d);
            }
        }

        /// <summary>
        /// 曲線の波打ち。
        /// 頂点の間を細かく分割してから動かすので、波の形が粗くならない。
        /// </summary>
        private static Curve MorphCurve(Curve c, WaveMorph morph, WaveSettings set)
        {
            var nc = c.ToNurbsCurve();
            if (nc == null) return null;

            if (nc.Degree == 1)
            {
                // 折れ線は動かした折れ線を 1 本に作る（多項式より確実）。
                var poly = new Polyline();
                // Segments are cut into steps of at most a 24th of the wavelength: a 1000-long
                // segment with Length 1000 gets 24 points, and the count is held between 1 and
                // 5000.
                double minStep = set.Length / 24.0;
                var pts = nc.Points.Select(p => p.Location).ToList();
                for (int i = 0; i < pts.Count; i++)
                {
                    // The first vertex is added once and each segment adds points from k = 1, so
                    // shared vertices are not repeated.
                    if (i == 0) { poly.Add(morph.MorphPoint(pts[0])); continue; }
                    var a = pts[i - 1]; var b = pts[i];
                    int cnt = Math.Max(1, Math.Min(5000, (int)Math.Ceiling(a.DistanceTo(b) / minStep)));
                    for (int k = 1; k <= cnt; k++) poly.Add(morph.MorphPoint(a + (b - a) * (k / (double)cnt)));
                }
                // Removes points that coincide after morphing so the polyline has no zero-length
                // segments.
                poly.DeleteShortSegments(1e-9);
                return poly.Count >= 2 ? new PolylineCurve(poly) : null;
            }

            // 波の長さの 8 分の 1 ごとに分割して、坂が平らにならないようにする。
            double len = nc.GetLength();
            // Targets one span per eighth of a wavelength: a 3000-long curve with Length 1000
            // wants 24 spans, capped at 4000; knots are added only when the curve has fewer spans.
            int want = Math.Min(4000, (int)Math.Ceiling(len / (set.Length / 8.0)));
            if (want > nc.SpanCount)
            {
                var dom = nc.Domain;
                var split = new List<double>();
                for (int i = 1; i < want; i++)
                    if (nc.LengthParameter(len * i / want, out double pp) && pp > dom.Min && pp < dom.Max)
                        split.Add(pp);
                foreach (double p in split) nc.Knots.InsertKnot(p);
            }
            // The refined curve itself is morphed and returned.
            return morph.Morph(nc) ? nc : null;
        }

        #endregion

        #region 変位の向きが「曲線に沿う」のとき

        /// <summary>
        /// 一様な正弦の波を、曲線に沿った距離で測り、曲線の横へ変位させて作る。
        /// 芯線を等間隔に分割し、接線と基準の法線に直角な方向へ
        /// Amplitude * sin(2π s / L + Phase)（s は芯線に沿った距離）だけずらして
        /// 打ち直す。閉曲線は継ぎ目でも波がそろうよう、波長を周長の約数に合わせる。
        /// </summary>
        private static Curve AlongCurve(Curve c, WaveSettings set, double tol)
        {
            double len = c.GetLength();
            // A curve no longer than the tolerance cannot carry a wave.
            if (len <= tol) return null;

            // 平面の曲線はその平面の法線、そうでなければ Z を基準にする。
            Vector3d normal = c.TryGetPlane(out Plane pl, tol) ? pl.ZAxis : Vector3d.ZAxis;

            double pitch = set.Length;
            bool closed = c.IsClosed;
            // A closed curve gets a whole number of waves: length 3100 with Length 1000 rounds to
            // 3, pitch 1033.3; length 400 rounds to 0, raised to 1, pitch 400.
            if (closed) pitch = len / Math.Max(1, Math.Round(len / pitch));   // 継ぎ目でも一定にする

            // About 24 samples per wavelength, held between 16 and 20000.
            int n = Math.Max(16, Math.Min(20000, (int)Math.Ceiling(len / (pitch / 24.0))));
            double ph = set.Phase * Math.PI / 180.0;

            var pts = new List<Point3d>();
            // A closed curve stops one sample short because distance len lands back on the start
            // point.
            int last = closed ? n - 1 : n;
            for (int i = 0; i <= last; i++)
            {
                double s = len * i / n;
                // A distance whose parameter cannot be found is skipped, leaving one fewer point.
                if (!c.LengthParameter(s, out double t)) continue;
                var p0 = c.PointAt(t);
                // 変位方向＝接線×法線。接線の無い頂点は芯線上に残す。
                Vector3d d = Vector3d.CrossProduct(c.TangentAt(t), normal);
                // Where the tangent is parallel to the normal the cross product has no direction
                // and the point stays on the curve.
                if (!d.Unitize()) { pts.Add(p0); continue; }
                pts.Add(p0 + d * (set.Amplitude * Math.Sin(2 * Math.PI * s / pitch + ph)));
            }
            if (pts.Count < 3) return null;

            // 元の芯線が折れ線なら、打ち直しも折れ線にする（直線が曲線になるのを避ける）。
            if (c.TryGetPolyline(out Polyline src))
            {
                // The first point is repeated so the polyline closes.
                if (closed) pts.Add(pts[0]);
                return new PolylineCurve(pts);
            }
            // 滑らかな芯線には次数 3 で合わせる。
            return Curve.CreateInterpolatedCurve(pts, 3, closed ? CurveKnotStyle.ChordPeriodic : CurveKnotStyle.Chord);
        }
        #endregion
    }

    /// <summary>Wave の設定ページ。</summary>
    public sealed class WavePage : SettingsPage
    {
        NumberPick amp, len, phase;
        RadioGrid dir, along;

        public override void Concept(Graphics g, RectangleF r, Palette p) => Bands.ZWave(g, r, p);

        public override string Title
        {
            get { return T("Wave 設定", "Wave Settings"); }
        }

        protected override Control Create()
        {
            amp = Number(new[] { 50.0, 100.0, 500.0 }, null, -1e12, 1e12, false, 70);
            len = Number(new[] { 500.0, 1000.0, 5000.0 }, null, 1e-9, 1e12, false, 70);
            dir = Pick(new[] { "X", "Y" },
                new[] { T("波が X 方向に進む", "the wave runs along world X"), T("波が Y 方向に進む", "the wave runs along world Y") });
            // Thumbnails for the Direction choices.
            dir.Pictures(Thumbs.Draft.WaveDir);
            along = Pick(new[] { "Z", "Side", "Normal" },
                new[] { T("上下に変位 (屋根・床)", "displace up and down (roofs, floors)"),
                    T("平面で進行方向に直角に変位 (壁の線)", "displace in plan, square to the direction (wall lines)"),
                    T("曲線のみ: 曲線に沿って横に揺らす", "curves only: across the curve, measured along it") });
            along.Pictures(Thumbs.Draft.WaveAlong);
            phase = Number(new[] { 0.0, 90.0, 180.0 }, null, -360, 360, false, 70);

            var l = Body();
            l.Rows.Add(new TableRow(Caption(T("振幅", "Amplitude"), true), amp));
            l.Rows.Add(new TableRow(Caption(T("波長", "Length"), true), len));
            l.Rows.Add(new TableRow(Caption(T("方向", "Direction")), dir));
            l.Rows.Add(new TableRow(Caption(T("変位の向き", "Along")), along));
            l.Rows.Add(new TableRow(Caption(T("位相 (度)", "Phase (deg)")), phase));
            l.Rows.Add(new TableRow(null, Note(T("元のオブジェクトを置き換える。メッシュと SubD は頂点だけ動く", "replaces the objects in place; meshes and SubD move their vertices only"))));
            return l;
        }

        protected override void Fill()
        {
            var s = WaveSettings.Current;
            amp.Value = s.Amplitude; len.Value = s.Length; phase.Value = s.Phase;
            // Radio indices map one to one onto WaveSettings.Directions and Alongs.
            dir.SelectedIndex = s.Direction; along.SelectedIndex = s.Along;
        }

        protected override void Changed()
        {
            var s = WaveSettings.Current;
            s.Amplitude = amp.Value; s.Length = len.Value; s.Phase = phase.Value;
            // Max keeps a selected index of −1 (nothing chosen) out of the settings; Clean then
            // brings every value into range before saving.
            s.Direction = Math.Max(0, dir.SelectedIndex); s.Along = Math.Max(0, along.SelectedIndex);
            s.Clean(); s.Save();
        }

        protected override void Reset()
        {
            // Reset works on the shared Current instance, so the command sees the defaults on its
            // next run.
            WaveSettings.Current.Reset();
        }
    }
}
