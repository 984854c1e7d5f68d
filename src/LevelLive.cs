/*
 * Keeps one live set of level points drawn by a LevelConduit. Each point is bound to one or more
 * Rhino objects by a reference to a brep vertex, face parameter or edge parameter, a curve
 * parameter, a mesh point or a point object. Click either removes a nearby point or searches
 * visible objects and binds a new point to every hit close to the best one. Resolve rebuilds a
 * position and colour from an object's current geometry. When remembering is on, the set is stored
 * as JSON in the document's string table on save and after clicks, and it is reloaded after an
 * open; Start and Stop hook and unhook those events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Obvitix.Tools.Rhino;

public static class LevelLive
{
    /// <summary>
    /// In MakeRef, a brep vertex this close to the click wins outright, and faces and edges are not
    /// tried.
    /// </summary>
    public const double REBIND_TOL = 1.0;
    /// <summary>
    /// Bounding-box radius that Click passes to Search; the distance tolerance there is unlimited.
    /// </summary>
    public const double CLICK_SEARCH = 5000; // 点击 全局 找 (仅 用户 主动 点击)
    public const double REBIND_SEARCH = 200;
    /// <summary>
    /// Click binds every hit whose distance is at most this much above the best one; for example, a
    /// best hit at 0.3 also binds hits up to 2.3.
    /// </summary>
    public const double MULTI_BIND_MARGIN = 2.0;
    public const double DIVERGE_DIST = 0.5;
    /// <summary>
    /// A face closer than this returns at once from MakeRef, and edges are only searched when the
    /// best distance is at least this.
    /// </summary>
    public const double EXACT_HIT = 0.01;
    public const double VERTEX_SNAP = 1.0;
    const string DOC_SECTION = "LevelOn", DOC_KEY = "points";

    /// <summary>
    /// The single conduit used by every static member; it is null while stopped.
    /// </summary>
    static LevelConduit live;

    /// <summary>
    /// Stops repeated Start calls from subscribing the document handlers more than once.
    /// </summary>
    static bool hooked;

    /// <summary>
    /// Creates the conduit only on first use and otherwise keeps the existing one and its points,
    /// then enables it and hooks the events; it returns the same instance until Stop.
    /// </summary>
    public static LevelConduit Start()
    {
        live ??= new LevelConduit();
        if (!live.Enabled)
            live.Enabled = true;
        Hook();
        return live;
    }

    /// <summary>
    /// Writes the points to the document before disabling and clearing the conduit. An empty set is
    /// not written, so an earlier stored copy stays. Returns whether a conduit was live.
    /// </summary>
    public static bool Stop(RhinoDoc doc, bool save = true)
    {
        var c = live;
        if (c != null)
        {
            if (save && LevelSettings.Current.Bool("LIVE_REMEMBER")
                && c.Points.Count > 0 && doc != null)
                ToDoc(doc, c.Points);
            c.Enabled = false;
            c.Clear();
        }
        live = null;
        Unhook();
        // Redraws so the disabled conduit's drawing disappears; any exception here is ignored.
        try { doc?.Views.Redraw(); } catch { }
        return c != null;
    }

    // 存盘 前 记 住 这 份 live 当 时 已 装 的 点.
    static void OnSave(object sender, DocumentSaveEventArgs e)
    {
        try
        {
            var c = live;
            // Falls back to the active document when the event carries none; exceptions are
            // swallowed so they do not propagate into the save.
            if (c != null && c.Enabled && LevelSettings.Current.Bool("LIVE_REMEMBER"))
                ToDoc(e.Document ?? RhinoDoc.ActiveDoc, c.Points); 
        }
        catch { }
    }

    static void OnOpen(object sender, DocumentOpenEventArgs e)
    {
        try
        {
            var c = live;
            // A merge keeps the current points; only a normal open replaces them.
            if (c == null || !c.Enabled || e.Merge)
                return;
            // Clears the previous document's points even when remembering is off, so they are not
            // drawn over the newly opened model.
            c.Clear();
            var doc = e.Document ?? RhinoDoc.ActiveDoc;
            if (LevelSettings.Current.Bool("LIVE_REMEMBER"))
                c.Points = FromDoc(doc);
            doc?.Views.Redraw();
        }
        catch { }
    }

    static void Hook()
    {
        if (hooked)
            return;
        RhinoDoc.BeginSaveDocument += OnSave;
        RhinoDoc.EndOpenDocument += OnOpen;
        hooked = true;
    }

    static void Unhook()
    {
        if (!hooked)
            return;
        RhinoDoc.BeginSaveDocument -= OnSave;
        RhinoDoc.EndOpenDocument -= OnOpen;
        hooked = false;
    }

    /// <summary>
    /// Writes each point as {"b":[{"g":guid,"r":ref list}],"p":[x,y,z]}. Returns false if anything
    /// throws.
    /// </summary>
    public static bool ToDoc(RhinoDoc doc, List<LvPoint> points)
    {
        try
        {
            var arr = points.Select(p => (object)new Dictionary<string, object>
            {
                ["b"] = p.Bind.Select(b => (object)new Dictionary<string, object>
                { ["g"] = b.Item1.ToString(), ["r"] = b.Item2.ToList() }).ToList(),
                ["p"] = new List<object> { p.Pt.X, p.Pt.Y, p.Pt.Z },
            }).ToList();
            doc.Strings.SetString(DOC_SECTION, DOC_KEY, LevelSettings.Dumps(arr, -1));
            return true;
        }
        catch { return false; }
    }

    public static List<LvPoint> FromDoc(RhinoDoc doc)
    {
        try
        {
            var json = doc?.Strings.GetValue(DOC_SECTION, DOC_KEY);
            if (string.IsNullOrEmpty(json)) 
                return new List<LvPoint>();

            var pts = new List<LvPoint>();
            using var d = JsonDocument.Parse(json);
            foreach (var e in d.RootElement.EnumerateArray())
            {
                var lp = new LvPoint();
                foreach (var b in e.GetProperty("b").EnumerateArray()) 
                    lp.Bind.Add((Guid.Parse(b.GetProperty("g").GetString()),
                                 LvRef.FromJson(b.GetProperty("r"))));
                var p = e.GetProperty("p"); 
                lp.Pt = new Point3d(p[0].GetDouble(), p[1].GetDouble(), p[2].GetDouble());
                pts.Add(lp);
            }
            return pts;
        }
        catch { return new List<LvPoint>(); }
    }

    /// <summary>
    /// Clears Changed only after writing; when remembering is off, Changed is left as it was.
    /// </summary>
    public static void Remember(RhinoDoc doc, LevelConduit c)
    {
        if (!LevelSettings.Current.Bool("LIVE_REMEMBER"))
            return;
        ToDoc(doc, c.Points); 
        c.Changed = false;
    }

    // 把 该 文档 这 份 点集 从 文档 里 删掉.
    public static void ForgetDoc(RhinoDoc doc)
    {
        try { doc.Strings.Delete(DOC_SECTION, DOC_KEY); }
        catch { }
    }

    /// <summary>
    /// Returns the object's display colour as [r,g,b] when COLOR_SYNC is on; otherwise, or if that
    /// lookup throws, it returns the LAYER_COLOR setting.
    /// </summary>
    static int[] ColourOf(RhinoDoc doc, LevelSettings s, RhinoObject rh)
    {
        if (!s.Bool("COLOR_SYNC"))
            return s.Rgb("LAYER_COLOR");
        try { var c = rh.Attributes.DrawColor(doc); return new int[] { c.R, c.G, c.B }; }
        catch { return s.Rgb("LAYER_COLOR"); }
    }

    /// <summary>
    /// Extrusions and surfaces are converted, so vertex, face and edge indices refer to the
    /// converted brep; Resolve converts the same way so that stored indices line up.
    /// </summary>
    static Brep ToBrep(GeometryBase g)
    { 
        switch (g)
        {
            case Brep b: return b; 
            case Extrusion e: return e.ToBrep(); 
            case Surface s: return s.ToBrep();
            default: return null;
        }
    }

    /// <summary>
    /// Finds the spot on the object nearest the click and returns it as an LvRef with its point and
    /// distance. For breps, vertices are tried first, then faces, then edges. For example, a vertex
    /// at 0.8 returns at once; a vertex at 3 and a face point at 0.4 give a srf ref, which an edge
    /// replaces only if strictly closer. Failures on single elements are skipped.
    /// </summary>
    static (LvRef r, Point3d pt, double d)? MakeRef(
        Point3d click, RhinoObject rh)
    {
        var g = rh.Geometry;
        if (g == null)
            return null;
        var best = double.PositiveInfinity;
        LvRef r = null;
        var bestPt = Point3d.Unset;
        var brep = ToBrep(g);
        if (brep != null)
        {
            for (int i = 0; i < brep.Vertices.Count; i++)
                try
                {
                    var P = brep.Vertices[i].Location;
                    var d2 = P.DistanceTo(click);
                    if (d2 < best)
                    {
                        best = d2;
                        r = new LvRef("vtx", i);
                        bestPt = P;
                    }
                }
                catch { }
            if (best <= REBIND_TOL)
                return (r, bestPt, best); // 命中 落在 这个 顶点上

            for (int i = 0; i < brep.Faces.Count; i++)
                try
                {
                    if (!brep.Faces[i].ClosestPoint(click, out var u, out var v))
                        continue;
                    var P = brep.Faces[i].PointAt(u, v);
                    var d2 = P.DistanceTo(click);
                    if (d2 < best)
                    {
                        best = d2;
                        r = new LvRef("srf", i, u, v);
                        bestPt = P;
                        if (d2 < EXACT_HIT)
                            return (r, bestPt, best);
                    }
                }
                catch { }
            // Edges are searched only when no face was an exact hit, and an edge replaces the face
            // result only when it is strictly closer.
            if (best >= EXACT_HIT)
            {
                for (int i = 0; i < brep.Edges.Count; i++)
                    try
                    {
                        var E = brep.Edges[i];
                        if (!E.ClosestPoint(click, out var t))
                            continue;
                        var P = E.PointAt(t);
                        var d2 = P.DistanceTo(click);
                        var dom = E.Domain;
                        // Stores the edge parameter scaled to 0..1 over its domain so Resolve can
                        // map it onto the current domain; for example, domain [2,6] and t=3 give
                        // 0.25. A zero-length domain gives 0.
                        var norm = dom.Length > 0 ? (t - dom.Min) / dom.Length : 0;
                        if (d2 < best)
                        {
                            best = d2;
                            r = new LvRef("edge", i, norm);
                            bestPt = P;
                        }
                    }
                    catch { }
            }
        }
        else if (g is Curve c)
        {
            try
            {
                if (c.ClosestPoint(click, out var t))
                {
                    var P = c.PointAt(t);
                    var dom = c.Domain;
                    var norm = dom.Length > 0 ? (t - dom.Min) / dom.Length : 0;
                    best = P.DistanceTo(click);
                    r = new LvRef("crv", norm);
                    bestPt = P;
                }
            }
            catch { }
        }
        else if (g is Mesh msh)
        {
            try
            {
                var mp = msh.ClosestMeshPoint(click, 0);
                if (mp != null)
                {
                    var P = msh.PointAt(mp);
                    best = P.DistanceTo(click);
                    // Keeps the face index and the four mesh-point weights; Resolve recombines
                    // them as a weighted average of the face corners.
                    r = new LvRef("mesh", mp.FaceIndex, mp.T[0], mp.T[1], mp.T[2], mp.T[3]);
                    bestPt = P;
                }
            }
            catch { }
        }
        else if (g is Point pt)
        {
            best = pt.Location.DistanceTo(click);
            r = new LvRef("pt");
            bestPt = pt.Location;
        } 

        // Returns null when no geometry type matched or every candidate threw.
        return r == null ? (ValueTuple<LvRef, Point3d, double>?)null : (r, bestPt, best);
    }

    /// <summary>
    /// Rebuilds the bound position from the object's current geometry. Returns null when the object
    /// is missing or deleted, the kind does not fit the geometry type, an index is out of range, or
    /// a call throws.
    /// </summary>
    public static (Point3d pt, int[] rgb)? Resolve(
        RhinoDoc doc, LevelSettings s, Guid id, LvRef r)
    {
        var rh = doc.Objects.FindId(id);
        if (rh == null || rh.IsDeleted)
            return null;
        var g = rh.Geometry;
        if (g == null)
            return null;
        var rgb = ColourOf(doc, s, rh);
        try
        {
            switch (r.Kind)
            {
                case "pt" when g is Point pt: return (pt.Location, rgb); 
                case "crv" when g is Curve c:
                    var d = c.Domain;
                    // N[0] is the normalized curve parameter; for example, domain [0,10] with 0.3
                    // gives the point at t=3.
                    return (c.PointAt(d.Min + r.N[0] * d.Length), rgb);

                // I(0) is the face index and N[1..4] are the corner weights. For a triangle the
                // fourth corner repeats the third, and the fourth weight is left out of the sum.
                // Weights 0.5,0.5,0,0 give the midpoint of corners A and B.
                case "mesh" when g is Mesh msh && 0 <= r.I(0) && r.I(0) < msh.Faces.Count:
                    var f = msh.Faces[r.I(0)];
                    var v = msh.Vertices;
                    { 
                        var v0 = (Point3d)v[f.A];
                        var v1 = (Point3d)v[f.B];
                        var v2 = (Point3d)v[f.C];
                        var v3 = f.IsQuad ? (Point3d)v[f.D] : v2;
                        var x0 = r.N[1]; var x1 = r.N[2]; var x2 = r.N[3]; var x3 = r.N[4];
                        var weightSum = f.IsQuad ? x0 + x1 + x2 + x3 : x0 + x1 + x2;
                        if (weightSum <= 0)
                            return null;
                        return (new Point3d(
                            (v0.X * x0 + v1.X * x1 + v2.X * x2 + v3.X * x3) / weightSum,
                            (v0.Y * x0 + v1.Y * x1 + v2.Y * x2 + v3.Y * x3) / weightSum,
                            (v0.Z * x0 + v1.Z * x1 + v2.Z * x2 + v3.Z * x3) / weightSum), rgb);
                    }
            }

            // Kinds whose guard above failed also reach this point; the brep is rebuilt on every
            // call.
            var brep = ToBrep(g);
            if (brep == null)
                return null;
            switch (r.Kind)
            {
                case "vtx" when 0 <= r.I(0) && r.I(0) < brep.Vertices.Count:
                    return (brep.Vertices[r.I(0)].Location, rgb);

                case "srf" when 0 <= r.I(0) && r.I(0) < brep.Faces.Count:
                    // N[1] and N[2] are raw u,v values rather than normalized ones, so they depend
                    // on the face keeping its parameterization.
                    return (brep.Faces[r.I(0)].PointAt(r.N[1], r.N[2]), rgb);

                case "edge" when 0 <= r.I(0) && r.I(0) < brep.Edges.Count:
                    {
                        var e = brep.Edges[r.I(0)];
                        var d = e.Domain;
                        // N[1] is the normalized edge parameter that MakeRef stored.
                        return (e.PointAt(d.Min + r.N[1] * d.Length), rgb);
                    }
            }
        }
        catch { }
        return null;
    }

    // 包围框 粗 筛 : 点 AABB 投影 最近点 距点 <= radius.
    static bool Near(RhinoObject rh, Point3d pt, double radius)
    {
        try
        {
            var bb = rh.Geometry.GetBoundingBox(true);
            // An invalid box or an exception counts as not near.
            return bb.IsValid && bb.ClosestPoint(pt).DistanceTo(pt) <= radius;
        }
        catch { return false; }
    }

    /// <summary>
    /// Scans active, normal, unlocked and visible objects. It filters them cheaply by bounding box
    /// within radius, then keeps those whose exact MakeRef distance is within tol, sorted nearest
    /// first.
    /// </summary>
    public static List<LvHit> Search(RhinoDoc doc, LevelSettings s,
        Point3d pt, double radius, double tol)
    {
        var hits = new List<LvHit>();
        foreach (var rh in doc.Objects.GetObjectList(Oes))
        {
            if (rh.IsDeleted || !Near(rh, pt, radius))
                continue;
            var h = MakeRef(pt, rh);
            if (h != null && h.Value.d <= tol)
                hits.Add(new LvHit { D = h.Value.d, G = rh.Id, R = h.Value.r,
                    Pt = h.Value.pt, Rgb = ColourOf(doc, s, rh) });
        }
        return hits.OrderBy(h => h.D).ToList();
    }
    static readonly ObjectEnumeratorSettings Oes = new() {
        ActiveObjects = true, NormalObjects = true, LockedObjects = false, HiddenObjects = false };

    /// <summary>
    /// Rounds only Z to a step of 10^-dec divided by the settings' unit scale; for example, dec=2
    /// and scale=1 give step 0.01, so 3.14159 becomes 3.14. A negative dec or a zero scale leaves
    /// the point unchanged.
    /// </summary>
    static Point3d Step(RhinoDoc doc, LevelSettings s, Point3d pt)
    {
        try
        {
            var dec = s.Int("LIVE_DRAG_DECIMALS", 2);
            if (dec < 0)
                return pt;
            var scale = s.UnitScale(doc);
            if (scale == 0)
                return pt;
            var step = Math.Pow(10, -dec) / scale;
            return new Point3d(pt.X, pt.Y, Math.Round(pt.Z / step, MidpointRounding.AwayFromZero) * step);
        }
        catch { return pt; }
    }

    /// <summary>
    /// Moves the point by the given transform, or else by the object's dynamic transform during a
    /// drag, then snaps Z with Step. Without any transform, or if something throws, the point is
    /// returned unchanged.
    /// </summary>
    public static Point3d MidDrag(
        RhinoDoc doc, LevelSettings s, RhinoObject rh, Point3d pt, Transform? pv)
    {
        var xf = pv;
        try
        {
            if (!xf.HasValue && rh != null && rh.HasDynamicTransform
                && rh.GetDynamicTransform(out var d))
                xf = d;
        }
        catch { xf = null; }
        if (!xf.HasValue)
            return pt;
        try
        {
            var p = pt;
            p.Transform(xf.Value);
            return Step(doc, s, p);
        }
        catch { return pt; }
    }

    /// <summary>
    /// Returns 2 when an existing point within LIVE_TOGGLE_TOL (default 30) was removed (only the
    /// first such point), 6 when no object was found, and -1 when a point was added.
    /// </summary>
    public static int Click(RhinoDoc doc, LevelConduit c, Point3d pt)
    {
        var s = LevelSettings.Current;
        var tol = s.Num("LIVE_TOGGLE_TOL", 30);
        for (int i = 0; i < c.Points.Count; i++)
            if (c.Points[i].Pt.DistanceTo(pt) <= tol)
            {
                c.Points.RemoveAt(i); 
                Remember(doc, c);
                return 2;
            }
        var hits = Search(doc, s, pt, CLICK_SEARCH, double.PositiveInfinity);
        if (hits.Count == 0)
            return 6;
        var best = hits[0].D;
        // The position comes from the nearest hit only; the other bindings share it.
        var lp = new LvPoint { 
            Pt = hits[0].Pt
        };
        foreach (var h in hits)
            if (h.D <= best + MULTI_BIND_MARGIN)
                lp.Bind.Add((h.G, h.R));
        c.Points.Add(lp); 
        Remember(doc, c); 
        return -1;
    }

    /// <summary>
    /// Adds one dot per drawn point, labelled with its formatted Z, passing one layer cache to
    /// every BakeLayer call. An empty Guid result is skipped, so the list can be shorter than
    /// drawn.
    /// </summary>
    static List<Guid> Bake(
        RhinoDoc doc, List<(Point3d pt, int[] rgb)> drawn)
    {
        var s = LevelSettings.Current;
        var fmt = s.Formatter(doc);
        var unitKey = LevelSettings.DocUnitKey(doc);
        var layerCache = new Dictionary<string, int>();
        var ids = new List<Guid>();
        foreach (var d in drawn)
        {
            var pt = d.pt;
            var rgb = d.rgb;
            var layer = s.BakeLayer(doc, layerCache, rgb);
            var id = s.AddDot(doc, fmt(pt.Z), pt, layer, rgb, unitKey);
            if (id != Guid.Empty)
                ids.Add(id);
        }
        return ids;
    }

    /// <summary>
    /// Copies Drawn before baking and clears the live set and the stored copy only when every dot
    /// was added. A partial bake keeps both; an empty Drawn clears nothing.
    /// </summary>
    public static List<Guid> BakeNow(RhinoDoc doc, LevelConduit c)
    {
        var live = c.Drawn.ToList();
        var ids = Bake(doc, live);
        if (ids.Count > 0 && ids.Count == live.Count)
        {
            c.Clear();
            ForgetDoc(doc);
        }
        return ids;
    }
}
