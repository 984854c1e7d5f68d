/*
 * Recolors picked objects along a gradient between the two colors held in the fade settings. The
 * run picks objects and groups them into units. It then loops on a command-line prompt, writing
 * back and saving the color and field options on every pass; Enter ends the loop and applies.
 * Field.Read gets the unit centers and a per-unit measure callback and gives one value per unit.
 * Each value blends the start and end colors channel by channel, and units whose value is NaN keep
 * their color.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino {
  // Picked objects fade from the start color to the end color along the
  // attractor field. They keep their own geometry: this only changes the color.
  [System.Runtime.InteropServices.Guid("ccd674ab-5500-4b18-84d6-23da044bcb48")]
  public sealed class FadeCommand : Command {
    public override string EnglishName { get { return "Fade"; } }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
      if (!Trial.Allow(doc)) return Result.Cancel;
      var s = FadeSettings.Current;
      RhinoObject[] picked = Mover.Pick(Lang.T("フェードするオブジェクトを選択", "Objects to fade"), false, out GetResult res, EnglishName, mode);
      if (picked == null) return Result.Cancel;

      // When no unit can be formed, the run ends with Nothing before any prompt is shown.
      var units = RandomCore.Units(doc, picked);
      if (units.Count == 0) {
        RhinoApp.WriteLine(Lang.T("Fade: 使えるものが選ばれていない", "Fade: nothing usable picked"));
        return Result.Nothing;
      }

      GetResult r;
      while (true) {
        // The prompt and both color options are rebuilt on each pass, so they start from the
        // values saved on the previous pass.
        var go = new GetOption();
        go.SetCommandPrompt(Lang.T("Fade (Enter で適用)", "Fade (Enter applies)"));
        go.AcceptNothing(true);
        var sc = new OptionColor(Color.FromArgb(s.StartColor));
        var ec = new OptionColor(Color.FromArgb(s.EndColor));
        go.AddOptionColor("Start", ref sc);
        go.AddOptionColor("End", ref ec);

        var fo = new FieldOptions(s, true);
        fo.Add(go);
        SettingsOption.Add(go);

        // The chosen colors are copied back, cleaned and saved whatever Get returned, so edits
        // made just before a cancel are kept.
        r = go.Get();
        s.StartColor = sc.CurrentValue.ToArgb();
        s.EndColor = ec.CurrentValue.ToArgb();
        fo.Handle(go, r);
        s.Clean();
        s.Save();

        // Only an option click loops again. Enter (Nothing) falls through to apply, and any other
        // result cancels just below.
        if (r != GetResult.Option) break;
        SettingsOption.Picked(go, EnglishName, mode);
      }
      if (r != GetResult.Nothing) return Result.Cancel;

      string src = s.SourceName();
      // The callback gets a unit index and measures all of that unit's objects together, so a
      // multi-object unit yields one summed value.
      var v = Field.Read(doc, "Fade", s,
        units.Select(u => u.Center).ToList(),
        i => Measure(units[i].Objects, src));
      if (v == null) return Result.Cancel;

      Color a = Color.FromArgb(s.StartColor);
      Color b = Color.FromArgb(s.EndColor);
      var changed = new List<Guid>();
      int skipped = 0;

      // Redraw is off while objects are modified. The finally block turns it back on and selects
      // the recolored objects even if a modification throws.
      doc.Views.RedrawEnabled = false;
      try {
        for (int i = 0; i < units.Count; i++) {
          if (double.IsNaN(v[i])) { skipped++; continue; }		// no volume / area / length
          // Each channel is blended by the unit's value and clamped to 0–255, because
          // Color.FromArgb throws on channel values outside that range.
          Color c = Color.FromArgb(
            Clamp(FieldCore.Channel(a.R, b.R, v[i])),
            Clamp(FieldCore.Channel(a.G, b.G, v[i])),
            Clamp(FieldCore.Channel(a.B, b.B, v[i])));
          foreach (RhinoObject o in units[i].Objects) {
            // The attributes are duplicated, edited and written back. Setting the color source to
            // object makes the new color show instead of a layer color. Only objects whose
            // modification succeeds are counted and later reselected.
            ObjectAttributes att = o.Attributes.Duplicate();
            att.ObjectColor = c;
            att.ColorSource = ObjectColorSource.ColorFromObject;
            if (doc.Objects.ModifyAttributes(o, att, true)) changed.Add(o.Id);
          }
        }
      }
      finally {
        doc.Objects.UnselectAll();
        doc.Objects.Select(changed);
        doc.Views.RedrawEnabled = true;
        doc.Views.Redraw();
      }

      RhinoApp.WriteLine(string.Format(Lang.T(
        "Fade: {0} 個に色付け、{1}{2}",
        "Fade: {0} object(s) colored, {1}{2}"),
        changed.Count, Field.Label(s),
        skipped > 0 ? string.Format(Lang.T("、{1} のない {0} 個はそのまま", ", {0} piece(s) without {1} left alone"), skipped, src) : ""));
      // Success needs at least one recolored object; if every unit is skipped or every
      // modification fails, the result is Nothing.
      return changed.Count > 0 ? Result.Success : Result.Nothing;
    }

    /// <summary>
    /// For example, 300 becomes 255 and -12 becomes 0.
    /// </summary>
    static int Clamp(int v) { return Math.Max(0, Math.Min(255, v)); }

    // Length of the curves, area of the surfaces, meshes, hatches and closed planar
    // curves, volume of the solids, summed over the object's parts so a multi-part unit
    // counts once. NaN when no part has the measure, which leaves the unit alone.
    static double Measure(RhinoObject[] objs, string what) {
      double total = 0;
      bool any = false;
      foreach (RhinoObject o in objs) {
        double m = One(o.Geometry, what);
        // NaN, zero, negative and infinite measures are left out of the sum. For example, parts
        // measuring 2.0 and NaN give 2.0, and parts that are all NaN give NaN.
        if (m > 0 && !double.IsInfinity(m)) { total += m; any = true; }
      }
      return any ? total : double.NaN;
    }

    static double One(GeometryBase src, string what) {
      try {
        GeometryBase g = src;
        // Extrusions and SubDs are turned into Breps first so that the area and volume cases,
        // which test only for Brep and Mesh, can measure them.
        if (g is Extrusion x) g = x.ToBrep(true);
        if (g is SubD d) g = d.ToBrep(SubDToBrepOptions.Default);

        switch (what) {
          case "Length": {
            var c = g as Curve;
            return c == null ? double.NaN : c.GetLength();
          }
          case "Area": {
            AreaMassProperties amp = null;
            // Curves count for area only when they are closed and planar; an open or non-planar
            // curve falls through and gives NaN.
            if (g is Brep b) amp = AreaMassProperties.Compute(b, true, false, false, false);
            else if (g is Mesh m) amp = AreaMassProperties.Compute(m, true, false, false, false);
            else if (g is Hatch h) amp = AreaMassProperties.Compute(h);
            else if (g is Curve c && c.IsClosed && c.IsPlanar()) amp = AreaMassProperties.Compute(c);
            return amp == null ? double.NaN : amp.Area;
          }
          case "Volume":
            var bs = g as Brep;
            // Volume needs a solid Brep or a closed mesh; anything open falls through to NaN.
            if (bs != null && bs.IsSolid) {
              var v = VolumeMassProperties.Compute(bs, true, false, false, false);
              // Math.Abs keeps the size positive when the solid's orientation makes the computed
              // volume negative.
              if (v != null) return Math.Abs(v.Volume);
            }
            var ms = g as Mesh;
            if (ms != null && ms.IsClosed) {
              var v = VolumeMassProperties.Compute(ms, true, false, false, false);
              if (v != null) return Math.Abs(v.Volume);
            }
            return double.NaN;
          // Any measure name other than Length, Area or Volume gives NaN.
          default:
            return double.NaN;
        }
      }
      catch {
        return double.NaN;
      }
    }
  }
}
