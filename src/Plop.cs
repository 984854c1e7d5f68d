/*
 * Places copies of whatever is on the clipboard at clicked points while a preview follows the
 * cursor. FromClipboard parses a 3dm from the clipboard through Eto, and Map rewrites each
 * object's layer, material, linetype and block indices to match this document. If that gives null,
 * ViaPaste lets Paste add the objects, copies them and deletes them again. The union box of all
 * items gives the anchor, and each click moves the anchor onto the picked point. PlopSettings
 * keeps one lazily loaded instance that both the command loop and PlopPage read, clamp and save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.FileIO;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
[System.Runtime.InteropServices.Guid("1c6c5c3c-345c-44b2-a429-ebb66c9fe54f")]
[CommandStyle(Style.ScriptRunner)]
public sealed class PlopCommand : Command
{
  public override string EnglishName { get { return "Plop"; } }

  protected override Result RunCommand(RhinoDoc doc, RunMode mode)
  {
    if (!Trial.Allow(doc)) return Result.Cancel;
    PlopSettings s = PlopSettings.Current;

    // Null here means either that no clipboard type parsed to a 3dm with objects, or that Map
    // dropped the list because a block definition is missing in this document. Either case falls
    // back to Paste, and viaPaste only changes the summary line.
    List<Item> items = FromClipboard(doc);
    bool viaPaste = false;
    if (items == null) { items = ViaPaste(doc); viaPaste = true; }
    if (items == null || items.Count == 0)
    {
      RhinoApp.WriteLine(Lang.T("Plop: クリップボードに Rhino が貼り付けられるものがない", "Plop: nothing Rhino can paste is on the clipboard"));
      return Result.Nothing;
    }

    // BoundingBox.Empty is invalid, so bb stays invalid when every item's box is, for example an
    // instance whose definition has no objects.
    BoundingBox bb = BoundingBox.Empty;
    foreach (Item it in items) bb.Union(Box(doc, it));
    if (!bb.IsValid)
    {
      RhinoApp.WriteLine(Lang.T("Plop: コピーしたオブジェクトに大きさがない", "Plop: the copied objects have no extent"));
      return Result.Nothing;
    }
    Wires wires = Preview(items);
    List<Guid> done = new List<Guid>();
    int n = 0;

    GetPoint gp = new GetPoint();
    gp.AcceptNothing(true);
    // The DynamicDraw closure captures basePt, so reassigning it at the top of each pass makes the
    // preview follow a changed Base option.
    Point3d basePt = Point3d.Origin;
    gp.DynamicDraw += delegate(object o, GetPointDrawEventArgs e)
    {
      // With the anchor at (5,5,0) and the cursor at (12,3,0), the preview is moved by (7,-2,0).
      Transform t = Transform.Translation(e.CurrentPoint - basePt);
      System.Drawing.Color shown = e.RhinoDoc.Layers.CurrentLayer.Color;
      // The pop sits in finally so the display's transform stack is restored even if drawing
      // throws.
      e.Display.PushModelTransform(t);
      try
      {
        foreach (Curve c in wires.Curves) e.Display.DrawCurve(c, shown);
        foreach (Mesh m in wires.Meshes) e.Display.DrawMeshWires(m, shown);
      }
      finally { e.Display.PopModelTransform(); }
      // BoundingBox is a struct, so b is a moved copy and bb keeps the anchor's reference box.
      BoundingBox b = bb; b.Transform(t);
      e.Display.DrawBox(b, shown);
    };

    while (true)
    {
      basePt = Anchor(bb, s.Base);
      // The anchor is computed from the box, not picked in the view.
      OptionToggle rpt = new OptionToggle(s.Repeat, "No", "Yes");
      gp.SetCommandPrompt(n == 0 ? Lang.T("置く点", "Point to plop at") : Lang.T("次の点 (Enter = 完了)", "Next point (Enter = done)"));
      gp.ClearCommandOptions();
      int iBase = gp.AddOptionList("Base", PlopSettings.Bases, s.Base);
      gp.AddOptionToggle("Repeat", ref rpt);
      SettingsOption.Add(gp);

      GetResult gr = gp.Get();
      // When SettingsOption.Picked reports true, the loop restarts before anything is read back or
      // saved.
      if (gr == GetResult.Option)
        if (SettingsOption.Picked(gp, EnglishName, mode)) continue;
      s.Repeat = rpt.CurrentValue;
      if (gr == GetResult.Option && gp.OptionIndex() == iBase)
        s.Base = gp.Option().CurrentListOptionIndex;
      // Settings are clamped and saved on every pass, including the one that ends the command.
      s.Clean();
      s.Save();
      if (gr != GetResult.Option)
      {
        // Enter, Escape and any other non-point result end placing.
        if (gr != GetResult.Point) break;

        Transform move = Transform.Translation(gp.Point() - basePt);
        // Created per placement, so each plop gets its own new groups while items that shared a
        // source group still share one. For example, two items in group 3 both join the single
        // group made for the first of them.
        Dictionary<int, int> grp = new Dictionary<int, int>();
        foreach (Item it in items)
        {
          ObjectAttributes a = it.Attr.Duplicate();
          int[] gs = a.GetGroupList();
          a.RemoveFromAllGroups();
          if (gs != null)
            foreach (int old in gs)
            {
              int newGroup;
              if (!grp.TryGetValue(old, out newGroup)) grp[old] = newGroup = doc.Groups.Add();
              if (newGroup >= 0) a.AddToGroup(newGroup);
            }
          Guid id;
          // The move is applied after the instance's own placement, so the block keeps its
          // rotation and scale.
          if (it.Def >= 0) id = doc.Objects.AddInstanceObject(it.Def, move * it.Xform, a);
          else
          {
            GeometryBase g = it.Geometry.Duplicate();
            g.Transform(move);
            id = doc.Objects.Add(g, a);
          }
          // A failed add returns Guid.Empty and is left out of the final selection.
          if (id != Guid.Empty) done.Add(id);
        }
        n++;
        doc.Views.Redraw();
        if (!s.Repeat) break;
      }
    }

    // Every object added across all placements ends up selected.
    doc.Objects.UnselectAll();
    doc.Objects.Select(done);
    doc.Views.Redraw();
    RhinoApp.WriteLine(string.Format(Lang.T("Plop: {2} 個のオブジェクトを {0} 回コピー{4}", "Plop: {0} cop{1} of {2} object{3}{4}"), n, n == 1 ? "y" : "ies", items.Count, items.Count == 1 ? "" : "s", viaPaste ? Lang.T(" (Paste 経由)", " (via Paste)") : ""));
    // Returns Cancel when no point was placed.
    return n > 0 ? Result.Success : Result.Cancel;
  }

  /// <summary>
  /// When Def is zero or more, placement uses Def and Xform and ignores Geometry for the added
  /// object.
  /// </summary>
  sealed class Item
  {
    public GeometryBase Geometry;
    public ObjectAttributes Attr;
    public int Def = -1;                              // instance definition, -1 = not one
    public Transform Xform = Transform.Identity;      // of the copied instance
  }

  // Drawn while the point is awaited: curves, brep and extrusion edges
  // and mesh wires, capped.
  sealed class Wires
  {
    /// <summary>
    /// The cap is checked before each item, so one brep's edges can push the count past 3000.
    /// </summary>
    public List<Curve> Curves = new List<Curve>();
    public List<Mesh> Meshes = new List<Mesh>();
  }

  /// <summary>
  /// b follows the order of PlopSettings.Bases, and any other value falls back to Bottom. For a box
  /// from (0,0,0) to (4,2,6), Bottom gives (2,1,0), Center (2,1,3) and Corner (0,0,0).
  /// </summary>
  static Point3d Anchor(BoundingBox bb, int b)
  {
    switch (b)
    {
      case 2: return bb.Min;                                       // Corner
      case 1: return bb.Center;                                    // Center
      default: return new Point3d(bb.Center.X, bb.Center.Y, bb.Min.Z); // Bottom
    }
  }

  // An instance is a box of its definition, placed.
  static BoundingBox Box(RhinoDoc doc, Item it)
  {
    if (it.Def < 0) return it.Geometry.GetBoundingBox(true);
    InstanceDefinition d = doc.InstanceDefinitions[it.Def];
    BoundingBox b = BoundingBox.Empty;
    // A missing definition or one without objects leaves b empty. Otherwise the union is built in
    // definition space and then moved by the instance transform.
    foreach (RhinoObject r in d?.GetObjects() ?? new RhinoObject[0])
      b.Union(r.Geometry.GetBoundingBox(true));
    if (b.IsValid) b.Transform(it.Xform);
    return b;
  }

  static Wires Preview(List<Item> items)
  {
    Wires w = new Wires();
    foreach (Item it in items)
    {
      // Instance references and other geometry are not drawn as wires; the preview still shows
      // them through the outer box.
      if (w.Curves.Count > 3000) break;
      GeometryBase g = it.Geometry;
      Curve c = g as Curve;
      if (c != null) w.Curves.Add(c);
      else if (g is Brep) w.Curves.AddRange(((Brep)g).DuplicateEdgeCurves(false));
      else if (g is Extrusion)
      {
        Brep brep = ((Extrusion)g).ToBrep();
        if (brep != null) w.Curves.AddRange(brep.DuplicateEdgeCurves(false));
      }
      else if (g is Mesh && w.Meshes.Count < 50) w.Meshes.Add((Mesh)g);
    }
    return w;
  }

  // Reads a 3dm from the system clipboard through Eto, trying the types
  // that name 3dm or Rhino first.
  static List<Item> FromClipboard(RhinoDoc doc)
  {
    try
    {
      Eto.Forms.Clipboard clipboard = new Eto.Forms.Clipboard();
      // OrderBy is stable, so types naming 3dm or Rhino come first and keep their clipboard order.
      string[] types = (clipboard.Types ?? new string[0]).ToList().OrderBy(delegate(string t)
      {
        return t.IndexOf("3dm", StringComparison.OrdinalIgnoreCase) >= 0 ||
               t.IndexOf("rhino", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : 1;
      }).ToArray();
      foreach (string type in types)
      {
        byte[] data;
        try { data = clipboard.GetData(type); } catch { continue; }
        // Payloads shorter than 32 bytes are skipped without an attempt to parse them.
        if (data == null || data.Length < 32) continue;
        File3dm f;
        try { f = File3dm.FromByteArray(data); } catch { continue; }
        if (f == null || f.Objects.Count == 0) continue;
        // The first type that parses to a 3dm with objects decides the result, even when Map
        // returns null.
        return Map(doc, f);
      }
    }
    catch (Exception ex)
    {
      RhinoApp.WriteLine(Lang.T("Plop: クリップボード: ", "Plop: clipboard: ") + ex.Message);
    }
    return null;
  }

  /// <summary>
  /// Every attribute index in the file refers to the file's own tables, so each one is resolved
  /// again here by full path or name. The method returns null as a whole as soon as one instance's
  /// definition cannot be found.
  /// </summary>
  static List<Item> Map(RhinoDoc doc, File3dm f)
  {
    // From the 3dm itself: an instance references its definition out of
    // the same file.
    var layers = f.AllLayers.ToList();
    var mats = f.AllMaterials.ToList();
    var lts = f.AllLinetypes.ToList();
    var defs = f.AllInstanceDefinitions.ToList();
    var list = new List<Item>();
    foreach (File3dmObject o in f.Objects)
    {
      GeometryBase g = o.Geometry;
      if (g == null) continue;
      ObjectAttributes a = o.Attributes.Duplicate();

      // Anything addressed by index belongs to the other 3dm's own count.
      Layer l = a.LayerIndex >= 0 && a.LayerIndex < layers.Count ? layers[a.LayerIndex] : null;
      // A layer is matched by full path; when no match is found the object goes on the current
      // layer.
      int bylay = l != null ? doc.Layers.FindByFullPath(l.FullPath, -1) : -1;
      a.LayerIndex = bylay >= 0 ? bylay : doc.Layers.CurrentLayerIndex;

      // A material or a type of line is looked up again in this document, by name.
      if (a.MaterialSource == ObjectMaterialSource.MaterialFromObject)
      {
        Material m = a.MaterialIndex >= 0 && a.MaterialIndex < mats.Count ? mats[a.MaterialIndex] : null;
        // A material that is not found by name falls back to the layer's material.
        int bymat = m != null ? doc.Materials.Find(m.Name, true) : -1;
        if (bymat >= 0) a.MaterialIndex = bymat;
        else { a.MaterialSource = ObjectMaterialSource.MaterialFromLayer; a.MaterialIndex = -1; }
      }
      if (a.LinetypeSource == ObjectLinetypeSource.LinetypeFromObject)
      {
        Linetype t = a.LinetypeIndex >= 0 && a.LinetypeIndex < lts.Count ? lts[a.LinetypeIndex] : null;
        Linetype by = t != null ? doc.Linetypes.FindName(t.Name) : null;
        if (by != null) a.LinetypeIndex = by.Index;
        else a.LinetypeSource = ObjectLinetypeSource.LinetypeFromLayer;
      }

      Item it = new Item { Geometry = g, Attr = a };
      InstanceReferenceGeometry r = g as InstanceReferenceGeometry;
      if (r != null)
      {
        InstanceDefinitionGeometry d = defs.FirstOrDefault(x => x.Id == r.ParentIdefId);
        InstanceDefinition bydef = d != null ? doc.InstanceDefinitions.Find(d.Name) : null;
        // A single unresolved block drops the whole list, which sends the caller to ViaPaste.
        if (bydef == null || bydef.IsDeleted) return null;
        it.Def = bydef.Index;
        it.Xform = r.Xform;
      }
      list.Add(it);
    }
    return list;
  }

  // When no 3dm could be read, let Paste add the objects, take copies of
  // them, then delete them again.
  static List<Item> ViaPaste(RhinoDoc doc)
  {
    try
    {
      Eto.Forms.Clipboard clipboard = new Eto.Forms.Clipboard();
      string[] types = clipboard.Types ?? new string[0];
      bool any = types.Any(delegate(string t)
      {
        return t.IndexOf("3dm", StringComparison.OrdinalIgnoreCase) >= 0 ||
               t.IndexOf("rhino", StringComparison.OrdinalIgnoreCase) >= 0;
      });
      // Paste only runs when the clipboard advertises a 3dm or Rhino type.
      if (!any) return null;
    }
    catch { return null; }

    // New objects get higher runtime serial numbers, so those at or above this value are the ones
    // Paste creates.
    uint before = RhinoObject.NextRuntimeSerialNumber;
    doc.Objects.UnselectAll();
    if (!RhinoApp.RunScript("_-Paste", false)) return null;

    // Hidden and locked objects are included so pasted objects in either state are still found.
    List<RhinoObject> pasted = doc.Objects.GetObjectList(new ObjectEnumeratorSettings
      {
        HiddenObjects = true,
        LockedObjects = true,
        IncludeLights = true
      }).Where(o => o.RuntimeSerialNumber >= before).ToList();

    List<Item> list = new List<Item>();
    foreach (RhinoObject o in pasted)
    {
      Item it = new Item { Geometry = o.Geometry.Duplicate(), Attr = o.Attributes.Duplicate() };
      InstanceObject ir = o as InstanceObject;
      if (ir != null)
      {
        it.Def = ir.InstanceDefinition?.Index ?? -1;
        it.Xform = ir.InstanceXform;
        // Instances whose definition cannot be resolved are skipped.
        if (it.Def < 0) continue;
      }
      list.Add(it);
      // Deletion is quiet, so the pasted originals vanish and only the copies in the list remain.
      doc.Objects.Delete(o.Id, true);
    }
    return list;
  }
}

// Persisted next to the other tools' settings.
public sealed class PlopSettings
{
  const string File = "plop";
  /* 0 = Bottom (the default: the box's bottom center lands on the click). */
  public int Base { get; set; }
  /* Ask for the next point once, plop again instead of ending. */
  public bool Repeat { get; set; } = true;

  /// <summary>
  /// The command and the settings page share this one instance.
  /// </summary>
  static PlopSettings current;
  public static PlopSettings Current
  {
    get
    {
      if (current != null) return current;
      current = Store.Load<PlopSettings>(File);
      // Clamping after loading keeps a stored Base that is out of range from indexing past Bases.
      current.Clean();
      return current;
    }
  }

  public static readonly string[] Bases = { "Bottom", "Center", "Corner" };
  /// <summary>
  /// Clamps Base to 0..2, so a stored 5 becomes 2 and -1 becomes 0.
  /// </summary>
  public void Clean() { Base = Math.Max(0, Math.Min(Bases.Length - 1, Base)); }
  public void Save() { Store.Save(File, this); }

  /// <summary>
  /// Resetting in place keeps existing references to Current valid.
  /// </summary>
  public void Reset() { PlopSettings d = new PlopSettings(); Base = d.Base; Repeat = d.Repeat; Save(); }
}

// One screenful: what to fix the anchor to, and whether to go on.
public sealed class PlopPage : SettingsPage
{
  RadioGrid basePick;
  readonly Eto.Forms.CheckBox repeat = new Eto.Forms.CheckBox();

  public override void Concept(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
  {
    Thumbs.PlopConcept(g, r, p);
  }

  public override string Title { get { return T("Plop 設定", "Plop Settings"); } }

  protected override Eto.Forms.Control Create()
  {
    // The label order must match Bases and Anchor's indices.
    basePick = Pick(new[] { "Bottom", "Center", "Corner" },
      new[]
      {
        T("外接箱の底面の中心がクリック点に来る", "the bottom center of the box lands on the click"),
        T("外接箱の中心がクリック点に来る", "the box center lands on the click"),
        T("外接箱の最小の角がクリック点に来る", "the box's minimum corner lands on the click")
      }, 0);
    basePick.Pictures(Thumbs.Anchors(new[] { Ck.Anchor.Bottom, Ck.Anchor.Center, Ck.Anchor.Corner }));
    Eto.Forms.TableLayout l = Body();
    l.Rows.Add(new Eto.Forms.TableRow(Caption(T("基準", "Base")), basePick));
    l.Rows.Add(new Eto.Forms.TableRow(null, Check(repeat, T("Enter まで続けて置く", "keep plopping until Enter"))));
    l.Rows.Add(new Eto.Forms.TableRow(null, Note(T("コピーしたものを、クリックした点に貼り付ける", "pastes what was copied at the clicked point"))));
    return l;
  }

  protected override void Fill()
  {
    PlopSettings s = PlopSettings.Current;
    basePick.SelectedIndex = s.Base;
    repeat.Checked = s.Repeat;
  }

  protected override void Changed()
  {
    PlopSettings s = PlopSettings.Current;
    // A SelectedIndex of -1, meaning nothing is selected, becomes 0 (Bottom).
    s.Base = Math.Max(0, basePick.SelectedIndex);
    // Checked is a nullable bool, and null counts as off.
    s.Repeat = repeat.Checked == true;
    s.Clean(); s.Save();
  }

  protected override void Reset() { PlopSettings.Current.Reset(); }
}

}
