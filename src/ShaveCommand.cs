/*
 * Removes the part of each selected surface, polysurface, extrusion or mesh that lies above or
 * below a cut, given as a horizontal level (a clicked point's Z or a typed number) or as a picked
 * cutting surface or mesh. RunCommand gathers the objects, the side and the cut, builds one Cut,
 * then runs TryShave on a copy of every object under a cancellable progress. Breps are classified
 * by bounding box, trimmed and rejoined, and solids are closed again. Meshes are split, and pieces
 * whose sample point is on the deleted side are dropped. The collected parts are then applied to
 * the document in one batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// その面を基準に、上または下を削る。
    /// 平面でも板でも、平らでない面でもそのまま使える: Surface をカッターに取る。
    /// 点や数値で高さを直接与えもする。
    /// </summary>
    [System.Runtime.InteropServices.Guid("c75e2f91-3b04-4d6a-a8e7-1f9b2c4d6e05")]
    public sealed class ShaveCommand : Command
    {
        public override string EnglishName { get { return "Shave"; } }

        /// <summary>
        /// Holds one cut: either a horizontal Plane or an oriented cutter Brep with its mesh, plus
        /// sgn, which is shared by every side test.
        /// </summary>
        sealed class Cut
        {
            // 水平な切断面 (点や数値で高さを与えたとき)
            public readonly Plane? Plane;
            // カッター (Surface / Brep / Mesh) から取った、向きをそろえた Brep
            public readonly Brep Oriented;
            public readonly Mesh CutterMesh;
            /// <summary>
            /// +1 when the upper side is deleted, -1 when the lower side is; each side test
            /// multiplies a Z difference by it.
            /// </summary>
            readonly double sgn;

            /// <summary>
            /// Brep.Trim discards what lies on the side the plane normal points to, so a normal of
            /// (0,0,sgn) with sgn=+1 drops everything above Z=z, and with sgn=-1 drops everything
            /// below.
            /// </summary>
            public Cut(double z, double sgn)
            {
                this.sgn = sgn;
                // 残す側が要なので向きはこちらで決める
                Plane = new Plane(new Point3d(0, 0, z), new Vector3d(0, 0, sgn));
            }

            /// <summary>
            /// The cutter is duplicated so that flipping never alters the picked object. Its
            /// orientation is read only from the first face's normal at the middle of its domain.
            /// If that normal's Z disagrees with sgn, the whole Brep is flipped so that Trim drops
            /// the deleted side; e.g. sgn=-1 with a normal Z of 0.8 gives -0.8&lt;0, so it is
            /// flipped.
            /// </summary>
            public Cut(Brep cutter, double sgn, double tol)
            {
                this.sgn = sgn;
                Oriented = cutter.DuplicateBrep();
                Surface f = Oriented.Faces[0];
                var u = f.Domain(0).Mid;
                var v = f.Domain(1).Mid;
                var n = f.NormalAt(u, v);
                if (n.Z * sgn < 0) Oriented.Flip();
                // CutterMesh serves LevelAt and mesh splitting; if meshing returns null it stays
                // an empty mesh.
                var ms = Mesh.CreateFromBrep(Oriented, MeshingParameters.QualityRenderMesh);
                CutterMesh = new Mesh();
                if (ms != null)
                    foreach (var m in ms) CutterMesh.Append(m);
            }

            // 点のところの切断レベル
            double LevelAt(Point3d p)
            {
                // A horizontal cut has the same level everywhere, whatever the XY position.
                if (Plane != null) return Plane.Value.OriginZ;

                // 面が表す「高さ」はその Z。点と同じXYの位置で、
                // カッターがある高さから落として拾う。
                var b = CutterMesh.GetBoundingBox(true);
                // The vertical line spans the cutter's whole Z range plus one unit each way, so
                // every crossing at this XY is found.
                var line = new Line(new Point3d(p.X, p.Y, b.Min.Z - 1),
                                    new Point3d(p.X, p.Y, b.Max.Z + 1));
                var xs = Intersection.MeshLine(CutterMesh, line);
                // A miss means the point is outside the cutter's footprint, so NaN is returned.
                // When the cutter crosses the vertical several times, the hit nearest p.Z wins;
                // e.g. hits at Z 2 and 10 with p.Z 8 give a level of 10.
                if (xs == null || xs.Length == 0) return double.NaN;
                // 点の近くで交わるところ
                return xs.Select(h => h.Z).OrderBy(z => Math.Abs(z - p.Z)).First();
            }

            // ある点が削る側にあるか
            public bool Deleted(Point3d p, double tol)
            {
                var lvl = LevelAt(p);
                if (double.IsNaN(lvl)) return false;       // 上でも下でもないので、そのまま

                // Example: with sgn=+1 and level 5, a point at Z 7 gives d=2 and 2*1>0, so it is
                // deleted; with sgn=-1 the same point is kept. A point exactly at the level (d=0)
                // is kept either way.
                var d = p.Z - lvl;
                return d * sgn > 0;
            }

            // バウンディングが全部どちらか一方にあるか
            public int Classify(BoundingBox bb, double tol)
            {
                // Returns 1 when the whole box is on the deleted side, -1 when it is wholly kept,
                // and 0 when it must be trimmed. With level 5, tol 0.01 and sgn=+1, a box from Z 6
                // to 8 gives 1, and one from Z 3 to 5.005 gives -1.
                if (Plane != null)
                {
                    var lvl = Plane.Value.OriginZ;
                    // This test comes first because a flat object within tol of the level would
                    // pass both one-sided tests below; such an object is kept whichever side is
                    // chosen.
                    if (bb.Min.Z >= lvl - tol && bb.Max.Z <= lvl + tol) return -1;   // 平面の上にある
                    if (bb.Min.Z >= lvl - tol) return sgn > 0 ? 1 : -1;   // 全部が平面の上
                    if (bb.Max.Z <= lvl + tol) return sgn > 0 ? -1 : 1;   // 全部が平面の下
                    return 0;
                }
                // For a cutter only its Z extent is compared, which is a coarse test: anything
                // overlapping that extent, or lying wholly on the deleted side, is sent on to the
                // real trim.
                var cb = CutterMesh.GetBoundingBox(true);
                if (bb.Min.Z > cb.Max.Z + tol) return sgn > 0 ? 0 : -1;  // 全部がカッターの上
                if (bb.Max.Z < cb.Min.Z - tol) return sgn > 0 ? -1 : 0;  // 全部がカッターの下
                return 0;
            }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            var st = ShaveSettings.Current;
            // The document's absolute tolerance is used for classification, trimming, joining and
            // capping alike.
            var tol = doc.ModelAbsoluteTolerance;

            // 1) 削るオブジェクト
            RhinoObject[] objs;
            var go = new GetObject();
            go.SetCommandPrompt(Lang.T("削るオブジェクトを選択", "Objects to shave"));
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.Extrusion;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            Picks.Keep(go);

            GetResult got;
            // The prompt is rebuilt after every option click so the Side list shows the new value;
            // only a pick or a cancel leaves the loop.
            while (true)
            {
                go.ClearCommandOptions();
                int iSide = go.AddOptionList("Side", ShaveSettings.Sides, st.Side);
                SettingsOption.Add(go);
                // The arguments require at least one object and set no upper limit.
                got = go.GetMultiple(1, 0);
                if (got == GetResult.Option)
                {
                    // The side is saved at once, so it persists even if the command is cancelled
                    // later.
                    if (go.OptionIndex() == iSide) st.Side = go.Option().CurrentListOptionIndex;
                    st.Clean();
                    st.Save();
                    SettingsOption.Picked(go, EnglishName, mode);
                    Picks.Option(go);
                    continue;
                }
                break;
            }

            if (got != GetResult.Object) { Picks.Release(go); return Result.Cancel; }

            objs = go.Objects().Select(o => o.Object())
                .Where(o => o != null)
                .Distinct()   // 同じ選択の重複を避ける
                .ToArray();
            Picks.Release(go);
            if (objs.Length == 0) return Result.Nothing;

            // 2) 切断高さ または カッターサーフェス
            double? level = null;
            Brep   cutter = null;
            Guid   cutterId = Guid.Empty;

            // Clicking the Surface option leaves this loop with level still null, which selects
            // the cutter branch below. Settings and Side options rebuild the prompt so its text
            // names the new side.
            while (true)
            {
                var gp = new GetPoint();
                gp.SetCommandPrompt(string.Format(
                    Lang.T("切断レベル: 点をクリックか Z を入力 ({0}を削除)", "Cut level: click a point or type a Z (deletes {0})"),
                    st.Side == 0 ? Lang.T("上", "above") : Lang.T("下", "below")));
                gp.AcceptNumber(true, false);
                int iS = gp.AddOptionList("Side", ShaveSettings.Sides, st.Side);
                int iC = gp.AddOption("Surface");
                SettingsOption.Add(gp);

                var r = gp.Get();
                if (r == GetResult.Number) { level = gp.Number(); break; }
                if (r == GetResult.Point)  { level = gp.Point().Z; break; }
                // Escape or any other result ends the command with nothing changed.
                if (r != GetResult.Option) return Result.Cancel;
                if (SettingsOption.Picked(gp, EnglishName, mode)) continue;
                if (gp.OptionIndex() == iS) { st.Side = gp.Option().CurrentListOptionIndex; st.Clean(); st.Save(); continue; }
                if (gp.OptionIndex() == iC) break;
            }

            if (level == null)
            {
                var go2 = new GetObject();
                go2.SetCommandPrompt(Lang.T("切断サーフェス", "Cutting surface"));
                go2.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter
                    | ObjectType.Mesh | ObjectType.Brep;
                go2.SubObjectSelect = false;
                // Pre-selection is off, so objects still selected from step 1 are not taken as the
                // cutter; not deselecting leaves them highlighted while picking.
                go2.EnablePreSelect(false, true);
                go2.DeselectAllBeforePostSelect = false;
                if (go2.Get() != GetResult.Object) return Result.Cancel;

                var g = go2.Object(0).Geometry();
                var m = g as Mesh;
                // Meshes become Breps with trimmed triangles; other geometry goes through
                // SolidKit.Of first, and a bare Surface through ToBrep.
                cutter = m != null ? Brep.CreateFromMesh(m, true)
                         : (SolidKit.Of(g) ?? (g as Surface)?.ToBrep());
                // The id is kept so that the cutter is skipped if it was also among the objects to
                // shave.
                cutterId = go2.Object(0).ObjectId;
                if (cutter == null)
                {
                    RhinoApp.WriteLine(Lang.T("Shave: そのカッターは使えない", "Shave: that cutter cannot be used"));
                    return Result.Failure;
                }
            }

            // 設定を保存
            st.Save();

            // Side index 0 deletes above (+1); any other index deletes below (-1).
            var sgn = st.Side == 0 ? 1.0 : -1.0;
            var cutObj = level != null
                ? new Cut(level.Value, sgn)
                : new Cut(cutter, sgn, tol);

            int done = 0, removed = 0, whole = 0, failed = 0;
            // 削る。元が残る側では差し替え、削るだけのときは消す。
            var plans = new List<(RhinoObject obj, List<GeometryBase> parts)>();
            var cancelled = false;
            using (var progress = Progress.Start("Shave", objs.Length, true))
            foreach (var obj in objs)
            {
                progress.Step();
                if (progress.Cancelled) { cancelled = true; break; }
                if (obj.Id == cutterId) continue;
                // A duplicate is shaved, so a failed or cancelled run never alters the document's
                // geometry.
                var src = obj.Geometry.Duplicate();
                // 重くなりうるので、進捗が止まったように見えないよう
                // 並行して回し、取消す前に抜ける。
                if (!progress.Await(ct => TryShave(src, cutObj, tol),
                    out var r)) { cancelled = true; break; }

                // ok false means TryShave caught an exception; handled means the object is wholly
                // kept. A null parts list otherwise means the geometry gave no Brep, and an empty
                // list means delete.
                if (!r.ok)           { failed++; continue; }
                if (r.handled)       { whole++; continue; }
                if (r.parts == null) { failed++; continue; }
                plans.Add((obj, r.parts));
            }
            if (cancelled) return Progress.CancelResult("Shave");

            doc.Objects.UnselectAll();
            // その場で置き換えるので、居た場所・レイヤーはそのまま。
            doc.Views.RedrawEnabled = false;
            // Redraw is suspended for the batch and re-enabled in finally even if a replace or add
            // throws, followed by a single redraw.
            try
            {
                foreach (var plan in plans)
                {
                    var obj = plan.obj;
                    var parts = plan.parts;
                    if (parts.Count == 0)
                    {
                        doc.Objects.Delete(obj, true);
                        removed++;
                        continue;
                    }
                    // Replace keeps the object's id. If the first part is neither a Brep nor a
                    // Mesh, or Replace fails, the object counts as failed and its other parts are
                    // not added.
                    if (!Replace(doc, obj.Id, parts[0])) { failed++; continue; }

                    // Further pieces, such as a solid cut into separate lumps, get a copy of the
                    // original attributes, so they share its layer and properties.
                    var attrs = obj.Attributes.Duplicate();
                    for (int i = 1; i < parts.Count; i++) Add(doc, parts[i], attrs);
                    done++;
                }
            }
            finally { doc.Views.RedrawEnabled = true; }
            doc.Views.Redraw();

            RhinoApp.WriteLine(string.Format(
                Lang.T("Shave: {0} 個を切断、{1} 個を削除 (全体が{2})、{3} 個はそのまま{4}", "Shave: {0} cut, {1} deleted (wholly {2}), {3} untouched{4}"),
                done, removed,
                st.Side == 0 ? Lang.T("上", "above") : Lang.T("下", "below"), whole,
                failed > 0 ? string.Format(Lang.T("、{0} 個失敗", ", {0} failed"), failed) : ""));
            // Returns Success only if something was cut or deleted; a run where every object
            // stayed whole or failed returns Nothing.
            return (done + removed) > 0 ? Result.Success : Result.Nothing;
        }

        // 同じ種類で入れ替える。Brep と Mesh 以外には触れない。
        static bool Replace(RhinoDoc doc, Guid id, GeometryBase g)
        {
            if (g is Brep b) return doc.Objects.Replace(id, b);
            if (g is Mesh m) return doc.Objects.Replace(id, m);
            return false;
        }

        static void Add(RhinoDoc doc, GeometryBase g, ObjectAttributes attr)
        {
            if (g is Brep b)      doc.Objects.AddBrep(b, attr);
            else if (g is Mesh m) doc.Objects.AddMesh(m, attr);
        }

        // 一部の形で出る例外で RunCommand 全体を止めないよう、
        // ここで包んで失敗にしておく。
        static (List<GeometryBase> parts, bool handled, bool ok) TryShave(
            GeometryBase g, Cut cut, double tol)
        {
            // An exception from any geometry call becomes (null, false, false), which RunCommand
            // counts as failed before moving on.
            try
            {
                bool wholly;
                var parts = Shave(g, cut, tol, out wholly);
                return (parts, wholly, true);
            }
            catch (Exception)
            {
                return (null, false, false);
            }
        }

        // 削る。閉立体は切り、ほかは落ちるところを取り除いて残す。
        static List<GeometryBase> Shave(GeometryBase g, Cut cut, double tol, out bool whole)
        {
            whole = false;
            var m = g as Mesh;
            if (m != null) return ShaveMesh(m, cut, tol, out whole);

            // Input that yields no Brep returns null with whole false, which RunCommand counts as
            // failed.
            var b = SolidKit.Of(g) ?? (g as Surface)?.ToBrep();
            if (b == null) return null;

            var bb = b.GetBoundingBox(true);
            var cls = cut.Classify(bb, tol);
            if (cls == 1)  return new List<GeometryBase>();   // 全部削る
            if (cls == -1) { whole = true; return null; }     // 全部残る

            // Solidity is read before trimming, because the trimmed pieces are open and the
            // branches below need to know whether to close them.
            bool isSolid = b.IsSolid;
            var pieces = cut.Plane != null
                ? b.Trim(cut.Plane.Value, tol)
                : b.Trim(cut.Oriented, tol);
            // With no pieces the cut missed the Brep, so a point on its largest face decides
            // whether it is deleted entirely or kept entirely.
            if (pieces == null || pieces.Length == 0)
            {
                if (cut.Deleted(PointOn(b), tol)) return new List<GeometryBase>();
                whole = true;
                return null;
            }

            var outs = new List<GeometryBase>();
            if (!isSolid) {
                // 平坦なので、中身を詰める必要はない
                outs.AddRange(Brep.JoinBreps(pieces, tol) ?? pieces);
                return outs;
            }

            var all = new List<Brep>(pieces);
            if (cut.Plane != null)
            {
                // 水平な切断面は向きが1通りなので、残る側とは食い違う切片は出ない。
                // 合流させて、新しく露出した切口も閉じておく。
                foreach (var s in Brep.JoinBreps(all, tol) ?? all.ToArray())
                {
                    // The open cut is capped with planar faces; if capping fails, the piece is
                    // returned open. Inward-facing solids are flipped so their normals point out.
                    var solid = s.IsSolid ? s : (s.CapPlanarHoles(tol) ?? s);
                    if (solid.IsSolid && solid.SolidOrientation == BrepSolidOrientation.Inward)
                        solid.Flip();
                    outs.Add(solid);
                }
                return outs;
            }
            // 他の立体カッターは、本体の内側に入るカッターの切片を足して合流させる。
            foreach (var s in cut.Oriented.Split(b, tol) ?? new Brep[0])
            {
                var on = PointOn(s);
                if (b.IsPointInside(on, tol, false)) all.Add(s);
            }
            foreach (var s in Brep.JoinBreps(all, tol) ?? all.ToArray())
            {
                if (s.IsSolid && s.SolidOrientation == BrepSolidOrientation.Inward)
                    s.Flip();
                outs.Add(s);
            }
            return outs;
        }

        static List<GeometryBase> ShaveMesh(Mesh m, Cut cut, double tol, out bool whole)
        {
            whole = false;
            var bb = m.GetBoundingBox(true);
            // Meshes use the same bounding-box classification as Breps.
            var cls = cut.Classify(bb, tol);
            if (cls == 1)  return new List<GeometryBase>();
            if (cls == -1) { whole = true; return null; }

            // 切り離し、削る側にある切片を落とす。
            var pieces = cut.Plane != null
                ? m.Split(cut.Plane.Value)
                : m.Split(cut.CutterMesh);
            // With no pieces the mesh lies wholly on one side, so its first vertex decides; a mesh
            // without vertices uses its box centre.
            if (pieces == null || pieces.Length == 0)
            {
                var p = m.Vertices.Count > 0 ? (Point3d)m.Vertices[0]
                                             : m.GetBoundingBox(true).Center;
                if (cut.Deleted(p, tol)) return new List<GeometryBase>();
                whole = true;
                return null;
            }

            var kept = new Mesh();
            foreach (var piece in pieces)
            {
                // A box centre can lie off a curved piece, so it is pulled to the nearest point on
                // the piece (0 sets no distance limit), falling back to the centre.
                var c = piece.GetBoundingBox(true).Center;
                var cp = piece.ClosestMeshPoint(c, 0);
                var p2 = cp != null ? cp.Point : c;
                if (!cut.Deleted(p2, tol)) kept.Append(piece);
            }
            // If every piece lies on the deleted side, the whole mesh is deleted.
            if (kept.Faces.Count == 0) return new List<GeometryBase>();

            // 元のが閉じていたら、切った口をふさいで立体として残す
            if (m.IsClosed)
            {
                var edges = kept.GetNakedEdges();
                if (edges != null)
                    foreach (var loop in edges)
                    {
                        // The naked-edge loops are the holes left by the cut. A closed polyline
                        // repeats its first point, so fewer than 4 points cannot enclose even a
                        // triangle.
                        if (!loop.IsClosed || loop.Count < 4) continue;
                        var cap = Mesh.CreateFromClosedPolyline(loop);
                        if (cap != null) kept.Append(cap);
                    }
                // Welding joins the caps to the kept faces so the mesh can close. Unifying makes
                // face orientation consistent, and a negative volume then means the faces point
                // inward.
                kept.Vertices.CombineIdentical(true, true);
                kept.UnifyNormals();
                // 裏返っていれば戻す。
                if (kept.IsClosed && kept.Volume() < 0) kept.Flip(true, true, true);
            }
            // Normals are recomputed after appending and flipping, and Compact drops unused
            // vertices.
            kept.Normals.ComputeNormals();
            kept.Compact();
            return new List<GeometryBase>() { kept };
        }

        // Brep の上にある代表点
        static Point3d PointOn(Brep b)
        {
            // 最大の面の真ん中にある点
            BrepFace big = null;
            // Starting at -1 lets the first face win even if its area is 0 or cannot be computed;
            // with no faces, the box centre is used.
            double area = -1;
            foreach (var f in b.Faces)
            {
                var a = AreaMassProperties.Compute(f.DuplicateFace(false), true, false, false, false)?.Area ?? 0;
                if (a > area) { area = a; big = f; }
            }
            if (big == null) return b.GetBoundingBox(true).Center;
            var tmp = big.DuplicateFace(false);
            // The centroid of a curved face can lie off the face, so it is projected back onto it;
            // if area properties fail, the box centre is used.
            var center = AreaMassProperties.Compute(tmp)?.Centroid
                         ?? tmp.GetBoundingBox(true).Center;
            return tmp.ClosestPoint(center);
        }
    }
}
