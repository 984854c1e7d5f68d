using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Obvitix.Tools.Rhino {
  /// <summary>Live labels, drawn as dots at the points bound to document objects.</summary>
  public sealed class LevelConduit : DisplayConduit {
    public List<LvPoint> Points = new List<LvPoint>();
    public bool Changed;
    private readonly Dictionary<Guid, uint> serial = new Dictionary<Guid, uint>();
    private readonly Dictionary<string, (Point3d p, int[] rgb)> where = new Dictionary<string, (Point3d, int[])>();
    // Objects known to exist right now, as found by the last refresh.
    private Dictionary<Guid, RhinoObject> obj = new Dictionary<Guid, RhinoObject>();
    // Model transform of each bound object that is being dragged right now.
    private readonly Dictionary<Guid, Transform> preview = new Dictionary<Guid, Transform>();
    private LevelSettings seen;
    // The points and their drawn colours for the frame that just finished.
    // Indexed, not keyed.
    private List<(Point3d p, int[] rgb)> drawn = new List<(Point3d, int[])>();
    public List<(Point3d p, int[] rgb)> Drawn => drawn;

    public void Clear() {
      Points = new List<LvPoint>(); serial.Clear(); where.Clear(); obj.Clear(); preview.Clear();
      drawn = new List<(Point3d, int[])>();
      Changed = false;
    }

    /// <summary>
    /// Before the first frame is drawn, the count falls back to the stored points.
    /// </summary>
    public int Count() => drawn.Count > 0 ? drawn.Count : Points.Count;

    /// <summary>Which bound ids are gone. A runtime serial change means the object was
    /// replaced, so its cached positions and drag transform are dropped and re-resolved.</summary>
    private HashSet<Guid> Refresh(RhinoDoc doc) {
      var gone = new HashSet<Guid>();
      obj = new Dictionary<Guid, RhinoObject>();
      // The set removes duplicate ids shared by several points, so each object is looked up once
      // per refresh.
      foreach (Guid id in new HashSet<Guid>(Points.SelectMany(p => p.Bind.Select(b => b.Id)))) {
        RhinoObject o = doc.Objects.FindId(id);
        // The serial is forgotten too, so an object that comes back is treated as replaced and
        // resolved afresh.
        if (o == null || o.IsDeleted) { gone.Add(id); serial.Remove(id); continue; }
        obj[id] = o;
        uint sn = o.RuntimeSerialNumber;
        // A new id or a changed runtime serial both count as replaced, so cached positions keyed
        // "id#ref" and any drag transform are dropped for that id.
        if (!(serial.TryGetValue(id, out uint old) && old == sn)) {
          serial[id] = sn;
          preview.Remove(id);
          string pre = id + "#";
          foreach (string k in where.Keys.Where(k => k.StartsWith(pre, StringComparison.Ordinal)).ToList()) where.Remove(k);
        }
      }
      return gone;
    }

    private void DrawPoints(RhinoDoc doc, LevelSettings s, HashSet<Guid> gone,
                            List<(Point3d p, int[] rgb)> outp) {
      var keep = new List<LvPoint>(); var extra = new List<LvPoint>();
      foreach (LvPoint pt in Points) {
        // every live binding's label, so the reader can see them all
        var liveBinds = new List<(Guid g, LvRef r, Point3d w, int[] rgb, Point3d mid)>();
        foreach ((Guid g, LvRef r) in pt.Bind) {
          if (gone.Contains(g)) continue;
          string ck = g + "#" + r.Key;
          if (!where.TryGetValue(ck, out var place)) {
            var rs = LevelLive.Resolve(doc, s, g, r);
            if (rs == null) continue;
            place = rs.Value; where[ck] = place;
          }
          // While a drag is in flight, the cached transform moves the label along with it.
          obj.TryGetValue(g, out RhinoObject o);
          Point3d mid = LevelLive.MidDrag(doc, s, o, place.p, preview.TryGetValue(g, out Transform tf) ? tf : null);
          liveBinds.Add((g, r, place.p, place.rgb, mid));
        }
        if (liveBinds.Count > 0) {
          double spread = 0;
          for (int i = 1; i < liveBinds.Count; i++) spread = Math.Max(spread, liveBinds[0].w.DistanceTo(liveBinds[i].w));
          // Bound positions more than 0.5 apart are split into one point per live binding; within
          // that distance they are merged at the first binding's position.
          if (spread > LevelLive.DIVERGE_DIST) {
            // several sources, spread apart: keep the ones that are still there
            // at their real positions rather than one label floating between them
            foreach (var l in liveBinds) {
              extra.Add(new LvPoint { Bind = { (l.g, l.r) }, Pt = l.w });
              outp.Add((l.mid, l.rgb));
          }
          continue;
          }
          // bindings agree: keep the point with its live bindings at their position
          pt.Bind = liveBinds.Select(l => (l.g, l.r)).ToList();
          pt.Pt = liveBinds[0].w; keep.Add(pt);
          outp.Add((liveBinds[0].mid, liveBinds[0].rgb));
          continue;
        }
        // every binding is gone: search for the same source near the old position
        if (pt.Bind.All(b => gone.Contains(b.Id))) {
          // Search runs only when no binding is left alive; a point whose bindings merely failed
          // to resolve is dropped without a search.
          foreach (LvHit h in LevelLive.Search(doc, s, pt.Pt, LevelLive.REBIND_SEARCH, LevelLive.REBIND_TOL)) {
            extra.Add(new LvPoint { Bind = { (h.G, h.R) }, Pt = h.Pt });
            outp.Add((h.Pt, h.Rgb));
          }
        }
      }
      // Changed is set when a point is split, found again or dropped; it is never cleared here, so
      // Remember runs on every later frame until something resets it.
      if (extra.Count > 0 || keep.Count != Points.Count) Changed = true;
      // Kept points come first, then split and found points, so point order can shift from frame
      // to frame.
      keep.AddRange(extra);
      Points = keep;
    }

    protected override void PreDrawObject(DrawObjectEventArgs e) {
      try {
        RhinoObject o = e.RhinoObject;
        // Only objects bound to a label are tracked; serial holds exactly the ids that the last
        // refresh found alive, so other objects cost nothing here.
        if (o == null || !serial.ContainsKey(o.Id)) return;
        // While a drag is in flight the display carries a non-identity model transform.
        // Caching it lets DrawPoints move a label along with the drag; it is cleared
        // once the transform is identity again.
        if (e.Display.ModelTransformIsIdentity) preview.Remove(o.Id);
        else preview[o.Id] = e.Display.ModelTransform;
      } catch { }
    }

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) {
      // Each drawn point is added as a zero-size box, so the viewport extents include every label.
      try { foreach ((Point3d p, int[] rgb) in drawn) { e.IncludeBoundingBox(new BoundingBox(p, p)); } } catch { }
    }

    protected override void PostDrawObjects(DrawEventArgs e) {
      try {
        RhinoDoc doc = e.RhinoDoc ?? RhinoDoc.ActiveDoc;
        if (doc == null) return;
        LevelSettings s = LevelSettings.Current;
        // Settings are compared by reference, so a new settings instance drops every cached
        // position, which are then resolved again under the new settings.
        if (!ReferenceEquals(s, seen)) { where.Clear(); seen = s; }
        Func<double, string> fmt = s.Formatter(doc);
        int h = s.DotHeight();
        int a = LevelSettings.Alpha(s.Num("DOT_TRANSPARENCY", 0));

        var live = new List<(Point3d, int[])>();
        HashSet<Guid> gone = Refresh(doc);
        DrawPoints(doc, s, gone, live);
        // The frame's list is swapped in whole, so Drawn is never seen half filled.
        drawn = live;
        if (Changed) LevelLive.Remember(doc, this);

        foreach ((Point3d p, int[] rgb) in live) {
          var dot = new TextDot(fmt(p.Z), p) { FontHeight = h };
          // background alpha goes straight into the call as ARGB
          e.Display.DrawDot(dot, LevelSettings.Argb(a, rgb), LevelSettings.TextColour(rgb), System.Drawing.Color.Black);
        }
      } catch { }
    }
  }
}
