/*
 * Raises selected surfaces, polysurfaces, extrusions, SubDs and meshes into new relief meshes.
 * Each source is meshed, and each vertex gets a weight from either noise or its distance to picked
 * attractors. The vertex is then pushed along its normal or world Z by Height times that weight.
 * RunCommand collects objects and options, checks the expected vertex count and meshes in the
 * background. It then samples weights in blocks of 1024 vertices, shows a live preview with Height
 * and Direction controls, and adds the displaced meshes with their sources' attributes. ReliefPage
 * edits the same ReliefSettings.Current that the command reads and saves it after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Eto.Drawing;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    [System.Runtime.InteropServices.Guid("0542e187-c8bd-481d-9516-9e4e05867f80")]
    public sealed class ReliefCommand : Command
    {
        /// <summary>
        /// Ceiling on the estimated vertex count when Cell is set. The estimate is area divided by
        /// Cell squared, so an area of 4,000,000 square units with Cell 1 gives 4,000,000 and is
        /// refused.
        /// </summary>
        const long MaxVertices = 3000000;

        public override string EnglishName { get{ return "Relief"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;
            ReliefSettings set = ReliefSettings.Current;
            GetObject gs = new GetObject();
            gs.SetCommandPrompt(Lang.T("レリーフにするサーフェス・ポリサーフェス・メッシュを選択", "Surfaces, polysurfaces or meshes to relief"));
            gs.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Mesh | ObjectType.SubD | ObjectType.Extrusion;
            gs.SubObjectSelect = false;
            gs.EnablePreSelect(true, true);
            Picks.Keep(gs);
            SettingsOption.Add(gs);
            GetResult gr;
            // GetMultiple returns Option while the user clicks options, so the loop keeps
            // prompting until objects are picked or the prompt ends. Picks is released on both
            // exits.
            while ((gr = gs.GetMultiple(1, 0)) == GetResult.Option)
            {
                SettingsOption.Picked(gs, EnglishName, mode);
                Picks.Option(gs);
            }
            if (gr != GetResult.Object) { Picks.Release(gs); return Result.Cancel; }
            Picks.Release(gs);
            RhinoObject[] objs = gs.Objects().Select(x => x.Object()).Where(o => o!=null).ToArray();

            FieldOptions fo;
            // Each pass rebuilds the prompt from the saved settings. Enter (Nothing) applies and
            // leaves the loop, an option click loops again, and anything else cancels. Settings
            // are saved on each pass before the result is checked.
            while (true)
            {
                GetOption go = new GetOption();
                go.SetCommandPrompt(Lang.T("Relief (Enter で適用)", "Relief (Enter applies)"));
                go.AcceptNothing(true);
                OptionDouble sh = new OptionDouble(set.Height, -1e12, 1e12);
                go.AddOptionDouble("Height", ref sh, "Height (0 = 1 m)");
                OptionDouble sc = new OptionDouble(set.Cell, 0, 1e12);
                go.AddOptionDouble("Cell", ref sc, Lang.T("メッシュのセル (0 = 自動)", "Mesh cell (0 = Auto)"));
                int iDir = go.AddOptionList("Direction", ReliefSettings.Directions, set.Direction);
                fo = new FieldOptions(set, false);
                fo.Add(go);
                SettingsOption.Add(go);
                GetResult r = go.Get();
                // When the settings option took the click, sh and sc are not copied back, so the
                // next pass reads the values from set again.
                if (r==GetResult.Option && SettingsOption.Picked(go, EnglishName, mode)) continue;
                set.Height = sh.CurrentValue; set.Cell = sc.CurrentValue;
                if (r==GetResult.Option && go.OptionIndex()==iDir) set.Direction = go.Option().CurrentListOptionIndex;
                fo.Handle(go, r);
                set.Clean(); set.Save();
                if (r==GetResult.Option) continue;
                if (r!=GetResult.Nothing) return Result.Cancel;
                break;
            }
            List<GeometryBase> att = null;
            // The Attractor source needs geometry picked now; a null from the picker ends the
            // command.
            if (set.SourceName()=="Attractor")
            {
                att = Field.PickAttractors("Relief");
                if (att==null) return Result.Cancel;
            }
            // One metre in model units. It is used when Height is 0 and bounds the preview slider
            // at plus or minus 5 m.
            double meter = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            double d = set.Height != 0 ? set.Height : meter;

            if (set.Cell > 0)
            {
                double cells = 0;
                // Meshes are skipped because they keep their own density. Breps, extrusions and
                // surfaces use their computed area. Anything else falls back to the bounding box
                // surface area 2(xy+yz+zx), so a 10 by 10 by 2 box gives 280.
                foreach (RhinoObject ro in objs) if (! (ro.Geometry is Mesh)) { BoundingBox b0 = ro.Geometry.GetBoundingBox(false); AreaMassProperties a = ro.Geometry as Brep != null ? AreaMassProperties.Compute((Brep)ro.Geometry, true, false, false, false) : ro.Geometry is Extrusion ? AreaMassProperties.Compute((Surface)ro.Geometry, true, false, false, false) : ro.Geometry is Surface ? AreaMassProperties.Compute((Surface)ro.Geometry, true, false, false, false) : null; double area = a!=null ? a.Area : 2*(b0.Diagonal.X*b0.Diagonal.Y+b0.Diagonal.Y*b0.Diagonal.Z+b0.Diagonal.Z*b0.Diagonal.X); cells += area/(set.Cell*set.Cell); }
                if (cells > MaxVertices) return Progress.TooHeavy("Relief", (long)Math.Min(cells, long.MaxValue), MaxVertices, Lang.T("Cell を大きくしてください", "Use a larger Cell."));
            }

            List<Mesh> meshes = new List<Mesh>();
            List<RhinoObject> srcObj = new List<RhinoObject>();
            Progress prog = Progress.Start("Relief", objs.Length, true);
            try
            {
            foreach (RhinoObject ro in objs)
            {
                prog.Step(1);
                if (prog.Cancelled) return Progress.CancelResult("Relief");
                // The duplicate lets the background meshing work on a copy, and cell is captured
                // in a local for the lambda.
                GeometryBase geo = ro.Geometry.Duplicate();
                double cell = set.Cell;
                Mesh m; if (!prog.Await(ct=>ToMesh(geo, cell), out m)) return Progress.CancelResult("Relief");
                // Objects that fail to mesh or give no vertices are dropped, and srcObj stays
                // index-aligned with meshes for the attributes used at the end.
                if (m==null || m.Vertices.Count==0) continue;
                meshes.Add(m);
                srcObj.Add(ro);
            }
            if (meshes.Count==0) { RhinoApp.WriteLine(Lang.T("Relief: メッシュ化できるものがない", "Relief: nothing could be meshed")); return Result.Nothing; }

            Point3d[] pts;
            NoiseSpec spec = RandomCore.Scaled(set.Noise, doc);
            NoiseKind kind = spec.Get();
            int nv = meshes.Sum(m => m.Vertices.Count);
            pts = new Point3d[nv];
            int k = 0;
            // All vertices are flattened in mesh order; the preview and final loops rely on this
            // order to find each vertex's weight in w.
            for (int i=0; i<meshes.Count; i++) foreach (Point3f p in meshes[i].Vertices) pts[k++] = new Point3d(p);

            prog.Set(0, 2*nv);
            double[] raw = new double[nv];
            // Blocks of 1024 vertices: nv = 2500 gives nb = 3, with ranges 0–1023, 1024–2047 and
            // 2048–2499.
            int nb = (nv+1023)/1024;
            // Each block gets its own duplicated attractor list, or null for noise, so no block
            // queries another block's geometry.
            List<GeometryBase>[] copies = GeoPool.Copies(nb, () => att==null ? null : att.Select(g => g.Duplicate()).ToList());
            bool ok; if (!prog.Await(ct => GeoPool.For(nb, ct, copies,
                delegate(int b, List<GeometryBase> mine)
                {
                    int e = Math.Min(nv, (b+1)*1024);
                    for (int i=b*1024; i<e; i++)
                    {
                        Point3d q = pts[i];
                        if (mine!=null)
                        {
                            Vector3d n; int at;
                            Point3d near = Field.Nearest(mine, q, out n, out at);
                            // A failed lookup stores NaN so the weighting step can give that
                            // vertex 0.
                            raw[i] = near.IsValid ? near.DistanceTo(q) : double.NaN;
                        }
                        else raw[i] = Noise.Unit(kind, Noise.Value(kind, spec.SeedBits, spec.Scale, q.X, q.Y, q.Z, 5, 0.5, 2));
                    }
                    prog.Bump(e-b*1024);
                }), out ok) || !ok) return Progress.CancelResult("Relief");
            prog.Set(nv, -1);
            double[] w;
            if (att!=null)
            {
                // Reach is computed only over valid distances, so NaN entries cannot distort it.
                double[] reach = FieldCore.Reach(raw.Where(x => !double.IsNaN(x)).ToArray(), set.Range);
                w = new double[raw.Length];
                // j advances only on non-NaN entries, which keeps reach[j] matched to raw[i] even
                // though reach is shorter than raw.
                for (int i=0, j=0; i<raw.Length; i++) w[i] = double.IsNaN(raw[i]) ? 0 : FieldCore.Shape(1-reach[j++], set.Curve);
            }
            else w = raw.Select(x => FieldCore.Shape(x, set.Curve)).ToArray();
            // Slider range around the current height, held within plus or minus 5 m.
            var hR = LiveTune.Fit(d, -meter*5, meter*5);
            // The preview works on copies with normals computed once, leaving meshes untouched for
            // the final pass.
            Mesh[] bases = meshes.Select(m => m.DuplicateMesh()).ToArray();
            foreach (Mesh m in bases) m.Normals.ComputeNormals();
            // A false return from LiveTune.Run ends the command with nothing added.
            if (!LiveTune.Run<ReliefSettings>(doc, mode, "Relief", set, kn => kn
                .Slider(Lang.T("高さ", "Height"), hR.Item1, hR.Item2, false, () => set.Height!=0 ? set.Height : meter, v => set.Height=v, x => x.ToString("0.###"))
                .Choice(Lang.T("方向", "Direction"), ReliefSettings.Directions, () => set.Direction, i => set.Direction=i),
                delegate
                {
                    // Height and direction are read once when this builder runs, not per vertex.
                    double hh = set.Height!=0 ? set.Height : meter;
                    bool up = set.Direction==1;
                    return ct =>
                    {
                        List<GeometryBase> outs = new List<GeometryBase>();
                        for (int bi=0; bi<bases.Length && !ct.IsCancellationRequested; bi++)
                        {
                            Mesh b = bases[bi];
                            Mesh m = b.DuplicateMesh();
                            // j starts at the total vertex count of earlier meshes, so it indexes
                            // w in the flattened order of pts; with counts 100 and 50, the second
                            // mesh starts at 100.
                            for (int i=0, j=bi==0?0:meshes.Take(bi).Sum(x => x.Vertices.Count); i<m.Vertices.Count; i++, j++)
                            {
                                Vector3d n = up ? Vector3d.ZAxis : new Vector3d(b.Normals[i]);
                                // A normal that cannot be unitized leaves the vertex where it was.
                                if (n.Unitize()) m.Vertices.SetVertex(i, new Point3d(b.Vertices[i]) + n*(hh*w[j]));
                            }
                            m.Normals.ComputeNormals();
                            outs.Add(m);
                        }
                        return outs;
                    };
                }, null)) return Result.Cancel;
            // The preview may have changed the settings, so they are saved and d is recomputed
            // before the real displacement.
            set.Clean(); set.Save();
            d = set.Height!=0 ? set.Height : meter;
            List<Guid> added = new List<Guid>();
            // wi runs across all meshes in the same order as w, and verts counts vertices after
            // compaction for the summary.
            int wi = 0, verts = 0;
            bool stop = false;
            doc.Views.RedrawEnabled = false;
            try
            {
            for (int mi=0; mi<meshes.Count; mi++)
            {
                Mesh m = meshes[mi];
                prog.Step(m.Vertices.Count);
                // On cancel, meshes already added in this run are deleted, so a cancelled run
                // leaves none of its output.
                if (prog.Cancelled) { stop = true; doc.Objects.Delete(added, true); added.Clear(); break; }
                bool up = set.Direction==1;
                // Normals are only needed for the Normal direction; Up uses world Z.
                if (!up) m.Normals.ComputeNormals();
                for (int i=0; i<m.Vertices.Count; i++, wi++)
                {
                    Vector3d n = up ? Vector3d.ZAxis : new Vector3d(m.Normals[i]);
                    if (!n.Unitize()) continue;
                    Point3d a = new Point3d(m.Vertices[i]) + n*(d*w[wi]);
                    m.Vertices.SetVertex(i, a);
                }
                m.Normals.ComputeNormals();
                m.Compact();
                verts += m.Vertices.Count;
                // The new mesh takes a copy of the source's attributes, and the source object
                // stays in the document.
                Guid g = doc.Objects.AddMesh(m, srcObj[mi].Attributes.Duplicate());
                if (g!=Guid.Empty) added.Add(g);
            }
            }
            finally
            {
                // This runs even if adding throws, so redraw is always re-enabled and the new
                // meshes become the selection.
                doc.Objects.UnselectAll();
                doc.Objects.Select(added);
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }
            if (stop) return Progress.CancelResult("Relief");
            RhinoApp.WriteLine(string.Format(Lang.T("Relief: メッシュ {0} 個、頂点 {1} 個を {3} 方向に最大 {2} 持ち上げ、{4}"
                    ,"Relief: {0} mesh(es), {1} vertices raised up to {2} along {3}, {4}")
                , added.Count, verts, Math.Round(d, 4), ReliefSettings.Directions[set.Direction]
                , Field.Label(set)));
            // Success only when at least one mesh was actually added.
            return added.Count>0 ? Result.Success : Result.Nothing;
            }
            finally { if (prog!=null) ((IDisposable)prog).Dispose(); }
        }

        /// <summary>
        /// Turns geometry into one mesh. Meshes are copied as they are, and extrusions and SubDs go
        /// through a Brep. Other non-Brep geometry returns null. Edge length is Cell, or a
        /// hundredth of the bounding box diagonal when Cell is 0, so a 500-unit diagonal gives
        /// edges between 4 and 5.
        /// </summary>
        static Mesh ToMesh(GeometryBase g, double cell)
        {
            if (g is Mesh) return ((Mesh)g).DuplicateMesh();
            Brep b = g as Brep;
            if (g is Extrusion) b = ((Extrusion)g).ToBrep(true);
            if (g is SubD) b = ((SubD)g).ToBrep(SubDToBrepOptions.Default);
            if (b==null) return null;
            double edge = cell>0 ? cell : b.GetBoundingBox(false).Diagonal.Length/100;
            // The negated test rejects zero, negative and NaN lengths alike.
            if (!(edge>0)) return null;
            MeshingParameters mp = new MeshingParameters
            {
                MaximumEdgeLength = edge, MinimumEdgeLength = edge*0.8,
                GridMinCount = 16, SimplePlanes = false, RefineGrid = true,
                JaggedSeams = false, GridAspectRatio = 1,
            };
            Mesh[] qs = Mesh.CreateFromBrep(b, mp);
            if (qs==null || qs.Length==0) return null;
            Mesh all = new Mesh();
            foreach (Mesh q in qs) all.Append(q);
            // Pieces from separate faces are joined by merging identical vertices; degenerate
            // faces are then culled and unused vertices removed.
            all.Vertices.CombineIdentical(true, true);
            all.Faces.CullDegenerateFaces();
            all.Compact();
            // Welding at an angle of π covers any crease, so a shared position keeps one vertex
            // and the displaced faces stay joined.
            all.Weld(Math.PI);
            return all;
        }
    }

    /// <summary>
    /// Settings panel for the values the command prompts for; each edit writes
    /// ReliefSettings.Current back and saves it.
    /// </summary>
    public sealed class ReliefPage : SettingsPage
    {
        NumberPick height, cell;
        RadioGrid direction;
        FieldRows field;

        public override void Concept(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        { Bands.ZRelief(g, r, p); }

        public override string Title { get { return T("Relief 設定", "Relief Settings"); } }

        protected override Eto.Forms.Control Create()
        {
            height = Number(new[]{0d}, new[]{"1 m"}, -1e12, 1e12, false, 70);
            cell = Number(new[]{0d}, new[]{"Auto"}, 0, 1e12, false, 70);
            // The order Normal, Up matches the command's Direction index, where 1 means world Z.
            direction = Pick(new[]{"Normal", "Up"}, new[]{T("面の法線方向に押し出す", "along the surface normal"), T("ワールド Z 方向に押し上げる", "straight up, world Z")}, 0, null);
            direction.Pictures(Thumbs.ReliefDir, 0);
            field = new FieldRows(Edited, new[]{"Noise", "Attractor"}, false);
            Eto.Forms.TableLayout panel = Body();
            panel.Rows.Add(new Eto.Forms.TableRow(Caption(T("高さ", "Height"), true), height));
            panel.Rows.Add(new Eto.Forms.TableRow(Caption(T("メッシュの目", "Cell"), true), cell));
            panel.Rows.Add(new Eto.Forms.TableRow(null, Note(T("自動 = 対角線の 1/100。メッシュはそのままの細かさ", "Auto = 1/100 of the diagonal. a mesh keeps its own density"))));
            panel.Rows.Add(new Eto.Forms.TableRow(Caption(T("方向", "Direction")), direction));
            field.AddTo(panel);
            panel.Rows.Add(new Eto.Forms.TableRow(null, Note(T("アトラクタ: 近いほど高い。元の形は残し、新しいメッシュを作る", "Attractor: higher near it. the original stays; a new mesh is made"))));
            return panel;
        }

        protected override void Fill()
        {
            ReliefSettings s = ReliefSettings.Current;
            height.Value = s.Height;
            cell.Value = s.Cell;
            direction.SelectedIndex = s.Direction;
            field.Fill(s);
        }

        protected override void Changed()
        {
            ReliefSettings s = ReliefSettings.Current;
            s.Height = height.Value;
            s.Cell = cell.Value;
            // A negative selection index is clamped to 0, which is Normal.
            s.Direction = Math.Max(0, direction.SelectedIndex);
            field.Read(s);
            s.Clean(); s.Save();
        }

        protected override void Reset() { ReliefSettings.Current.Reset(); }
    }
}
