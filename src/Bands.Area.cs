/*
 * Draws paired before/after diagrams for area and curve tools: each drawing method asks Ck.Halves
 * to split its rectangle into a left panel (a) and a right panel (b) under two bilingual captions,
 * draws the input in a and the result in b. Several diagrams read the live tool settings
 * (BowSettings, GradeSettings, LeakSettings, HullSettings), so the picture follows the user's
 * current values; a failed read is swallowed and built-in defaults stay in use. Cast serves Sight
 * with ray hits, HullOf serves Hull with convex outlines, and RoundRect serves Ripple with its
 * rounded outlines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EtoMouse = Eto.Forms.MouseButtons;
using EA   = Eto.Forms.Keys;
using RhCmd = Rhino.Commands.Command;
using RhC  = Rhino.Commands.Result;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Eto.Drawing;
using Eto.Forms;
using Color = Eto.Drawing.Color;

namespace Obvitix.Tools.Rhino {
internal static partial class Bands {
 /// <summary>
 /// Draws a chord with its end dots, then in panel b the arc through the chord's ends whose radius
 /// is the last-used length in millimetres, shown as a multiple of the half-chord.
 /// </summary>
 private static void Bow(Graphics g, RectangleF r, Palette p) {
  RectangleF a, b;
  Ck.Halves(g, r, p, T("線", "a line"), T("両端を通る半径 R の弧", "an arc of radius R through its ends"), out a, out b);
  var s = Pt(a, 0.12f, 0.8f); var e = Pt(a, 0.88f, 0.8f);
  var s2 = Pt(b, 0.12f, 0.8f); var e2 = Pt(b, 0.88f, 0.8f);
  L(g, p, s, e);
  Ck.Dot(g, Ink(p), s, 2); Ck.Dot(g, Ink(p), e, 2);
  // Radius-to-half-chord ratio; 2 unless a positive LastMm exists, and never below 1 so the square
  // root below stays real.
  double ratio = 2;
  bool delete = false;
  try {
   BowSettings set = BowSettings.Current;
   if (set.LastMm > 0) ratio = Math.Max(1, set.LastMm / 1000.0);
   delete = set.DeleteLines;
  } catch {}
  // A cap keeps ratio * ratio finite in the sag computation.
  ratio = Math.Min(ratio, 10000);
  float mid = (s2.X + e2.X) / 2;
  float half = (e2.X - s2.X) / 2;
  // Sag as a fraction of the half-chord: for ratio 2 it is 2 − √3 ≈ 0.268, so a 40 px half-chord
  // bows about 10.7 px.
  double inward = ratio - Math.Sqrt(ratio * ratio - 1);
  // Narrows the chord about its midpoint when the bow would rise more than 72% of the panel
  // height, so a tight radius still fits.
  if (half * inward > b.Height * 0.72) half = (float)(b.Height * 0.72 / inward);
  s2 = P2(mid - half, s2.Y); e2 = P2(mid + half, e2.Y);
  if (!delete) Ck.Line(g, Fa(p), 1.3f, s2, e2);
  float R = half * (float)ratio;
  // The centre lies below the chord in screen space (y grows downward), so the arc bulges upward;
  // with half 40 and R 80, cy sits √(6400 − 1600) ≈ 69.3 px below.
  float cy = s2.Y + (float)Math.Sqrt(Math.Max(0.0, (double)R * R - (double)half * half));
  double a0 = Math.Atan2(s2.Y - cy, s2.X - mid);
  double a1 = Math.Atan2(e2.Y - cy, e2.X - mid);
  // its construction: sagitta = R − √(R²−(L/2)²), radius R down from the peak
  var pts = Enumerable.Range(0, 33).Select(i => {
   double an = a0 + (a1 - a0) * i / 32;
   return P2(mid + R * (float)Math.Cos(an), cy + R * (float)Math.Sin(an));
  }).ToList();
  Ck.Poly(g, Ac, 1.3f, pts);
  // Sample 16 of 0..32 is the halfway angle, straight above the centre, so it is the top of the
  // bow where the radius line ends.
  var peak = pts[16];
  Ck.Line(g, Fa(p), 1.3f, P2(mid, Math.Min(cy, b.Bottom + 4)), peak, true); Ck.Caption(g, Ac, "R", P2(mid + 6, peak.Y + 8), 0, null);
 }

 /// <summary>
 /// Shows a polyline drawn on top of a box in panel a and, in panel b, the box cut straight down
 /// along it into two prisms.
 /// </summary>
 private static void Slice(Graphics g, RectangleF r, Palette p) {
  RectangleF a, b;
  Ck.Halves(g, r, p, T("オブジェクトの上に線を描く", "a line drawn over an object"), T("真下に切れる", "cut straight down"), out a, out b);
  var front = Ob(a, 0, 0, 0, 2.4, 1.2, 0.4, 4);
  var back = Ob(b, 0, 0, 0, 2.4, 1.2, 0.5, 4);
  Ck.Solid(g, front, Ink(p), 0, 0, 0, 2.4, 1.2, 0.35, false);
  Ck.Poly(g, Ac, 1.3f, new[] { front.P(1.0, 0, 0.35), front.P(1.3, 0.6, 0.35), front.P(1.1, 1.2, 0.35) }, false, true);
  var kept = new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1.3, 0.6, 0), new Point3d(1.1, 1.2, 0), new Point3d(0, 1.2, 0) };
  // The neighbouring piece's cut edge is shifted right of the kept piece's so a gap shows between
  // the two prisms.
  var adjoining = new[] { new Point3d(1.25, 0, 0), new Point3d(2.4, 0, 0), new Point3d(2.4, 1.2, 0), new Point3d(1.35, 1.2, 0), new Point3d(1.55, 0.6, 0) };
  // Each prism is drawn as its outline at the top height, the same outline at the base, and a
  // vertical edge at each corner.
  foreach (var part in new[] { (kept, Ink(p)), (adjoining, Ac) }) {
   var outline = part.Item1;
   var c = part.Item2;
   Ck.Poly3(g, back, c, outline.Select(q => new Point3d(q.X, q.Y, 0.35)), true, false);
   Ck.Poly3(g, back, c, outline, true, false);
   foreach (var q in outline) Ck.Line(g, c, 1.3f, back.P(q.X, q.Y, 0), back.P(q.X, q.Y, 0.35));
  }
 }

 /// <summary>
 /// Shows four joined points on one level and, in panel b, each raised to its own height over a
 /// baseline, joined by straight runs.
 /// </summary>
 private static void Slope(Graphics g, RectangleF r, Palette p) {
  RectangleF a, b;
  Ck.Halves(g, r, p, T("つながった線", "joined curves"), T("点ごとの高さで均等な勾配", "a level at each joint, even slopes"), out a, out b);
  var ft = new[] { 0.06f, 0.36f, 0.66f, 0.94f };
  var height = new[] { 0.1f, 0.55f, 0.35f, 0.75f };
  var before = ft.Select(t => Pt(a, t, 0.8f)).ToList();
  // Heights map into y from 0.85 (height 0) up toward 0.1 (height 1); height 0.75 lands at 0.85 −
  // 0.5625 = 0.2875 of the panel.
  var after = ft.Select((t, i) => Pt(b, t, 0.85f - 0.75f * height[i])).ToList();
  Ck.Poly(g, Ink(p), 1.3f, before);
  for (int i = 0; i < 4; i++) {
   Ck.Dot(g, Ink(p), before[i], 2);
   Ck.Caption(g, Ink(p), (i + 1).ToString(), P2(before[i].X, before[i].Y - 16), 0.5f, null);
   Ck.Line(g, Fa(p), 1.3f, P2(after[i].X, b.Y + b.Height * 0.85f), after[i], true); Ck.Pin(g, after[i]);
  }
  Ck.Line(g, Fa(p), 1.3f, b.X, b.Y + b.Height * 0.85f, b.Right, b.Y + b.Height * 0.85f);
  Ck.Poly(g, Ac, 1.3f, after);
 }

 /// <summary>
 /// Shows a curve with start S and end G, and in panel b the rise at the configured percent, with a
 /// dashed run and rise.
 /// </summary>
 private static void Grade(Graphics g, RectangleF r, Palette p) {
  RectangleF a, b;
  Ck.Halves(g, r, p, T("線と起点", "a curve and its start"), T("起点から勾配 i %", "rising at i % from the start"), out a, out b);
  var s = Pt(a, 0.08f, 0.75f); var e = Pt(a, 0.92f, 0.75f);
  L(g, p, s, e);
  Ck.Caption(g, Ink(p), "S", P2(s.X, s.Y - 16), 0.5f, null); Ck.Caption(g, Ink(p), "G", P2(e.X, e.Y - 16), 0.5f, null);
  Ck.Dot(g, Ink(p), s, 2); Ck.Dot(g, Ink(p), e, 2);
  double pct = 2;
  bool fromEnd = false;
  try { GradeSettings set = GradeSettings.Current; pct = set.Percent; fromEnd = set.FromEnd; } catch {}
  float gap = b.Width * 0.84f;
  // The rise is exaggerated tenfold and clamped to ±42% of the panel height; at 2% over an 84 px
  // run it is 84 · 0.02 · 10 = 16.8 px.
  float drop = (float)Math.Max(-0.42 * b.Height, Math.Min(0.42 * b.Height, gap * pct / 100 * 10));
  // Shifting the start down by half the drop keeps the sloped line centred at 55% of the panel
  // height.
  float topY = b.Y + b.Height * 0.55f + drop / 2;
  // With FromEnd the start moves to the right side and the slope is drawn leftward.
  var S = fromEnd ? P2(b.X + b.Width * 0.92f, topY) : P2(b.X + b.Width * 0.08f, topY);
  var G = fromEnd ? P2(b.X + b.Width * 0.08f, topY - drop) : P2(b.X + b.Width * 0.92f, topY - drop);
  Ck.Line(g, Fa(p), 1.3f, S, P2(G.X, topY));
  Ck.Line(g, Fa(p), 1.3f, P2(G.X, topY), G, true);
  La(g, S, G, false); Ck.Pin(g, S);
  Ck.Caption(g, Ac, fromEnd ? "G" : "S", P2(S.X, S.Y + 4), 0.5f, null); Ck.Caption(g, Ac, pct.ToString("0.##") + " %", Pt(b, 0.5f, 0.06f), 0.5f, null);
 }

 /// <summary>
 /// Lists four sibling names in their given order and then in natural order, where the number
 /// compares as a value.
 /// </summary>
 private static void LayerSort(Graphics g, RectangleF r, Palette p) {
  RectangleF a, b;
  Ck.Halves(g, r, p, T("並びがばらばら", "siblings out of order"), T("名前順（2 は 10 の前）", "in name order (2 before 10)"), out a, out b);
  var before = new[] { "Layer 10", "Layer 2", "Layer 1", "Layer 3" };
  var after = new[] { "Layer 1", "Layer 2", "Layer 3", "Layer 10" };
  for (int i = 0; i < 4; i++) {
   float y = a.Y + a.Height * (0.04f + 0.24f * i);
   Ck.Box(g, Fa(p), 1.3f, new RectangleF(a.X + a.Width * 0.3f, y + 3, 7, 7));
   Ck.Box(g, Fa(p), 1.3f, new RectangleF(b.X + b.Width * 0.3f, y + 3, 7, 7));
   Ck.Caption(g, Ink(p), before[i], P2(a.X + a.Width * 0.3f + 12, y)); Ck.Caption(g, Ac, after[i], P2(b.X + b.Width * 0.3f + 12, y));
  }
 }

 /// <summary>
 /// Casts a ray from o at angle ang (radians) and returns the distance to the nearest segment it
 /// hits, or null when none is hit.
 /// </summary>
 private static float? Cast(PointF o, double ang, System.Collections.Generic.IList<(PointF, PointF)> segs) {
  float dx = (float)Math.Cos(ang), dy = (float)Math.Sin(ang);
  float? best = null;
  foreach (var seg in segs) {
   var p = seg.Item1; var q = seg.Item2;
   float sx = q.X - p.X, sy = q.Y - p.Y;
   // Cross product of ray direction and segment; near zero means parallel, which is skipped.
   float den = dx * sy - dy * sx;
   if (Math.Abs(den) < 1e-6) continue;
   float ox = p.X - o.X, oy = p.Y - o.Y;
   // Solving o + t·d = p + u·s: t is the distance along the unit ray, u the position along the
   // segment from p (0) to q (1).
   float t = (ox * sy - oy * sx) / den;
   float u = (ox * dy - oy * dx) / den;
   // Only hits ahead of the origin and within the segment's ends count; the smallest t wins.
   if (t <= 0 || u < 0 || u > 1) continue;
   if (best == null || t < best.Value) best = t;
  }
  return best;
 }

 /// <summary>
 /// Shows walls in a room and, in panel b, the region visible from the eye point.
 /// </summary>
 private static void Sight(Graphics g, RectangleF r, Palette p) {
  RectangleF a, b;
  Ck.Halves(g, r, p, T("壁と視点", "walls and a viewpoint"), T("見える範囲", "the area seen from it"), out a, out b);
  for (int i = 0; i < 2; i++) {
   var panel = i == 0 ? a : b;
   var room = new RectangleF(panel.X + 4, panel.Y + 2, panel.Width - 8, panel.Height - 4);
   var walls = new[] {
    new RectangleF(Pt(panel, 0.3f, 0.2f), new SizeF(panel.Width * 0.08f, panel.Height * 0.3f)),
    new RectangleF(Pt(panel, 0.6f, 0.55f), new SizeF(panel.Width * 0.2f, panel.Height * 0.1f)),
    new RectangleF(Pt(panel, 0.75f, 0.15f), new SizeF(panel.Width * 0.06f, panel.Height * 0.2f)),
   };
   // Every rectangle, including the room boundary, contributes its four edges as ray targets, so a
   // ray from the eye inside the room always has something to hit.
   var segs = new System.Collections.Generic.List<(PointF, PointF)>();
   foreach (var rc in walls.Concat(new[] { room })) {
    var c = new[] { rc.TopLeft, rc.TopRight, rc.BottomRight, rc.BottomLeft };
    for (int k = 0; k < 4; k++) segs.Add((c[k], c[(k + 1) % 4]));
   }
   var eye = Pt(panel, 0.14f, 0.6f);
   if (i == 1) {
    // One ray per degree; the hit points trace the visible polygon.
    var reach = Enumerable.Range(0, 360).Select(d => {
     double an = d * Math.PI / 180;
     float? t = Cast(eye, an, segs);
     // A ray that hits nothing would put its vertex on the eye itself.
     return P2(eye.X + t.GetValueOrDefault() * (float)Math.Cos(an), eye.Y + t.GetValueOrDefault() * (float)Math.Sin(an));
    }).ToList();
    // The seen region is filled before walls and the room are drawn, so their outlines sit on top.
    Ck.Fill(g, Ck.Wash(p), reach);
    Ck.Poly(g, Ac, 1.3f, reach, true);
   }
   Ck.Box(g, Fa(p), 1.3f, room);
   foreach (var w in walls) Ck.Box(g, i == 0 ? Ink(p) : Fa(p), i == 0 ? 1.3f : 1.3f, w);
   if (i == 0) Click(g, eye, 5);
   else Ck.Pin(g, eye);
  }
 }

 /// <summary>
 /// Draws the same open boundary in both panels, leaving two gaps, one on the top edge and one on
 /// the right edge.
 /// </summary>
 private static void Leak(Graphics g, RectangleF r, Palette p) {
  RectangleF a, b;
  Ck.Halves(g, r, p, T("閉じない境界", "a boundary that will not close"), T("開いた端に印", "the open ends marked"), out a, out b);
  foreach (var outline in new[] { a, b }) {
   var m = new[] { Pt(outline, 0.6f, 0.08f), Pt(outline, 0.12f, 0.08f), Pt(outline, 0.12f, 0.92f), Pt(outline, 0.88f, 0.92f), Pt(outline, 0.88f, 0.4f) };
   var stroke = new[] { Pt(outline, 0.88f, 0.34f), Pt(outline, 0.88f, 0.08f), Pt(outline, 0.66f, 0.08f) };
   Ck.Poly(g, Ink(p), 1.3f, m);
   Ck.Poly(g, Ink(p), 1.3f, stroke);
  }
  // Gaps within the repair's limit are bridged and labelled; wider gaps get
  // their open ends ringed.
  double perMeter = NoiseArt.UnitsPerMeter();
  double limit = 0;
  try { limit = LeakSettings.Current.Gap; } catch {}
  // The negated test also replaces NaN; the fallback is ten times the model tolerance, or 0.01 m
  // when there is no active document.
  if (!(limit > 0)) {
   try { limit = 10 * (RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001 * perMeter); }
   catch { limit = 0.01 * perMeter; }
  }
  // Each gap carries a nominal length in metres (0.05 and 0.25) turned into model units, so
  // against a 0.1 m limit only the first is bridged.
  var gaps = new[] { (Pt(b, 0.6f, 0.08f), Pt(b, 0.66f, 0.08f), 0.05), (Pt(b, 0.88f, 0.4f), Pt(b, 0.88f, 0.34f), 0.25) };
  foreach (var gp in gaps) {
   var e1 = gp.Item1;
   var e2 = gp.Item2;
   double gap = gp.Item3 * perMeter;
   if (gap <= limit) {
    La(g, e1, e2, false);
    Ck.Dot(g, Ac, Lerp(e1, e2, 0.5f), 2.6f);
    // A horizontal gap is labelled below its midpoint and a vertical gap to its left, with the
    // alignment argument differing between the two.
    Ck.Caption(g, Ac, gap.ToString("0.##"), e1.Y == e2.Y ? P2((e1.X + e2.X) / 2, e1.Y + 4) : P2(e1.X - 6, (e1.Y + e2.Y) / 2 - 6), e1.Y == e2.Y ? 0.5f : 1f);
   } else {
    Ck.Ring(g, Ac, 1.3f, e1, 5);
    Ck.Ring(g, Ac, 1.3f, e2, 5);
   }
  }
 }

 /// <summary>
 /// Monotone-chain convex hull: points sorted by X then Y build a lower and an upper chain, popping
 /// any point that does not make a strict turn.
 /// </summary>
 private static List<PointF> HullOf(IEnumerable<PointF> pts) {
  var q = pts.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
  // Cross product of (h − o) and (i − o); zero means collinear, so collinear and repeated points
  // are dropped from the hull.
  float Cr(PointF o, PointF h, PointF i) { return (h.X - o.X) * (i.Y - o.Y) - (h.Y - o.Y) * (i.X - o.X); }
  // Fewer than three points come back sorted and unchanged.
  if (q.Count < 3) return q;
  var lo = new List<PointF>();
  var up = new List<PointF>();
  foreach (var pt in q) { while (lo.Count >= 2 && Cr(lo[lo.Count - 2], lo[lo.Count - 1], pt) <= 0) lo.RemoveAt(lo.Count - 1); lo.Add(pt); }
  for (int i = q.Count - 1; i >= 0; i--) { var pt = q[i]; while (up.Count >= 2 && Cr(up[up.Count - 2], up[up.Count - 1], pt) <= 0) up.RemoveAt(up.Count - 1); up.Add(pt); }
  // The last point of each chain is the first of the other, so one copy of each is removed before
  // joining.
  lo.RemoveAt(lo.Count - 1);
  up.RemoveAt(up.Count - 1);
  return lo.Concat(up).ToList();
 }

 /// <summary>
 /// Draws a circle, a rotated square, a triangle and three loose points, then in panel b convex
 /// outlines around them.
 /// </summary>
 private static void Hull(Graphics g, RectangleF r, Palette p) {
  RectangleF a, b;
  Ck.Halves(g, r, p, T("ばらばらなオブジェクト", "scattered objects"), T("全体を包む凸の外形", "the convex outline of all"), out a, out b);
  double m = 0;
  bool each = false;
  try { HullSettings hs = HullSettings.Current; m = hs.Margin; each = hs.Each; } catch {}
  for (int i = 0; i < 2; i++) {
   var panel = i == 0 ? a : b;
   var ink = i == 0 ? Ink(p) : Fa(p);
   float w = i == 0 ? 1.3f : 1.3f;
   var outlines = new List<List<PointF>>();
   var arc = Pt(panel, 0.2f, 0.35f);
   Ck.Ring(g, ink, w, arc, 10);
   var arco = new System.Collections.Generic.List<PointF>();
   for (int k = 0; k < 16; k++) arco.Add(P2(arc.X + 10 * (float)Math.Cos(k * Math.PI / 8), arc.Y + 10 * (float)Math.Sin(k * Math.PI / 8)));
   outlines.Add(arco);
   var tri = RotSq(Pt(panel, 0.55f, 0.7f), 11, 0.4);
   Ck.Poly(g, ink, w, tri, true);
   outlines.Add(tri.ToList());
   var gen = new[] { Pt(panel, 0.75f, 0.12f), Pt(panel, 0.9f, 0.4f), Pt(panel, 0.68f, 0.42f) };
   Ck.Poly(g, ink, w, gen, true);
   outlines.Add(gen.ToList());
   foreach (var pt in new[] { Pt(panel, 0.4f, 0.2f), Pt(panel, 0.35f, 0.9f), Pt(panel, 0.86f, 0.82f) }) {
    Ck.Dot(g, ink, pt, 1.8f);
    outlines.Add(new System.Collections.Generic.List<PointF> { pt });
   }
   if (i != 0) {
    // Margin becomes pixels as if 4 m spanned the panel, capped at 14 px; 0.2 m on a 120 px panel
    // gives 6 px.
    float cm = (float)Math.Min(14, Math.Max(0, m / (4 * NoiseArt.UnitsPerMeter()) * panel.Width));
    // Growing replaces each point by 12 points on a circle of radius cm, so the hull clears every
    // object by about the margin; under half a pixel nothing is added.
    Func<IEnumerable<PointF>, List<PointF>> grow = pts => cm < 0.5f ? pts.ToList() :
     pts.SelectMany(q => Enumerable.Range(0, 12).Select(k => P2(q.X + cm * (float)Math.Cos(k * Math.PI / 6), q.Y + cm * (float)Math.Sin(k * Math.PI / 6)))).ToList();
    if (!each) Ck.Poly(g, Ac, 1.3f, HullOf(grow(outlines.SelectMany(x => x))), true);
    else foreach (var item in outlines) {
     var blown = grow(item);
     // An item with two points or fewer gets no outline, so loose points are outlined only when a
     // margin is in effect.
     if (blown.Count > 2) Ck.Poly(g, Ac, 1.3f, HullOf(blown), true);
    }
   }
  }
 }

 /// <summary>
 /// Shows scattered points and, in panel b, a polyline chaining them by always stepping to the
 /// nearest unvisited point.
 /// </summary>
 private static void Thread(Graphics g, RectangleF r, Palette p) {
  RectangleF a, b;
  Ck.Halves(g, r, p, T("ばらばらな点", "scattered points"), T("近い順に 1 本の線", "one short polyline"), out a, out b);
  var left = Scatter(Pt(a, 0.5f, 0.5f), a.Width * 0.44f, a.Height * 0.42f, 12, 11);
  var right = Scatter(Pt(b, 0.5f, 0.5f), b.Width * 0.44f, b.Height * 0.42f, 12, 11);
  foreach (var pt in left) Ck.Dot(g, Ink(p), pt, 2);
  var rest = right.ToList();
  // The chain starts at the leftmost point; ties go to the earliest point in the list, since
  // OrderBy keeps order among equals.
  var cur = rest.OrderBy(q => q.X).First();
  var chain = new List<PointF> { cur };
  rest.Remove(cur);
  while (rest.Count > 0) {
   cur = rest.OrderBy(q => Math.Pow(q.X - cur.X, 2) + Math.Pow(q.Y - cur.Y, 2)).First();
   rest.Remove(cur);
   chain.Add(cur);
  }
  Ck.Poly(g, Ac, 1.3f, chain);
  foreach (var pt in right) Ck.Dot(g, Ink(p), pt, 2);
 }

 /// <summary>
 /// Shows a rounded rectangle and, in panel b, three offsets of it spaced 7 px apart.
 /// </summary>
 private static void Ripple(Graphics g, RectangleF r, Palette p) {
  RectangleF a, b;
  Ck.Halves(g, r, p, T("1 本の閉じた線", "one closed curve"), T("等間隔のオフセット", "evenly spaced offsets"), out a, out b);
  // Both panels take their size from panel b's height, so the two shapes match.
  float w0 = b.Height * 0.5f, h0 = b.Height * 0.2f;
  void RR(RectangleF h, Color e, float w, float f) {
   Ck.Poly(g, e, w, RoundRect(Pt(h, 0.5f, 0.5f), w0 + f, h0 + f, 6 + f), true);
  }
  RR(a, Ink(p), 1.3f, 0);
  RR(b, Ink(p), 1.3f, 0);
  // Each offset grows half-width, half-height and corner radius by the same amount, which keeps
  // the spacing even around corners.
  for (int i = 1; i <= 3; i++) RR(b, Ac, 1.3f, i * 7);
 }

 /// <summary>
 /// Builds a closed-ready rounded rectangle of 28 points: four corner arcs of 7 points each from 0°
 /// to 90° in 15° steps.
 /// </summary>
 private static List<PointF> RoundRect(PointF c, float hw, float hh, float rad) {
  var outline = new List<PointF>();
  // Corner centres sit at ±(hw − rad), ±(hh − rad); each arc ends where the next edge starts, so
  // straight sides come from joining consecutive arcs.
  foreach (var c0 in new[] { (hw - rad, hh - rad, 0.0), (-(hw - rad), hh - rad, 90.0), (-(hw - rad), -(hh - rad), 180.0), (hw - rad, -(hh - rad), 270.0) })
   for (int i = 0; i <= 6; i++) {
    double an = (c0.Item3 + 15 * i) * Math.PI / 180;
    outline.Add(P2(c.X + c0.Item1 + rad * (float)Math.Cos(an), c.Y + c0.Item2 + rad * (float)Math.Sin(an)));
   }
  return outline;
 }
}
}
