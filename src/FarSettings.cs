using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Rhino;
using Rhino.Geometry;

namespace Obvitix.Tools.Rhino {
  // Far's settings: how far, along which axis, and whether to zoom afterwards.
  public sealed class FarSettings {
    public static readonly string[] Axes = new[] { "X", "Y", "Z" };

    // The automatic distance is 99,999 millimeters, whatever the model uses; the
    // matching figure in the model's own unit is what gets used and shown.
    public const double AutoMm = 99999;

    static FarSettings current;
    public static FarSettings Current { get { return current ?? Reload(); } }

    public double Dist { get; set; }
    public string Axis { get; set; } = "Y";
    public bool Zoom { get; set; } = true;

    public static FarSettings Reload() {
      // The existing instance is refilled rather than replaced, so anyone holding Current sees the
      // reloaded values.
      var s = current ?? new FarSettings();
      var d = new FarSettings();
      // Defaults go in first, so a key that is missing or of the wrong type keeps its default.
      s.Dist = d.Dist; s.Axis = d.Axis; s.Zoom = d.Zoom;
      try {
        string path = PathOf();
        if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o) {
          if (o["DIST"] is JsonValue dd && dd.TryGetValue(out double di)) s.Dist = di;
          if (o["AXIS"] is JsonValue ax && ax.TryGetValue(out string ai)) s.Axis = ai;
          if (o["ZOOM"] is JsonValue zm && zm.TryGetValue(out bool zb)) s.Zoom = zb;
        }
      }
      catch (Exception) { }
      s.Clean();
      return current = s;
    }

    public void Clean() {
      Dist = Store.Finite(Dist);
      // Negative distances fall back to 0, which means automatic.
      if (Dist < 0) Dist = 0;                        // 0 = automatic
      if (Dist > 1e12) Dist = 1e12;
      Axis = (Axis ?? "").ToUpperInvariant();
      // An unknown axis name, including an empty one, becomes Y.
      if (Array.IndexOf(Axes, Axis) < 0) Axis = "Y";
    }

    // 0 is the automatic reach; anything above is the same figure given by hand.
    public bool Auto { get { return !(Dist > 0); } }

    // The distance in this model's own units: the automatic figure is 99,999 mm,
    // stretched or squeezed into the model's units, so "far away" means the same size
    // away whatever the model is drawn in.
    public double Distance(RhinoDoc doc) {
      if (!Auto) return Dist;
      UnitSystem u = doc == null ? UnitSystem.Millimeters : doc.ModelUnitSystem;
      // In a model drawn in meters: 99999 × 0.001 = 99.999 m. With no document, millimeters are
      // assumed.
      return AutoMm * RhinoMath.UnitScale(UnitSystem.Millimeters, u);
    }

    // The jump along the chosen axis; the sign of d picks the way.
    public Vector3d Vector(double d) {
      // Any axis other than X or Z goes along Y, which matches the fallback in Clean.
      switch (Axis) {
        case "X": return new Vector3d(d, 0, 0);
        case "Z": return new Vector3d(0, 0, d);
        default: return new Vector3d(0, d, 0);
      }
    }

    static string PathOf() {
      return Path.Combine(RhinoApp.GetDataDirectory(true, false), "Flip", "settings.json");
    }

    public void Save() {
      Clean();
      try {
        string path = PathOf();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        JsonObject o = null;
        // The existing file is loaded first so keys this class does not own are kept; an
        // unreadable file is started over.
        try { if (File.Exists(path)) o = JsonNode.Parse(File.ReadAllText(path)) as JsonObject; } catch (Exception) { }
        o = o ?? new JsonObject();
        o["DIST"] = Dist;
        o["AXIS"] = Axis;
        o["ZOOM"] = Zoom;

        // The file is written to a temporary name and then swapped in, so a failed write does not
        // leave settings.json half-written.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
      }
      catch (Exception ex) {
        RhinoApp.WriteLine(string.Format(Obvitix.Kit.Lang.T("Far: 設定を保存できない ({0})", "Far: settings not saved ({0})"), ex.Message));
      }
    }

    public void Reset() {
      var d = new FarSettings();
      Dist = d.Dist; Axis = d.Axis; Zoom = d.Zoom;
      Save();
    }

    // Thousands grouped, up to three decimals.
    public static string Grouped(double v) {
      // 99999 prints as "99,999" and 1234.56789 as "1,234.568".
      return v.ToString("#,0.###", CultureInfo.InvariantCulture);
    }
  }
}
