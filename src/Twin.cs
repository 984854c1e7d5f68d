/*
 * Finds objects of the same shape among the picked or all visible objects and replaces each such
 * set with instances of one new block. Each object becomes a Shape with a rounded key and sample
 * points. Within one key, the first remaining shape is matched against the rest by moving box
 * centres together and optionally trying quarter turns about Z, requiring every sample to land
 * near the other geometry. Each set of two or more yields a block made from its first member, with
 * the bottom centre at the origin. Every member is then swapped for an instance placed by its
 * match transform.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Twin — 形が同じオブジェクトを 1 つのブロックにまとめて、
    /// そのブロックのインスタンスに置き換える。
    ///
    /// 選んだオブジェクトを、重ねたときに重なる同士で分ける。
    /// 形は種類・縦横高さ・大きさで比べ、移動と、設定により 90° 刻みの回転は無視する。
    /// </summary>
    [System.Runtime.InteropServices.Guid("2e9a4c73-8b15-4d0f-a6c2-7f3e1b5d9a08")]
    public sealed class TwinCommand : global::Rhino.Commands.Command
    {
        public override string EnglishName { get { return "Twin"; } }

        /// <summary>比べる形。</summary>
        sealed class Shape
        {
            public RhinoObject Obj;
            public string Key;          // 形の種類と大きさ・寸法。この値が違うものは重なっても混ぜない
            public BoundingBox Box;     // 重ねる前の場所と大きさ

            // 重ねる前の場所での形。
            Point3d[] samples;          // これを運んで比べる
            GeometryBase target;        // それが乗るべきもの

            /// <summary>
            /// Returns null for instance references, lights, geometry without a valid box and any
            /// type the switch does not list, so such objects are never grouped.
            /// </summary>
            public static Shape Of(RhinoObject o, double near)
            {
                var g = o.Geometry;
                if (g == null || g is InstanceReferenceGeometry || o is LightObject) return null;   // 別のブロック・灯り

                // The box is world-aligned, so sorting the X and Y sides makes a copy turned 90°
                // about Z give the same pair; other angles change them.
                var box = g.GetBoundingBox(false);
                if (!box.IsValid) return null;

                // 向きによらない寸法は 2 つ。
                var d = new[] { box.Max.X - box.Min.X, box.Max.Y - box.Min.Y }.OrderBy(v => v).ToArray();

                Point3d[] pts;
                switch (g)
                {
                    case Curve c:
                        var len = c.GetLength();
                        // Curves are sampled at 24 divisions; if division fails only the two end
                        // points are used. Length is the measure.
                        var divs = c.DivideByCount(24, true);
                        pts = divs != null ? divs.Select(c.PointAt).ToArray()
                                           : new[] { c.PointAtStart, c.PointAtEnd };
                        return Make(o, box, d, len, pts, near, c);

                    case Extrusion x:
                        // Extrusions are sampled and matched as Breps, but the key still uses the
                        // object's own type, so they never mix with real Breps.
                        return OfBrep(o, x.ToBrep(), box, d, near);

                    case Brep b2:
                        return OfBrep(o, b2, box, d, near);

                    case Mesh m:
                        // Area falls back to 0 when it cannot be computed, and vertices are
                        // thinned to 200.
                        var av = AreaMassProperties.Compute(m)?.Area ?? 0;
                        pts = Spread(m.Vertices.ToPoint3dArray(), 200);
                        return Make(o, box, d, av, pts, near, m);

                    case SubD s:
                        // Same as extrusions: matched as a Brep, keyed as SubD.
                        var sb = s.ToBrep(SubDToBrepOptions.Default);
                        if (sb == null) return null;
                        return OfBrep(o, sb, box, d, near);

                    case Point pt:
                        // A point has no measure and one sample, so points match only when they
                        // coincide after the move.
                        return Make(o, box, d, 0, new[] { pt.Location }, near, pt);

                    default: return null;
                }
            }

            static Shape OfBrep(RhinoObject o, Brep b, BoundingBox bb, double[] d, double near)
            {
                if (b == null) return null;
                var pts = new System.Collections.Generic.List<Point3d>();
                // Samples are vertices plus the mid-parameter point of each edge and face, thinned
                // to 300.
                foreach (var v in b.Vertices) pts.Add(v.Location);
                foreach (var e in b.Edges)    pts.Add(e.PointAt(e.Domain.Mid));
                foreach (var f in b.Faces)    pts.Add(f.PointAt(f.Domain(0).Mid, f.Domain(1).Mid));
                var area = AreaMassProperties.Compute(b)?.Area ?? 0;
                return Make(o, bb, d, area, Spread(pts.ToArray(), 300), near, b);
            }

            static Shape Make(RhinoObject o, BoundingBox bb, double[] d, double measure,
                              Point3d[] pts, double near, GeometryBase target)
            {
                // 数字は丸めて見分けるので、境に並ぶ形は同じでも違うものになることがある。
                var step = near * 4;
                // With tolerance 0.01, near is 0.1 and step 0.4; a 4 by 10 footprint of height 2
                // and area 123.456 gives footprint 10 and 25, height 5, measure "123.5".
                var key = string.Format("{0}|{1:F0}|{2:F0}|{3:F0}|{4}", o.Geometry.ObjectType, d[0] / step, d[1] / step, (bb.Max.Z - bb.Min.Z) / step, measure.ToString("G4"));

                return new Shape
                {
                    Obj = o,
                    Key = key,
                    Box = bb,
                    samples = pts,
                    target   = target,
                };
            }

            /// <summary>形を崩さないよう、一部を間引いて上限に収める。</summary>
            static Point3d[] Spread(Point3d[] pts, int max)
            {
                // Picks evenly spaced indices; 450 points to 300 takes 0, 1, 3, 4, 6 and so on.
                // The long keeps i × length from overflowing.
                if (pts.Length <= max) return pts;
                var r = new Point3d[max];
                for (var i = 0; i < max; i++) r[i] = pts[(int)((long)i * pts.Length / max)];
                return r;
            }

            /// <summary>
            /// この形を other に重ねられるか。
            /// 真ん中どうしを合わせ、向きは z 周りの 90° 回転だけを試す。
            /// </summary>
            public Transform? Match(Shape other, bool turn, double near)
            {
                // The rotation below is about other's centre and applied after this move, so
                // centres stay together.
                var move = Transform.Translation(other.Box.Center - this.Box.Center);

                var steps = turn ? 4 : 1;                    // 90° 回転だけで合わせる
                for (var i = 0; i < steps; i++)
                {
                    // Tries 0°, 90°, 180°, 270° in order and returns the first that fits; with
                    // turn off only 0° is tried.
                    var x = Transform.Rotation(i * Math.PI / 2, Vector3d.ZAxis, other.Box.Center) * move;

                    if (!Fits(other, x, near)) continue;

                    return x;
                }
                return null;
            }

            bool Fits(Shape other, Transform x, double near)
            {
                // Stops at the first sample farther than near from other's geometry; only this
                // shape's samples are tested.
                foreach (var p0 in samples)
                {
                    var p = p0;
                    p.Transform(x);

                    if (!other.Near(p, near)) return false;
                }
                return true;
            }

            bool Near(Point3d p, double near)
            {
                switch (target)
                {
                    case Curve c:
                        // With a maximum distance, ClosestPoint returns false when nothing lies
                        // within near.
                        return c.ClosestPoint(p, out var _, near);
                    case Brep b:
                        return b.ClosestPoint(p).DistanceTo(p) <= near;
                    case Mesh m:
                        return m.ClosestPoint(p).DistanceTo(p) <= near;
                    case Point pt:
                        return pt.Location.DistanceTo(p) <= near;
                    default:
                        return false;
                }
            }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Stops with Cancel when Trial.Allow refuses.
            if (!Trial.Allow(doc)) return Result.Cancel;
            var s = TwinSettings.Current;

            // 対象のえらび方
            var go = new GetObject();
            go.SetCommandPrompt(Lang.T("ブロック化するオブジェクトを選択 (Enter = 表示中すべて)", "Objects to twin (Enter = all visible)"));
            go.GroupSelect = true;
            go.SubObjectSelect = false;
            go.AcceptNothing(true);
            go.EnablePreSelect(true, true);
            Picks.Keep(go);
            GetResult res;
            // Each option pick rebuilds the toggle from the saved setting and prompts again; Turn
            // is saved after every prompt, whatever the result.
            while (true)
            {
                go.ClearCommandOptions();
                var turn = new OptionToggle(s.Turn, "No", "Yes");
                go.AddOptionToggle("Turn", ref turn);
                SettingsOption.Add(go);

                // With AcceptNothing on, Enter returns Nothing, which selects every visible object
                // below.
                res = go.GetMultiple(1, 0);
                s.Turn = turn.CurrentValue;
                s.Save();

                if (res == GetResult.Option)
                {
                    SettingsOption.Picked(go, EnglishName, mode);
                    Picks.Option(go);
                    continue;
                }
                break;
            }

            RhinoObject[] objs;
            if (res == GetResult.Nothing)
            {
                var enumSettings = new ObjectEnumeratorSettings
                {
                    NormalObjects = true,
                    LockedObjects = false,
                    HiddenObjects = false,
                    VisibleFilter = true,
                    IncludeLights = false,
                    IncludeGrips  = false,
                    ReferenceObjects = false,
                };
                objs = doc.Objects.GetObjectList(enumSettings).ToArray();
            }
            else if (res == GetResult.Object)
            {
                // Distinct drops an object picked more than once, so it is not replaced twice.
                objs = go.Objects().Select(o => o.Object()).Where(o => o != null).Distinct().ToArray();
            }
            else
            {
                Picks.Release(go);
                return Result.Cancel;
            }
            Picks.Release(go);

            var tol   = doc.ModelAbsoluteTolerance;
            // Shapes count as touching within ten times the model tolerance, e.g. 0.1 for 0.01.
            var near  = 10 * tol;
            var shapes = new List<Shape>();

            var progress = Progress.Start("Twin", objs.Length, true);
            try
            {
            // いつも同じに分けるため、シリアル順に並べる
            foreach (var o in objs.OrderBy(o => o.RuntimeSerialNumber))
            {
                progress.Step();
                if (progress.Cancelled) { progress.Dispose(); return Progress.CancelResult("Twin"); }

                var sh = Shape.Of(o, near);
                if (sh != null) shapes.Add(sh);
            }

            // 同じ形のものどうしで組を作る
            var sets = new List<List<(Shape shape, Transform xf)>>();
            // Only shapes with equal keys are compared. The first in each round is the prototype;
            // matches join its set and the rest are retried, so keys A, A, A where only the third
            // fits the first give one set of two.
            foreach (var g in shapes.GroupBy(s => s.Key))
            {
                if (progress.Cancelled) break;
                var list = g.ToList();
                while (list.Count > 1 && !progress.Cancelled)
                {
                    var first = list[0];
                    var set = new List<(Shape, Transform)> { (first, Transform.Identity) };
                    var rest = new List<Shape>();

                    for (var i = 1; i < list.Count; i++)
                    {
                        progress.Step(0);
                        if (progress.Cancelled) break;

                        var xform = first.Match(list[i], s.Turn, near);
                        if (xform != null)
                            set.Add((list[i], xform.Value));
                        else
                            rest.Add(list[i]);
                    }

                    // A prototype that matched nothing is dropped and makes no block.
                    if (set.Count > 1) sets.Add(set);
                    list = rest;
                }
            }
            var canceled = progress.Cancelled;
            progress.Dispose();
            if (canceled) return Progress.CancelResult("Twin");

            if (sets.Count == 0)
            {
                RhinoApp.WriteLine(Lang.T("Twin: 同じ形のオブジェクトがない", "Twin: no two objects share a shape"));
                return Result.Nothing;
            }

            doc.Objects.UnselectAll();

            var made = 0;
            var swapped = 0;
            using (var bar = Progress.Start("Twin", sets.Count, false))
            {
            foreach (var set in sets)
            {
                bar.Step();
                var proto = set[0].shape;
                var bb = proto.Box;

                // 基点はオブジェクトの真ん中の下
                var origin = new Point3d(bb.Center.X, bb.Center.Y, bb.Min.Z);
                // The copy is moved so the prototype's bottom centre sits at the origin, the
                // block's base point.
                var g = proto.Obj.Geometry.Duplicate();
                g.Transform(Transform.Translation(Point3d.Origin - origin));

                var attr = proto.Obj.Attributes.Duplicate();
                // Cleared so the definition does not reuse the source object's id.
                attr.ObjectId = Guid.Empty;

                var name = NextName(doc);
                var idx = doc.InstanceDefinitions.Add(
                    name,
                    "Twin: " + set.Count + " of the same shape",
                    Point3d.Origin,
                    new GeometryBase[] { g },
                    new[] { attr });
                // If the definition cannot be added, the whole set is left unchanged.
                if (idx < 0) continue;
                made++;

                // 元のオブジェクトをインスタンスに置き換える
                var move = Transform.Translation(origin - Point3d.Origin);
                foreach (var pair in set)
                {
                    var orig = pair.shape.Obj;
                    // move puts the block back at the prototype's place, then xf carries it onto
                    // this member; for the prototype xf is Identity.
                    var x = pair.xf * move;

                    var id = doc.Objects.AddInstanceObject(idx, x, orig.Attributes.Duplicate());
                    // If the instance fails, the original object is kept.
                    if (id == Guid.Empty) continue;

                    doc.Objects.Delete(orig, true);
                    doc.Objects.Select(id);
                    swapped++;
                }
            }
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine(Lang.T("Twin: ブロック {0} 個を作成、{1} 個をインスタンスに置換", "Twin: {0} block(s) made, {1} objects replaced by instances"), made, swapped);
            // Success only when at least one block was made.
            return made > 0 ? Result.Success : Result.Nothing;
            } finally { progress?.Dispose(); }
        }

        static string NextName(RhinoDoc doc)
        {
            var i = 1;
            while (true)
            {
                // Lowest free number, two digits padded: "Twin 01", "Twin 02"; after 99 it becomes
                // "Twin 100".
                var n = "Twin " + i.ToString("00");
                if (doc.InstanceDefinitions.Find(n) == null) return n;
                i++;
            }
        }
    }

    public sealed class TwinPage : SettingsPage
    {
        CheckBox turn;

        public override string Title { get { return T("Twin 設定", "Twin Settings"); } }

        protected override Control Create()
        {
            turn = new CheckBox();
            turn.CheckedChanged += (s, e) => Edited();

            var t = Body();
            t.Rows.Add(new TableRow(null, Check(turn, T("90° 回転したものも同じ形とみなす", "Turned 90 / 180 / 270 degrees counts as the same shape"))));
            t.Rows.Add(new TableRow(null, Note(T("同じ形の 2 つ以上を 1 つのブロックに", "Two or more of the same shape become one block"))));
            return t;
        }

        protected override void Fill()
        {
            turn.Checked = TwinSettings.Current.Turn;
        }

        protected override void Changed()
        {
            var s = TwinSettings.Current;
            // Checked is nullable; a null state counts as off.
            s.Turn = turn.Checked == true;
            s.Save();
        }

        protected override void Reset()
        {
            TwinSettings.Current.Reset();
        }
    }
}
