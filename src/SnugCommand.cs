/*
 * Runs the Snug command. It lets the user pick solids, surfaces, meshes, SubDs and block
 * instances, then fits each one with its own tightest box, either adding that box to the document
 * or turning the object so the box lines up with the world axes. RunCommand first loops a prompt
 * whose options edit and save the shared SnugSettings. It then fits each object's box through
 * Progress.Await and collects the results, and only after that does it change the document on the
 * calling thread, with redraw turned off. SnugPage edits the same SnugSettings from a form.
 * SolidifySettings loads its values once, clamps them and keeps them in a static cache.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    // Snug: box each picked object in its own tightest box, or turn it so that box lines up with the world axes.
    [System.Runtime.InteropServices.Guid("38e9ffd1-4479-4149-a583-a113e3626b15")]
    public sealed class SnugCommand : Command
    {
        /// <summary>
        /// Used only when the Layer option is 1; QuickOut.LayerIndex receives this name and colour
        /// to give the layer's index.
        /// </summary>
        const string LayerName = "○Snug";
        static readonly System.Drawing.Color LayerColor = System.Drawing.Color.FromArgb(70, 150, 190);

        public override string EnglishName { get { return "Snug"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // When Trial.Allow refuses, the command cancels before any prompt appears.
            if (!Trial.Allow(doc))
                return Result.Cancel;

            SnugSettings s = SnugSettings.Current;
            // The toggles start from the saved settings and pass by ref to AddOptionToggle, which
            // updates CurrentValue on each click.
            OptionToggle dotOpt = new OptionToggle(s.Dot, "No", "Yes");
            OptionToggle alignOpt = new OptionToggle(s.Align, "No", "Yes");

            GetObject go = new GetObject();
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh
                | ObjectType.InstanceReference | ObjectType.SubD | ObjectType.Extrusion;
            // Allows preselection. Group picks take the whole group, and postselect keeps what is
            // already selected.
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.DeselectAllBeforePostSelect = false;
            Picks.Keep(go);
            GetResult res;
            for (;;)
            {
                go.SetCommandPrompt(s.Align ? Obvitix.Kit.Lang.T("最小ボックスに整列するオブジェクトを選択", "Objects to align to their tightest box")
                    : Obvitix.Kit.Lang.T("ぴったり囲むオブジェクトを選択", "Objects to box tightly"));
                go.ClearCommandOptions();
                // Set to -1 so that, when Align hides the Output and Layer lists, the clicked
                // option index can match neither of them.
                int outOpt = -1, layerOpt = -1;
                if (!s.Align)
                {
                    outOpt = go.AddOptionList("Output", SnugSettings.Outputs, s.Output);
                    go.AddOptionToggle("Dot", ref dotOpt);
                    layerOpt = go.AddOptionList("Layer", SnugSettings.Layers, s.Layer);
                }
                go.AddOptionToggle("Align", ref alignOpt);
                SettingsOption.Add(go);

                // Asks for at least one object with no upper limit. An option click loops back to
                // rebuild the prompt, and any other result leaves the loop.
                res = go.GetMultiple(1, 0);
                if (res != GetResult.Option)
                    break;
                int i = go.OptionIndex();
                if (i == outOpt)
                    s.Output = go.Option().CurrentListOptionIndex;
                else if (i == layerOpt)
                    s.Layer = go.Option().CurrentListOptionIndex;
                // Toggle values are copied back on every option click, whichever option was
                // clicked, then checked by Clean and saved, so the choice survives a later cancel.
                s.Dot = dotOpt.CurrentValue;
                s.Align = alignOpt.CurrentValue;
                s.Clean();
                s.Save();
                // When SettingsOption.Picked returns true, the toggles reload from s so the next
                // prompt shows its values.
                if (SettingsOption.Picked(go, EnglishName, mode))
                {
                    dotOpt.CurrentValue = s.Dot;
                    alignOpt.CurrentValue = s.Align;
                }
                Picks.Option(go);
            }
            // Escape, Enter with no picks and every other non-object result all cancel without
            // touching the document.
            if (res != GetResult.Object)
            {
                Picks.Release(go);
                return Result.Cancel;
            }
            Picks.Release(go);
            s.Dot = dotOpt.CurrentValue;
            s.Align = alignOpt.CurrentValue;
            s.Save();

            double tol = doc.ModelAbsoluteTolerance;

            // Picks, one object once even when a group or blocks overlap.
            List<RhinoObject> picked = new List<RhinoObject>();
            // The Id set drops a repeat. For example, an object picked both by itself and through
            // its group is boxed once.
            HashSet<System.Guid> seen = new HashSet<System.Guid>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                RhinoObject o = go.Object(i).Object();
                if (o != null && seen.Add(o.Id))
                    picked.Add(o);
            }

            int done = 0, skipped = 0, made = 0;
            // Clamps the display precision to 0..6 for the dot text; a precision of 8 gives 6 and
            // a negative one gives 0.
            int prec = System.Math.Max(0, System.Math.Min(6, doc.ModelDistanceDisplayPrecision));

            // Find each box on the worker. The documents stay on this UI thread.
            List<(RhinoObject, Plane, BoundingBox)> fits = new List<(RhinoObject, Plane, BoundingBox)>();
            using (Progress pr = Progress.Start(EnglishName, picked.Count, true))
            {
                foreach (RhinoObject o in picked)
                {
                    pr.Step(1);
                    // Cancelling here returns before any document change, so the fits found so far
                    // are discarded.
                    if (pr.Cancelled) return Progress.CancelResult(EnglishName);

                    List<GeometryBase> geoms = Parts(o);
                    // Objects with no usable geometry count as skipped, not as failures.
                    if (geoms.Count == 0)
                    {
                        skipped++;
                        continue;
                    }
                    Plane plane;
                    BoundingBox bb;
                    (Plane, BoundingBox) fit;
                    // Await returns false when cancelled. Otherwise fit holds the plane and the
                    // box measured in that plane's coordinates.
                    if (!pr.Await(ct => (MinBox.Best(geoms, tol, out BoundingBox b), b), out fit)) return Progress.CancelResult(EnglishName);
                    plane = fit.Item1;
                    bb = fit.Item2;
                    if (!bb.IsValid)
                    {
                        skipped++; // nothing of positive size
                        continue;
                    }
                    fits.Add((o, plane, bb));
                }
            }
            // Stays -1 unless boxes go onto the Snug layer; the summary names that layer only when
            // the index is 0 or more.
            int layer = -1;
            // Redraw is off while objects are added or moved, and the finally block turns it back
            // on even if an add throws.
            doc.Views.RedrawEnabled = false;
            try
            {
                if (!s.Align && s.Layer == 1)
                    layer = Obvitix.Tools.Rhino.QuickOut.LayerIndex(doc, LayerName, LayerColor);
                foreach ((RhinoObject o, Plane plane, BoundingBox bb) in fits)
                {
                    // The centre of the fitted box: the rotation's pivot and the dot's spot.
                    Point3d center = plane.PointAt(bb.Center.X, bb.Center.Y, bb.Center.Z);

                    if (s.Align)
                    {
                        Transform x = AlignXform(plane, bb, center);
                        // With deleteOriginal true the object is replaced by its turned copy;
                        // Guid.Empty means it could not be transformed, so it counts as skipped.
                        if (doc.Objects.Transform(o, x, true) != System.Guid.Empty) done++;
                        else skipped++;
                        continue;
                    }

                    ObjectAttributes attr = Obvitix.Tools.Rhino.QuickOut.Attr(doc, layer);
                    // The box is rebuilt from the fitted plane and the plane-space extents, so its
                    // corners sit in world space.
                    Box box = new Box(plane, bb);
                    Point3d[] c = box.GetCorners();
                    // An object counts as done when at least one piece was added for it. A frame
                    // adds 12 lines, yet done grows by one.
                    int madeBefore = made;
                    // When the third value from MinBox.Sides is within tolerance, the box is
                    // treated as flat and gets one closed outline in place of a box or frame.
                    if (MinBox.Sides(bb)[2] <= tol)
                    {
                        // Flat: one face, as a closed polyline.
                        if (doc.Objects.AddPolyline(FlatRect(plane, bb), attr) != System.Guid.Empty) made++;
                    }
                    else if (s.Output == 0)
                    {
                        // Output 0 is Box; any other index gives the 12-line frame.
                        Brep brep = box.ToBrep();
                        if (brep != null && doc.Objects.AddBrep(brep, attr) != System.Guid.Empty) made++;
                    }
                    else
                    {
                        foreach (Line e in Edges(c))
                            if (doc.Objects.AddLine(e, attr) != System.Guid.Empty) made++;
                    }
                    if (s.Dot)
                    {
                        double[] sides = MinBox.Sides(bb);
                        // The label lists the three values from MinBox.Sides in order. With
                        // precision 2 it reads like "12.35 x 4.00 x 0.75".
                        string label = F(sides[0], prec) + " x " + F(sides[1], prec) + " x " + F(sides[2], prec);
                        if (doc.Objects.AddTextDot(new TextDot(label, center), attr) != System.Guid.Empty) made++;
                    }
                    if (made > madeBefore) done++;
                    else skipped++;
                }
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }

            if (s.Align)
                RhinoApp.WriteLine(string.Format(Obvitix.Kit.Lang.T("Snug: {0} 個をワールド軸に整列{1}", "Snug: {0} object(s) aligned to the world axes{1}"), done,
                    skipped > 0 ? string.Format(Obvitix.Kit.Lang.T("、{0} 個スキップ", ", {0} skipped"), skipped) : ""));
            else
                RhinoApp.WriteLine(string.Format(Obvitix.Kit.Lang.T("Snug: {0} 個を囲った ({1}{2}){3}{4}", "Snug: {0} object(s) boxed ({1}{2}){3}{4}"), done,
                    s.Output == 0 ? Obvitix.Kit.Lang.T("ボックス", "box") : Obvitix.Kit.Lang.T("フレーム", "frame"),
                    s.Dot ? Obvitix.Kit.Lang.T(" + ドット", " + dot") : "",
                    layer >= 0 ? string.Format(Obvitix.Kit.Lang.T(" -> {0}", " on {0}"), LayerName) : "",
                    skipped > 0 ? string.Format(Obvitix.Kit.Lang.T("、{0} 個スキップ", ", {0} skipped"), skipped) : ""));
            // Returns Nothing, not Success, when every picked object was skipped.
            return done > 0 ? Result.Success : Result.Nothing;
        }

        // A size for the dot, with the document's display precision.
        static string F(double v, int prec)
        {
            // Uses invariant culture so the decimal point is always a dot. For example, 3.14159
            // with precision 2 gives "3.14".
            return v.ToString("F" + prec.ToString(), System.Globalization.CultureInfo.InvariantCulture);
        }

        // The picked object's pieces: an instance (a block inside a block reads through too)
        // breaks into its pieces.
        static List<GeometryBase> Parts(RhinoObject o)
        {
            List<GeometryBase> keep = new List<GeometryBase>();
            if (o is InstanceObject ii)
            {
                // The first argument also explodes nested instances. Each piece comes with its own
                // transform, which places it where the instance shows it.
                ii.Explode(true, out RhinoObject[] expl, out ObjectAttributes[] _, out Transform[] xf);
                for (int k = 0; k < expl.Length; k++)
                {
                    GeometryBase g = Of(expl[k].Geometry);
                    if (g == null) continue;
                    // Without this transform the piece would be measured in block definition
                    // space, not where the instance sits.
                    g.Transform(xf[k]);
                    keep.Add(g);
                }
            }
            else
            {
                GeometryBase g = Of(o.Geometry);
                if (g != null) keep.Add(g);
            }
            return keep;
        }

        // A mesh, a SubD, a solid or a surface; anything else does not fit a box.
        static GeometryBase Of(GeometryBase g)
        {
            // Meshes are duplicated, and SubDs become a display mesh at density 2.
            if (g is Mesh m) return m.DuplicateMesh();
            if (g is SubD sd) return Mesh.CreateFromSubD(sd, 2);
            Brep brep = SolidKit.Of(g);
            // When SolidKit.Of yields no brep, only a plain surface is still accepted; anything
            // else returns null and Parts leaves it out.
            if (brep == null)
            {
                if (!(g is Surface srf)) return null;
                brep = srf.ToBrep();
            }
            return brep;
        }

        // The transform that turns the picked object's own axes onto the world axes, turning it
        // about the centre of its fitted box.
        static Transform AlignXform(Plane plane, BoundingBox bb, Point3d center)
        {
            (Vector3d v, double len)[] axis =
            {
                (plane.XAxis, bb.Max.X - bb.Min.X),
                (plane.YAxis, bb.Max.Y - bb.Min.Y),
                (plane.ZAxis, bb.Max.Z - bb.Min.Z)
            };
            // Axes are ordered by box side length, longest first. With sides X=2, Y=5, Z=1, ax is
            // the plane's Y axis and ay is its X axis.
            Vector3d[] u = axis.OrderByDescending(x => x.len).Select(x => x.v).ToArray();
            // The longest side goes along +X, the middle one along +Y.
            Vector3d ax = u[0], ay = u[1];
            // Each axis is flipped to point into the positive world half, so the turn avoids
            // half-turn flips. A zero dot product leaves the axis as it is.
            if (ax * Vector3d.XAxis < 0) ax = -ax;
            if (ay * Vector3d.YAxis < 0) ay = -ay;
            Plane from = new Plane(center, ax, ay);
            Plane to = new Plane(center, Vector3d.XAxis, Vector3d.YAxis);
            // Both planes share the box centre, so the object turns about that point without
            // moving.
            return Transform.PlaneToPlane(from, to);
        }

        // The one face left when the box is flat: the two sides with the real sizes,
        // as a closed polyline in the picked object's own plane.
        static Polyline FlatRect(Plane plane, BoundingBox bb)
        {
            Point3d[] c = new Box(plane, bb).GetCorners();
            Vector3d d = bb.Diagonal;
            int[] ring;
            // Picks the face across the two longest diagonal components. Diagonal (4,3,0) gives
            // bottom ring 0,1,2,3. Diagonal (4,0,3) gives 0,1,5,4, the min-Y face. Diagonal
            // (0,4,3) gives 1,2,6,5, the max-X face.
            if (d.Z <= d.X && d.Z <= d.Y) ring = new[] { 0, 1, 2, 3 };
            else if (d.Y <= d.X) ring = new[] { 0, 1, 5, 4 };
            else ring = new[] { 1, 2, 6, 5 };
            // Repeating the first corner closes the polyline.
            return new Polyline(new[] { c[ring[0]], c[ring[1]], c[ring[2]], c[ring[3]], c[ring[0]] });
        }

        // The 12 edges of a box, given its 8 corners in Box.GetCorners order: the bottom
        // ring (0..3), the top ring (4..7), and the four risers between them.
        static IEnumerable<Line> Edges(Point3d[] c)
        {
            for (int i = 0; i < 4; i++)
            {
                // The modulo wraps the last side. At i=3 it yields corners 3 to 0 and 7 to 4, plus
                // the riser from 3 to 7, so four passes make all 12 edges.
                yield return new Line(c[i], c[(i + 1) % 4]);
                yield return new Line(c[i + 4], c[(i + 1) % 4 + 4]);
                yield return new Line(c[i], c[i + 4]);
            }
        }
    }
    public sealed class SnugPage : SettingsPage
    {
        readonly Eto.Forms.CheckBox dot = new Eto.Forms.CheckBox();
        readonly Eto.Forms.CheckBox align = new Eto.Forms.CheckBox();
        RadioGrid output, layer;

        public override string Title { get { return T("Snug 設定", "Snug Settings"); } }

        protected override Eto.Forms.Control Create()
        {
            // Each grid's index order matches the Output and Layer values the command reads: 0 is
            // Box or Current, 1 is Frame or the Snug layer.
            output = Pick(new[] { "Box", "Frame" },
                new[] { T("閉じた箱のポリサーフェス", "a closed box polysurface"),
                    T("箱の 12 本の辺を線で", "its 12 edges as lines") }, 0, null);
            output.Pictures(Obvitix.Tools.Rhino.Thumbs.SnugOut, 0);
            layer = Pick(new[] { "Current", "○Snug" },
                new[] { T("現在のレイヤに置く", "on the current layer"), T("○Snug レイヤに置く", "on the ○Snug layer") }, 0, null);

            Eto.Forms.TableLayout l = Body();
            l.Rows.Add(new Eto.Forms.TableRow(Caption(T("出力", "Output")), output));
            l.Rows.Add(new Eto.Forms.TableRow(Caption(T("レイヤ", "Layer")), layer));
            l.Rows.Add(new Eto.Forms.TableRow(null, Check(dot, T("L×W×T のドットを置く", "a dot with L x W x T"))));
            l.Rows.Add(new Eto.Forms.TableRow(null, Check(align,
                T("箱を作らず、オブジェクトを回して箱をワールド軸に揃える",
                    "no box: turn each object so its box lines up with the world axes"))));
            l.Rows.Add(new Eto.Forms.TableRow(null, Note(T("オブジェクトごとに一番小さい向きの箱をつくります (Cutlist と同じ測り方)",
                "boxes each object in its own tightest box (measured as Cutlist does)"))));
            return l;
        }

        /// <summary>
        /// Copies the shared settings into the controls; Create must already have built output and
        /// layer.
        /// </summary>
        protected override void Fill()
        {
            SnugSettings s = SnugSettings.Current;
            output.SelectedIndex = s.Output;
            layer.SelectedIndex = s.Layer;
            dot.Checked = s.Dot;
            align.Checked = s.Align;
        }

        protected override void Changed()
        {
            SnugSettings s = SnugSettings.Current;
            // Max(0, …) turns an unselected grid index of -1 into 0. Comparing with true maps a
            // null check state to false.
            s.Output = System.Math.Max(0, output.SelectedIndex);
            s.Layer = System.Math.Max(0, layer.SelectedIndex);
            s.Dot = dot.Checked == true;
            s.Align = align.Checked == true;
            s.Clean();
            s.Save();
        }

        protected override void Reset()
        {
            // Resets the shared SnugSettings instance itself, so the command sees the new values.
            SnugSettings.Current.Reset();
        }
    }

    public sealed class SolidifySettings
    {
        /// <summary>
        /// The range that MaxTolerance is clamped into when the settings load.
        /// </summary>
        public const double Min = 1, Max = 1000;

        public bool Force { get; set; } = true;
        public double MaxTolerance { get; set; } = 10;
        public bool Patch { get; set; } = true;

        const string File = "solidify";
        static SolidifySettings current;

        public static SolidifySettings Current
        {
            get
            {
                // Loads once; later reads return the cached instance with any changes made since.
                if (current != null) return current;
                SolidifySettings s = Store.Load<SolidifySettings>(File);
                double tol = Store.Finite(s.MaxTolerance);
                // A tolerance of 0 or less falls back to 10, and other values are clamped to
                // 1..1000. For example, 5000 becomes 1000, 0.5 becomes 1 and -3 becomes 10.
                s.MaxTolerance = tol <= 0 ? 10 : System.Math.Max(Min, System.Math.Min(Max, tol));
                current = s;
                return s;
            }
        }

        public void Save() { Store.Save(File, this); }

        public void Reset()
        {
            // Defaults are read from a fresh instance, so they stay in step with the property
            // initialisers, and the result is saved at once.
            SolidifySettings d = new SolidifySettings();
            Force = d.Force; MaxTolerance = d.MaxTolerance; Patch = d.Patch;
            Save();
        }
    }
}
