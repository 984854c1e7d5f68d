using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Obvitix.Tools.Rhino {

public sealed class QuickSideTabs : Drawable {
  public const int W = 224;
  const float Top = 6, Inset = 6, GH = 30, RH = 24, TH = 20, Gap = 2, Pad = 6, R = 5, Bar = 4, BarZone = 10;

  readonly Palette pal;
  public sealed class Genre {
    public string Label;
    public readonly List<int> Pages = new List<int>();
    public readonly List<string> Names = new List<string>();
    public readonly List<string> Cats = new List<string>();
    public readonly List<(int Row, string Text)> Tiers = new List<(int, string)>();
  }
  Genre[] genres = new Genre[0];
  int open = -1, selected = -1, hoverGenre = -1, hoverPage = -1;

  // Tab animation: per-genre 0..1; only two ever change.
  float[] grow = new float[0];
  int anchor = -1;
  float anchorY;
  readonly List<(RectangleF r, int k, int i)> hits = new List<(RectangleF, int, int)>();

  // Page names that use another page's icon.
  static readonly Dictionary<string, string> IconAlias =
    new Dictionary<string, string> {{ "Move", "MoveX" }};

  // ---- Drawn-icon cache (see Icons.cs) ------------------------------
  // Every page icon, decoded once per (name, size).
  const float IconSize = 16;
  // Per icon: every delivered size, ascending. Delivery sizes per page
  // vary by up to 2 px, so an exact-size key would miss on most rows.
  static Dictionary<string, System.Collections.Generic.SortedDictionary<int, string[]>> iconData;
  // The size a request resolves to is the smallest delivered size at or
  // above the drawn size, else the largest one.
  Bitmap Icon(string name, float scale) {
    if (string.IsNullOrEmpty(name)) return null;
    if (iconData == null) {
      var d = new Dictionary<string, System.Collections.Generic.SortedDictionary<int, string[]>>();
      try {
        foreach (var e in IconData.Png)
          if (e.Length >= 4 && int.TryParse(e[1], out var size)) {
            if (!d.TryGetValue(e[0], out var sizes)) d[e[0]] = sizes =
              new System.Collections.Generic.SortedDictionary<int, string[]>();
            sizes[size] = e;
          }
      } catch (Exception) {} // no icons: every row falls back to its text
      // Assigned even when empty or partly filled, so a throw while reading the table is not
      // retried on every paint.
      iconData = d;
    }
    // Alias goes through here, not through IconAlias at the call sites.
    var src = IconAlias.TryGetValue(name, out var alt) ? alt : name;
    if (!iconData.TryGetValue(src, out var all) || all.Count == 0) return null;
    // Pick by what we will DRAW (16 px * scale), not the view's logical
    // size.
    int want = (int)Math.Round(IconSize * scale);
    int best = 0;
    // Keys are ascending, so this stops at the first size at or above want; if none reaches it,
    // best ends on the largest. Example: sizes 16, 20, 24 and want 18 give 20; want 30 gives 24.
    foreach (int sz in all.Keys) { best = sz; if (sz >= want) break; }
    // The cache key uses the requested name, not the alias, so an aliased name decodes its own
    // copy of the shared icon.
    var key = name + "@" + best;
    if (icons.TryGetValue(key, out var hit)) return hit;
    hit = null;
    try {
      var e = all[best];
      // Column 3 holds the dark-theme image and column 2 the light one; entries with fewer than
      // four columns were dropped above.
      using (var ms = new System.IO.MemoryStream(Convert.FromBase64String(pal.Dark ? e[3] : e[2])))
        hit = new Bitmap(ms); // native-resolution copy, drawn unscaled
    } catch (Exception) { hit = null; }
    // A failed decode is cached as null too, so a bad entry is decoded once and not retried on
    // every paint.
    icons[key] = hit;
    return hit;
  }
  float PixelScale() {
    try {
      // ParentWindow.Screen is live; a bad scale here blanks the tabs.
      float ls = ParentWindow?.Screen?.LogicalPixelSize ?? Screen.PrimaryScreen.LogicalPixelSize;
      // Only scales strictly between 0.5 and 8 are used; anything else, or a throw, falls back to
      // 1.
      return ls > 0.5f && ls < 8f ? ls : 1;
    } catch (Exception) { return 1; }
  }
  /// <summary>
  /// Rounds to a whole physical pixel, then back to logical units. Example: v = 10.3 at scale 1.5
  /// gives round(15.45) = 15, so 10.
  /// </summary>
  static float Snap(float v, float scale) => (float)Math.Round(v * scale) / scale;
  readonly Dictionary<string, Bitmap> icons = new Dictionary<string, Bitmap>();

  readonly Font font = SystemFonts.Default();
  readonly Font bold = SystemFonts.Bold();
  readonly Font small = SystemFonts.Default(SystemFonts.Default().Size - 1);

  public event Action<int, int> Picked;

  public QuickSideTabs(Palette pal) {
    this.pal = pal;
    Width = W;
    CanFocus = true;
    // The Eto thread is not Rhino's (same as the flyout), and an illegal
    // cross-thread, native GDI+ call here freezes Rhino rather than
    // throwing - so guard every event, not only the public entry points.
    Paint += (o, e) => Guard(() => Draw(e.Graphics));
    MouseDown += (o, e) => Guard(() => { this.Focus(); Down(e.Location); e.Handled = true; });
    MouseUp += (o, e) => Guard(() => { dragging = false; }); // Picked is by value
    MouseMove += (o, e) => Guard(() => Move(e.Location, e.Buttons));
    MouseLeave += (o, e) => Guard(() => { hoverGenre = hoverPage = -1; Invalidate(); });
    // Wheel deltas are in notches; one notch moves 60 logical units, and wheel-down scrolls the
    // content up.
    MouseWheel += (o, e) => Guard(() => { Scroll(-(e.Delta.Height + e.Delta.Width) * 60); e.Handled = true; });
    KeyDown += (o, e) => Guard(() => Key(e));
    // A new size voids any held offset, so Clamp runs again and the selected page is brought back
    // into view.
    SizeChanged += (o, e) => Guard(() => { ensure = true; loose = false; Invalidate(); });
    UnLoad += (o, e) => { try { if (anim != null) anim.Stop(); } catch {} };
  }

  public void SetGenres(Genre[] g) {
    genres = g ?? new Genre[0];
    // An open index that no longer exists after a shrink would index past grow and genres.
    if (open >= genres.Length) open = -1;
    // Animation state is reset: every block jumps straight to its end state, with only the open
    // one grown.
    grow = new float[genres.Length];
    if (open >= 0) grow[open] = 1f;
    Invalidate();
  }

  /// Raw open state: selection can lag what a gap calls open. Show on it.
  public void Show(int k, int i) {
    // Nothing changed, so no animation is started and the scroll position is kept.
    if (k == open && i == selected) return;
    // hits is empty until the first paint, so the first Show takes the branch without animation.
    if (k != open && hits.Count > 0) {
      // Animate from where we are: keep the leaving tab where it is on
      // screen, switch, and scroll only if the two bodies lose
      // co-presence. The expanded total is cached from last paint.
      Hold(k >= 0 ? k : open); // k=-1: the tab we are closing holds
      open = k; Animate();
    } else {
      // With no animation, ensure makes the next paint scroll the selected page into view.
      open = k; ensure = true; // fresh: never been laid out
      for (int n = 0; n < grow.Length; n++) grow[n] = n == open ? 1 : 0;
    }
    selected = i; Invalidate();
  }

  /// Remembers where tab k's header is on screen, so the animation keeps it there.
  void Hold(int k) {
    anchor = -1;
    foreach (var (r, gk, i) in hits)
      if (gk == k && i < 0) { anchor = k; anchorY = r.Y; return; }
  }

  UITimer anim;
  DateTime animLast;
  const double AnimSec = 0.12;
  void Animate() {
    animLast = DateTime.Now;
    if (anim == null) {
      // A 120 Hz tick; each step advances by real elapsed time, so a late tick does not slow the
      // animation.
      anim = new UITimer { Interval = 1d / 120 };
      // Unguarded this timer ticks forever on a throw: frozen Rhino.
      anim.Elapsed += (o, e) => { try { Step(); } catch (Exception ex) { try { anim.Stop(); } catch {} anchor = -1; RhinoApp.WriteLine("QuickSideTabs: " + ex.Message); } };
    }
    anim.Start();
  }
  void Step() {
    var now = DateTime.Now;
    // Fraction of the full 0..1 travel covered since the last tick. Example: 0.03 s at AnimSec
    // 0.12 gives 0.25.
    float step = (float)((now - animLast).TotalSeconds / AnimSec);
    animLast = now;
    bool active = false;
    for (int k = 0; k < grow.Length; k++) {
      float to = k == open ? 1f : 0;
      // Blocks already at their target are skipped, so only the opening and closing blocks move.
      if (grow[k] == to) continue;
      grow[k] = to > grow[k] ? Math.Min(to, grow[k] + step) : Math.Max(to, grow[k] - step);
      active |= grow[k] != to;
    }
    // Once every block has arrived, the hold is released and later paints clamp the offset again.
    if (!active) { anim.Stop(); anchor = -1; loose = false; }
    Invalidate();
  }

  // ---- Scroll ---------------------------------------------------------

  float offset;               // content y - offset
  bool ensure;                // bring `selected` into view on next paint
  bool dragging;              // scroll-bar thumb drag
  float dragY0, dragOff0;

  /// whether a scroll range is showing
  bool Overflow { get { return total > Height; } }

  void Clamp() {
    // The offset range is 0 to total - Height; content shorter than the panel pins it at 0.
    offset = Math.Max(0, Math.Min(Math.Max(0, total - Height), offset));
  }

  void Scroll(float by) {
    loose = false;
    if (!Overflow) { Clamp(); Invalidate(); return; }
    offset += by; Clamp(); Invalidate();
  }

  /// Shell color blended toward `t`; t=0 is the shell itself.
  static Color Mix(Color a, Color b, float t) {
    // Alpha is not passed, so the result is always opaque.
    return Color.FromArgb((int)(a.Rb + (b.Rb - a.Rb) * t), (int)(a.Gb + (b.Gb - a.Gb) * t),
                          (int)(a.Bb + (b.Bb - a.Bb) * t));
  }

  /// Eased 0..1 openness of a genre block.
  float Grown(int k) {
    // A genre index past grow, which is possible before SetGenres sizes it, falls back to fully
    // open or closed.
    float t = k < grow.Length ? grow[k] : k == open ? 1 : 0;
    // Smoothstep: 0 and 1 stay fixed, and 0.5 stays 0.5; 0.25 eases to 0.156.
    return t * t * (3 - 2 * t); // ease in/out
  }

  /// Height of one genre block at its current openness.
  float BlockH(int k) => genres[k].Pages.Count > 0 ? GH + (ListH(genres[k]) + 6) * Grown(k) : GH;

  static float ListH(Genre gn) => gn.Pages.Count * RH + gn.Tiers.Count * TH;

  /// Padding plus a tier strip for every boundary at or above r.
  static float RowY(Genre gn, int r) {
    int tiers = 0;
    foreach (var t in gn.Tiers) if (t.Row <= r) tiers++;
    return GH + r * RH + tiers * TH;
  }

  /// This pass's total content height, cached by Draw for Show.
  float total = 0;

  void Draw(Graphics g) {
    float w = Width, h = Height;
    g.AntiAlias = true;
    g.FillRectangle(pal.Bg, 0, 0, w, h); // the window's own color, both themes

    // Total content height.
    total = Top;
    // Gap goes only between blocks, so n blocks add n - 1 gaps.
    for (int gi = 0; gi < genres.Length; gi++) total += BlockH(gi) + (gi > 0 ? Gap : 0);
    total += Top;

    // Scroll first, so hit rectangles and the thumb share one coordinate
    // frame. Tabs track their own block and its opener; everything else
    // is just enough to show them.
    // While animating, `anchor` keeps the held tab where the mouse left it.
    if (anchor >= 0 && anchor < genres.Length) {
      float y = Top;
      for (int k = 0; k < anchor; k++) y += BlockH(k) + Gap;
      // Puts the held header at the screen y it had when the hold began, whatever the blocks above
      // it do meanwhile.
      offset = y - anchorY;
      if (anchor == open) { // never scroll the opened body away
        float bot = y + BlockH(open) + Top;
        // When the growing body would run past the bottom, it is scrolled up, but never past the
        // point that would push its header above Top.
        if (bot > offset + h) offset = Math.Min(bot - h, y - Top);
      }
      offset = Math.Max(0, offset);
      // Clamp would otherwise pull offset back inside a total that is changing mid-animation and
      // make the held tab jump.
      loose = true; // ours and exact: Clamp must not move it
    } else if (ensure && open >= 0 && open < genres.Length) {
      // Any number of pages. A body taller than the panel cannot follow the
      // page onto a screen, so the tab stays on top and the body scrolls
      // through its pages instead - moving past the tab once a page would
      // be to hunt for an isolated row in a list that has no per-row labels
      // here. When the body fits, the whole of it is brought in, so the
      // tab, its body, and `selected` are all on screen.
      float y = Top;
      for (int k = 0; k < open; k++) y += BlockH(k) + Gap;
      float bh = BlockH(open);
      if (bh <= h - Top * 2) {
        // Block top first; bottom only if that would clip a page they came from.
        if (y - Top < offset) offset = y - Top;
        else if (y + bh + Top > offset + h) offset = y + bh + Top - h;
      } else {
        int i = genres[open].Pages.IndexOf(selected);
        // If selected is not on this block, only the header is brought into view.
        float a = i < 0 ? y : y + RowY(genres[open], i), b = i < 0 ? y + GH : a + RH;
        if (a - Top < offset) offset = a - Top;
        else if (b + Top > offset + h) offset = b + Top - h;
      }
    }
    ensure = false;
    if (!loose) Clamp();

    // The scroll bar takes its width out of the body, never the strip:
    // `brSel` hangs close to the body's own right edge to hold the scroll
    // bar clear of it, and `e` is where the info row's right-aligned text
    // ends.
    bool scrolls = Overflow;
    float right = w - 0.5f, brSel = w - (scrolls ? BarZone : 0) - 8, e = brSel;
    // Blocks cover the window edge to edge. Each tab is its own body,
    // seen THROUGH the gripper gap; the only divider between them is the
    // gripper's own boundary-color hairline.
    Color tabClosed = pal.Dark ? Mix(pal.Bg, Colors.Black, 0.22f) : Mix(pal.Bg, Colors.Black, 0.075f);
    Color tabHover = Mix(tabClosed, pal.Bg, 0.5f), tabSub = Mix(pal.Text, pal.Bg, pal.Dark ? 0.35f : 0.3f);
    Color rowHover = Mix(pal.Bg, pal.Pick, 0.45f); // pages: blend toward the pick color's hue
    Color divider = Mix(pal.Line, pal.Bg, 0.5f);
    hits.Clear();
    float ay = float.NaN, az = float.NaN; // where the accented tab's sides run

    // The strip paints flush to the window's own edges, so its tabs and the
    // gripper boundaries hug them too.
    float bl = 6.5f;
    // Pixel-align hairlines, as the flyout does: at fractional DIP
    // positions two directions straddle pixel rows and the crossings glow.
    float scale = PixelScale(); // icons resize under the current screen scale
    using (var line = new Pen(pal.Line, 1)) {
      float y = Top - offset;
      for (int k = 0; k < genres.Length; k++) {
        if (k > 0) y += Gap; // a gap, not a line: line and accent shape must not collide
        var gn = genres[k];
        bool accent = k == open;
        float sh = BlockH(k);
        // Floor plus 0.5 centers the 1 px hairline on a pixel row, so it stays sharp.
        float bt = (float)Math.Floor(y) + 0.5f, bb = bt + sh - 1;

        // Header hit first, so the icon drawn over its left edge by a
        // shape inward of it stays clickable.
        hits.Add((new RectangleF(Inset, y, w - Inset, GH), k, -1));
        // Blocks fully off-screen still add hits and advance y, but nothing is drawn for them.
        if (y + sh >= 0 && y <= h) {
        // The open tab's path runs past the right edge, so its top and bottom hairlines meet the
        // window edge and the right side stays open.
        using (var tab = Tab(bl, accent ? (float)w + 1 : right, bt, bb)) {
          g.FillPath(accent ? pal.Bg : k == hoverGenre && hoverPage < 0 ? tabHover : tabClosed, tab);
          g.DrawPath(line, tab);
        }

        // Accent drawn inward of the tab's own shape: the shape takes
        // its colors from the hairline(s) over itself, and an opened
        // tab is the same shape as a closed one - accent stroked over
        // it draws its curves over those hairlines too.
        if (accent) {
          using (var keys = new Pen(Theme.Accent, 2) { LineCap = PenLineCap.Round,
                                                       LineJoin = PenLineJoin.Round })
          using (var p = new GraphicsPath()) {
            p.AddArc(bl, bt, BarZone, BarZone, 270, -90);
            p.AddLine(bl, bt + 5, bl, bb - 5);
            p.AddArc(bl, bb - BarZone, BarZone, BarZone, 180, -90);
            g.DrawPath(keys, p);
            // Ends fade out: two short runs in from the sides.
            float run = bl + 5, len = Math.Max(4, Math.Min(15, (w - run) * 0.35f));
            Color clear = Theme.Accent; clear.A = 0;
            using (var fade = new LinearGradientBrush(Theme.Accent, clear,
                                                      new PointF(run, 0), new PointF(run + len, 0))) {
              g.FillRectangle(fade, run, bt - 1, len, 2);
              g.FillRectangle(fade, run, bb - 1, len, 2);
            }
            ay = bt; az = bb;
          }
        }

        float cy = y + GH / 2;
        if (gn.Pages.Count > 0) {
          // Small chevron carries openness; the table, not the position, says it.
          using (var sign = new Pen(accent ? pal.Text : tabSub, 1.4f)) {
            float sx = bl + 13, half = 3.5f;
            if (accent) { // down arrow
              g.DrawLine(sign, sx - half, cy - half / 2, sx, cy + half / 2);
              g.DrawLine(sign, sx, cy + half / 2, sx + half, cy - half / 2);
            } else {
              g.DrawLine(sign, sx - half / 2, cy - half, sx + half / 2, cy);
              g.DrawLine(sign, sx + half / 2, cy, sx - half / 2, cy + half);
            }
          }
        }

        // Page count, count only and right of it; the text is the page's name.
        string n = gn.Pages.Count > 0 ? gn.Pages.Count.ToString() : "";
        var ns = g.MeasureString(font, n);
        float br = brSel - ns.Width;
        g.DrawText(font, Mix(tabSub, pal.Bg, 0.25f), br, cy - ns.Height / 2, n);

        // The tab's own name; only the open one is bold.
        var fn = accent ? bold : font;
        var cs = g.MeasureString(fn, gn.Label ?? "");
        g.SaveTransform();
        // Labels are clipped to stop 6 units short of the count; Math.Max keeps the width at least
        // 1 on a narrow panel.
        g.SetClip(new RectangleF(bl + RH, y, Math.Max(1, br - 6 - (bl + RH)), GH));
        g.DrawText(fn, accent ? pal.Text : tabSub, bl + RH, cy - cs.Height / 2, gn.Label ?? "");
        g.ResetClip();
        g.RestoreTransform();

        // The rows are labeled by tier and nothing below them speaks for
        // the whole block, so the bottom stroke must follow the animation:
        // a fixed bottom reads as the block's end while it is still opening.
        if (gn.Pages.Count > 0 && Grown(k) > 0) {
          // Clip to the grown area only: rows, rules, and category labels
          // past the block's animated bottom would otherwise draw into the
          // next block.
          var vis = new RectangleF(0, y + GH - 1, w, Math.Max(1, sh - GH + 1));
          g.SetClip(vis);
          using (var rule = new Pen(divider, 1))
            g.DrawLine(rule, bl + BarZone, bt + GH - 1, e, bt + GH - 1);

          // Tier separators: the tier's label, then a divider-colored rule
          // from its end to the body's right edge.
          foreach (var t in gn.Tiers) {
            // RowY includes the strip for this tier, so subtracting TH gives the strip's own top.
            float ty = y + RowY(gn, t.Row) - TH;
            if (ty + TH < 0 || ty > h) continue; // off-window
            Color ct = Mix(tabSub, pal.Bg, 0.2f);
            var ts = g.MeasureString(small, t.Text ?? "");
            float tyy = ty + (TH - ts.Height) / 2 + 2; // optically centered on the rule below, not the strip
            g.DrawText(small, ct, bl + 13, tyy, t.Text ?? "");
            float rs = bl + 13 + ts.Width + 6, ry = (float)Math.Floor(tyy + ts.Height / 2) + 0.5f;
            if (rs < e) using (var rule = new Pen(divider, 1)) g.DrawLine(rule, rs, ry, e, ry);
          }

          for (int i = 0; i < gn.Pages.Count; i++) {
            float iy = y + RowY(gn, i);
            int p = gn.Pages[i];
            // The hit rectangle stays at the row's ideal spot: the screen
            // scale only changes how icons at a point are MIXED, never
            // where they fall, and clicks should match the ideal layout.
            if (iy + RH <= y + sh) hits.Add((new RectangleF(Inset, iy, w - Inset, RH), k, p));
            if (iy + RH < 0 || iy > h) continue;
            // Tint bar: selected fills the band with an accent edge; hover fills it plain.
            var band = new RectangleF(bl + 8, iy + 1, e + 4 - (bl + 8), RH - 2);
            if (p == selected) {
              g.FillRectangle(pal.Pick, band);
              g.FillRectangle(Theme.Accent, band.X, band.Y, 3, band.Height);
            } else if (p == hoverPage) g.FillRectangle(rowHover, band);
            // Names and Cats may be shorter than Pages; missing entries draw as empty text.
            string txt = i < gn.Names.Count ? gn.Names[i] ?? "" : "";
            string cat = i < gn.Cats.Count ? gn.Cats[i] ?? "" : "";

            var ms = g.MeasureString(font, txt);
            // Table icon at its canonical size, when one exists; left
            // inset matches the tier labels and the text starts a fixed
            // gap past where the column ends.
            var ico = Icon(txt, scale);
            if (ico != null) {
              var interp = g.ImageInterpolation;
              g.ImageInterpolation = ImageInterpolation.None;
              // Pixel-snap the draw origin: snapped to a physical pixel,
              // a draw of matching size is a 1:1 passthrough.
              g.DrawImage(ico, Snap(bl + 13, scale), Snap(iy + 4, scale), IconSize, IconSize);
              g.ImageInterpolation = interp;
            }
            float tx = bl + 35;
            var tg = new RectangleF(tx, iy, Math.Max(1, e - tx), RH);
            g.SaveTransform();
            // Intersected with vis, so row text also stays inside the block's animated bottom.
            g.SetClip(RectangleF.Intersect(tg, vis));
            g.DrawText(font, pal.Text, tx, iy + (RH - ms.Height) / 2, txt);
            if (cat.Length > 0)
              g.DrawText(font, p == selected ? Mix(pal.Text, pal.Pick, 0.35f) : tabSub,
                         tx + ms.Width + 8, iy + (RH - ms.Height) / 2, cat);
            // Restores the block clip for the next row instead of clearing it.
            g.SetClip(vis);
            g.RestoreTransform();
          }
          g.ResetClip();
        }
        }
        y += sh;
      }
    }

    // Window edge: a hairline down the right side, broken where the
    // opened tab runs out to the edge.
    using (var line = new Pen(pal.Line, 1)) {
      g.AntiAlias = false; // axis-aligned: blurring it is the visible artifact
      float rx = w - 1; // hairline's center, as the block edges above are drawn
      // ay is NaN only when no tab is open on screen, and then the hairline is drawn unbroken.
      if (float.IsNaN(ay)) g.DrawLine(line, rx, 0, rx, h);
      else {
        if (ay > 0) g.DrawLine(line, rx, 0, rx, ay);
        if (az < h) g.DrawLine(line, rx, az, rx, h);
      }
      g.AntiAlias = true;
    }

    // Scroll-bar thumb over the right strip. Painted last, over everything
    // it overlaps. Dragging identifies it by darkening alone.
    if (scrolls) {
      var th = Thumb();
      // The thumb is darker while dragged.
      Color bar = Mix(pal.Faint, pal.Bg, dragging ? 0.05f : 0.4f);
      using (var path = Round(th, 2)) g.FillPath(bar, path);
    }
  }

  static GraphicsPath Tab(float l, float r, float top, float bottom) {
    // One path with everything on it: the accent stroke traces two straight
    // runs joined by curves, and the two hairlines must be that very same
    // shape, not a rectangle's side and top. The hairlines' junction arc
    // is therefore the ACCENT's own curve, shared by construction.
    var p = new GraphicsPath();
    p.AddLine(r, bottom, l + R, bottom);          // hairline, clear of the strip
    p.AddArc(l, bottom - BarZone, BarZone, BarZone, 90, 90);     // accent S2
    p.AddLine(l, bottom - R, l, top + R);         // accent S1
    p.AddArc(l, top, BarZone, BarZone, 180, 90);
    p.AddLine(l + R, top, r, top);                // hairline, clear of the strip
    return p;
  }

  static GraphicsPath Round(RectangleF b, float rad) {
    var p = new GraphicsPath();
    // Too short for two end caps, so a plain rectangle is used.
    if (b.Height < rad * 2) { p.AddRectangle(b); return p; }
    p.AddArc(b.X, b.Y, rad * 2, rad * 2, 180, 180);
    p.AddLine(b.Right, b.Y + rad, b.Right, b.Bottom - rad);
    p.AddArc(b.X, b.Bottom - rad * 2, rad * 2, rad * 2, 0, 180);
    p.CloseFigure();
    return p;
  }

  bool InBar(PointF p) { return Overflow && p.X >= Width - BarZone; }

  (int k, int i) At(PointF p) {
    foreach (var (r, k, i) in hits) if (r.Contains(p)) return (k, i);
    return (-1, -1);
  }

  void Down(PointF p) {
    if (InBar(p)) {
      var t = Thumb();
      if (p.Y >= t.Y && p.Y <= t.Bottom) { // drag the thumb
        dragging = true; dragY0 = p.Y; dragOff0 = offset; Invalidate();
      } else              Scroll(p.Y < t.Y ? -Height * 0.9f : Height * 0.9f); // page
      return;
    }
    var (k, i) = At(p);
    if (k < 0) return;
    if (i < 0) {
      // Tab: open this block. The one that was open closes on its own.
      if (k != open) { Picked?.Invoke(k, -1); return; }
      // Close holds the label still, as opening does.
      if (genres[k].Pages.Count > 0) { Hold(k); open = -1; Animate(); Invalidate(); }
    } else if (i != selected) {
      Picked?.Invoke(k, i);
    }
  }

  void Move(PointF p, MouseButtons b) {
    if (dragging) {
      // The button was let go outside the control, where MouseUp never arrived, so the drag ends
      // here.
      if ((b & MouseButtons.Primary) == 0) { dragging = false; Invalidate(); return; }
      var t = Thumb();
      // The thumb travel is the panel height less the thumb and its 2 px insets; the minimum of 1
      // avoids dividing by zero.
      float track = Math.Max(1, Height - (t.Height + 4));
      // The thumb's movement is scaled to the content range. Example: range 600 over a 300 track
      // gives 2 units of content per pixel.
      offset = dragOff0 + (p.Y - dragY0) * Math.Max(0, total - Height) / track;
      Clamp(); Invalidate(); return;
    }
    // Over the scroll-bar zone no row is hovered.
    var (k, i) = InBar(p) ? (-1, -1) : At(p);
    if (k == hoverGenre && i == hoverPage) return;
    hoverGenre = k; hoverPage = i; Invalidate();
  }

  /// Keyboard page stepping, as the Plugins side tabs have: once opened, the
  /// arrow keys walk this block's list, then continue onto the next and
  /// previous blocks. Handled directly - an open tab is an active body, not a
  /// menu, so Eto's keyboard-activatable check (which is also buggy across
  /// Rhino's control hierarchy) does not come into it.
  void Key(KeyEventArgs e) {
    int dir = e.Key == Keys.Up ? -1 : e.Key == Keys.Down ? 1 : 0;
    if (dir == 0 || open < 0 || open >= genres.Length) return;
    e.Handled = true;
    var gn = genres[open];
    // When selected is not in this block, IndexOf gives -1, so Down selects the first page and Up
    // falls through to the blocks above.
    int seat = gn.Pages.IndexOf(selected) + dir;
    if (seat >= 0 && seat < gn.Pages.Count) {
      Picked?.Invoke(open, gn.Pages[seat]);
    } else {
      // Blocks with no pages are skipped; past the first or last block the key is still taken but
      // nothing happens.
      for (int k = open + dir; k >= 0 && k < genres.Length; k += dir) {
        var nx = genres[k];
        if (nx.Pages.Count == 0) continue;
        Picked?.Invoke(k, dir > 0 ? nx.Pages[0] : nx.Pages[nx.Pages.Count - 1]);
        return;
      }
    }
  }

  /// Set while the held tab's position decides `offset`; Clamp is skipped then.
  bool loose;

  RectangleF Thumb() {
    // The thumb is at least one row tall and proportional to how much of the content fits.
    // Example: h 300, total 900 gives 100.
    float h = Height, thumb = Math.Max(RH, h * h / Math.Max(1, total)),
          top = (h - thumb) * (total > h ? offset / (total - h) : 0);
    return new RectangleF(Width - BarZone + 3 - 1, top + 2, 4, thumb - 4);
  }
  // Guarded entry points only: everything else here is Eto Drawable API.
  static void Guard(Action a) {
    try { a(); } catch (Exception ex) { RhinoApp.WriteLine("QuickSettings tabs: " + ex.Message); }
  }
}// /QuickSideTabs

/* The same shell as the floating window: one background, one outer frame, no
 * panel of its own. The strip must read as the SAME window in both placements,
 * so flyout and side draw from one shell rather than restating it. */
public sealed class QuickSideFrame : Drawable {
  public QuickSideFrame(Palette pal, Control content) {
    Content = content;
    Padding = new Padding(12, 10, 10, 10);
    Paint += (o, e) => { try {
      var g = e.Graphics; float w = Width, h = Height;
      g.FillRectangle(pal.Bg, 0, 0, w, h);
      using (var line = new Pen(pal.Line, 1)) {
        g.DrawLine(line, 0, 0, w - 1, 0);
        g.DrawLine(line, w - 1, 0, w - 1, h - 1);
        g.DrawLine(line, 0, h - 1, w - 1, h - 1);
      }
    } catch (Exception ex) { RhinoApp.WriteLine("QuickSettings frame: " + ex.Message); } };
  }
}
} // namespace
