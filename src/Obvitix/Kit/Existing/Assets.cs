/*
 * Places blocks from a hash-checked source .3dm into a Rhino document and tracks each one through
 * a JSON PlacementData record stored under Key in the object's user strings. RunPlace reads a
 * family catalogue and lets the user pick a model. Cached then writes that model's block to a
 * per-hash cache file, and Place imports it or reuses an already imported definition before
 * writing the record. RunSettings reads the record back, and SetFoundation rebuilds the instance
 * from the stored full definition with or without FOUNDATION parts. Because the full definition id
 * stays in the record, the foundation can be toggled both ways.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Obvitix.Tools;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Rhino.UI;

namespace Obvitix.Kit.Existing
{
  internal static class Assets
  {
    /// <summary>
    /// User-string name under which Place and SetFoundation store serialized PlacementData and from
    /// which Read parses it.
    /// </summary>
    internal const string Key = "obvitix.existing_asset.reference.v1";
    /// <summary>
    /// When set, CacheBase returns it as is instead of the product data folder.
    /// </summary>
    internal static string? CacheRootOverride;
    /// <summary>
    /// IncludeFields lets public fields round-trip alongside properties, and null members are
    /// omitted when writing.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { IncludeFields = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    internal static string PackageLibrary { get { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "library"); } }
    internal static string DataRoot
    {
      get
      {
        // The packaged library folder wins; otherwise the path is built from the folder four
        // parents above the assembly's folder (for an assembly in A/B/C/D/E that is A), and it
        // throws if there are fewer ancestors.
        if (Directory.Exists(PackageLibrary)) return PackageLibrary;
        var folder = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!);
        for (var level = 0; level < 4; level++) folder = folder.Parent ?? throw new DirectoryNotFoundException("Keep the library folder beside the plugin");
        return Path.Combine(folder.FullName, "_research", "asset_planning", "existing_integration");
      }
    }
    /// <summary>
    /// A relative catalogue path is resolved against DataRoot. With no file given, the
    /// cache/Bench99/source.3dm default is used for either family.
    /// </summary>
    internal static string SourceFile(Catalogue catalog) { var value = catalog.source.file ?? Path.Combine("cache", "Bench99", "source.3dm"); return Path.IsPathRooted(value) ? value : Path.GetFullPath(Path.Combine(DataRoot, value)); }
    internal static string CacheBase(string family, bool create = false)
    {
      var product = PlacementPreferences.Product(family);
      var root = CacheRootOverride;
      if (root is null)
      {
        // Without a packaged library, cached files go under DataRoot/assets/family and create is
        // not applied.
        if (!Directory.Exists(PackageLibrary)) return Path.Combine(DataRoot, "assets", family);
        root = Path.Combine(DataFolder.Product(product, create), "cache");
      }
      return root;
    }
    /// <summary>
    /// Only the two known families are accepted, each mapped to its own JSON catalogue in DataRoot.
    /// </summary>
    internal static Catalogue ReadCatalogue(string family) { if (family != "Bench99" && family != "Bollard99") throw new ArgumentException("Unknown asset family"); return JsonSerializer.Deserialize<Catalogue>(File.ReadAllText(Path.Combine(DataRoot, family == "Bench99" ? "bench99.json" : "bollard99.json")), Json)!; }
    internal static string Cached(string family, Catalogue catalog, AssetModel model)
    {
      var source = SourceFile(catalog);
      // The source is hashed before any cache lookup, so a changed file throws even when a cached
      // copy exists. The comparison ignores hex case, and if neither hash field is set the
      // comparison fails and it throws.
      var expected = catalog.source.sha256 ?? catalog.source.member_sha256;
      using (var stream = File.OpenRead(source)) { if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Source changed; refresh the integration catalogue"); }
      // The subfolder is named by the first 12 hex characters of the hash, so a new source
      // revision never reuses old cache files.
      var folder = Path.Combine(CacheBase(family, true), expected!.Substring(0, 12)); Directory.CreateDirectory(folder);
      // A cache hit returns here without opening the source document.
      var target = Path.Combine(folder, model.id + "_" + Guid.Parse(model.definition_id) + ".3dm"); if (File.Exists(target)) return target;
      using (var doc = RhinoDoc.OpenHeadless(source))
      {
        if (doc?.Objects.FindId(Guid.Parse(model.source_instance_id)) is not InstanceObject instance) throw new InvalidDataException("Source instance missing");
        // Writing with the inverse of the instance transform leaves the exported instance at an
        // identity transform, so Place's recorded import basis describes the block itself.
        if (!instance.InstanceXform.TryGetInverse(out var inverse)) throw new InvalidDataException("Singular source transform");
        // WriteSelectedObjectsOnly below depends on this instance being the only selection.
        doc.Objects.UnselectAll(); if (!doc.Objects.Select(instance.Id, false, true)) throw new InvalidOperationException("Source cannot be selected");
        // Writing to a uniquely named pending file and then moving it means the target name only
        // ever appears once the write is complete.
        var partial = target + "." + Guid.NewGuid().ToString("N") + ".pending.3dm";
        var options = new FileWriteOptions { WriteSelectedObjectsOnly = true, SuppressDialogBoxes = true, SuppressAllInput = true, UpdateDocumentPath = false, WriteUserData = true, IncludeBitmapTable = true, IncludeRenderMeshes = true, FileVersion = 8, Xform = inverse };
        try { if (!doc.WriteFile(partial, options)) throw new IOException("Could not cache selected asset"); File.Move(partial, target); }
        finally { options.Dispose(); }
      }
      return target;
    }
    /// <summary>
    /// Row-major flattening: element (r, c) goes to index r*4+c, and Decode reverses it.
    /// </summary>
    internal static double[] Encode(Transform t) { var result = new double[16]; for (var r = 0; r < 4; r++) for (var c = 0; c < 4; c++) result[r * 4 + c] = t[r, c]; return result; }
    /// <summary>
    /// Rejects null input, lengths other than 16, and NaN or infinite entries before rebuilding the
    /// matrix.
    /// </summary>
    internal static Transform Decode(double[]? values) { if (values is null || values.Length != 16 || values.Any(v => !double.IsFinite(v))) throw new ArgumentException("Invalid import basis"); var result = Transform.Identity; for (var r = 0; r < 4; r++) for (var c = 0; c < 4; c++) result[r, c] = values[r * 4 + c]; return result; }
    internal static Guid Place(RhinoDoc doc, string file, Point3d point, double degrees, string asset)
    {
      if (doc.ModelUnitSystem == UnitSystem.None || !point.IsValid || !double.IsFinite(degrees)) throw new ArgumentException("Set valid document units, position and angle");
      // The fingerprint of the cached file decides whether an earlier import can be reused.
      string fingerprint; using (var stream = File.OpenRead(file)) fingerprint = Convert.ToHexString(SHA256.HashData(stream));
      InstanceDefinition? reusable = null; PlacementData? data = null;
      // Looks for any instance whose record matches asset, units and fingerprint and whose full
      // definition still exists. Unreadable JSON and incomplete records are skipped, and the first
      // match wins.
      foreach (var candidate in doc.Objects.OfType<InstanceObject>())
      {
        PlacementData? value; try { value = Read(candidate); } catch (JsonException) { continue; }
        if (value is null || value.asset != asset || value.units != (byte)doc.ModelUnitSystem || !string.Equals(value.fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase) || value.import_basis is not { Length: 16 } || value.source_attributes is null || !Guid.TryParse(value.full_definition_id, out var id)) continue;
        var reference = doc.InstanceDefinitions.FindId(id); if (reference is not null && !reference.IsDeleted) { reusable = reference; data = value; break; }
      }
      // The ids present before placement let the catch block delete everything this call added.
      var before = doc.Objects.Select(o => o.Id).ToHashSet(); var record = doc.BeginUndoRecord("Place existing " + asset);
      try
      {
        // The rotation about the Z axis through the origin is applied first, then the translation.
        // For example, with 90° and point (10,0,0), block point (1,0,0) goes to (0,1,0) and then
        // to (10,1,0).
        var basis = Transform.Translation(new Vector3d(point)) * Transform.Rotation(degrees * Math.PI / 180.0, Vector3d.ZAxis, Point3d.Origin); Guid id, fullDefinition; double[] sourceBasis; string attributes;
        if (reusable is not null)
        {
          // On reuse, the stored import basis is reapplied under the new placement, so the block
          // lands just as a fresh import transformed by basis would.
          sourceBasis = data!.import_basis!; attributes = data.source_attributes!; fullDefinition = reusable.Id;
          using var saved = CommonObject.FromJSON(attributes) as ObjectAttributes ?? throw new InvalidDataException("Invalid source attributes");
          // Clearing ObjectId makes Rhino assign a new id instead of colliding with an existing
          // object.
          saved.ObjectId = Guid.Empty;
          id = doc.Objects.AddInstanceObject(reusable.Index, basis * Decode(sourceBasis), saved);
        }
        else
        {
          if (!doc.Import(file)) throw new IOException("Asset import failed"); var added = doc.Objects.Where(o => !before.Contains(o.Id)).ToArray();
          // The cache file holds a single instance, so exactly one new InstanceObject is required.
          if (added.Length != 1 || added[0] is not InstanceObject asi) throw new InvalidDataException("Expected one imported asset block");
          sourceBasis = Encode(asi.InstanceXform); fullDefinition = asi.InstanceDefinition.Id;
          using var attributeCopy = asi.Attributes.Duplicate();
          // The saved attributes drop the id, any groups and the old record before they are
          // serialized for later reuse.
          attributeCopy.ObjectId = Guid.Empty; attributeCopy.RemoveFromAllGroups(); attributeCopy.SetUserString(Key, null);
          attributes = attributeCopy.ToJSON(new SerializationOptions());
          // Transform with deleteOriginal true replaces the imported instance and returns the new
          // object's id.
          id = doc.Objects.Transform(asi.Id, basis, true);
        }
        if (id == Guid.Empty) throw new InvalidOperationException("Placement failed");
        data = new PlacementData { asset = asset, source = file, units = (byte)doc.ModelUnitSystem, full_definition_id = fullDefinition.ToString(), fingerprint = fingerprint, import_basis = sourceBasis, source_attributes = attributes };
        // The record is written onto the placed instance; without it later placements can't reuse
        // the definition and RunSettings rejects the object.
        using var attrs = doc.Objects.FindId(id)!.Attributes.Duplicate(); attrs.SetUserString(Key, JsonSerializer.Serialize(data, Json));
        if (!doc.Objects.ModifyAttributes(id, attrs, true)) throw new InvalidOperationException("Could not store asset reference");
        return id;
      }
      catch
      {
        // Removes every object added since the snapshot, including a half-placed import, then
        // rethrows.
        foreach (var item in doc.Objects.Where(o => !before.Contains(o.Id)).ToArray()) doc.Objects.Delete(item.Id, true);
        throw;
      }
      finally { if (record != 0) doc.EndUndoRecord(record); doc.Views.Redraw(); }
    }
    /// <summary>
    /// Defaults are validated first, so nothing is placed when they are invalid.
    /// </summary>
    internal static Guid PlaceWithDefaults(RhinoDoc doc, string file, Point3d point, double degrees, string asset, string family)
    {
      var defaults = new PlacementDefaults { asset = asset, degrees = degrees };
      if (!PlacementPreferences.Valid(defaults)) throw new ArgumentException("Invalid placement defaults");
      PlacementPreferences.Product(family);
      // The outer undo record groups Place's own record and the preference update into one step.
      var record = doc.BeginUndoRecord("Place " + family);
      try
      {
        var id = Place(doc, file, point, degrees, asset);
        // Preferences are applied only after Place has returned successfully.
        PlacementPreferences.Apply(doc, family, defaults);
        return id;
      }
      finally { if (record != 0) doc.EndUndoRecord(record); }
    }
    /// <summary>
    /// Returns null for a null instance or a missing or empty record. Malformed JSON throws
    /// JsonException, which Place catches and skips.
    /// </summary>
    internal static PlacementData? Read(InstanceObject? instance) { var value = instance?.Attributes.GetUserString(Key); return string.IsNullOrEmpty(value) ? null : JsonSerializer.Deserialize<PlacementData>(value, Json); }
    /// <summary>
    /// A part counts as foundation if its PartRole user string is FOUNDATION or any segment of its
    /// layer path equals FOUNDATION exactly: Site::FOUNDATION::Piles matches, Foundations does not.
    /// </summary>
    internal static bool Foundation(RhinoDoc doc, RhinoObject part) => part.Attributes.GetUserString("PartRole") == "FOUNDATION" || (doc.Layers.FindIndex(part.Attributes.LayerIndex)?.FullPath.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries).Contains("FOUNDATION") ?? false);
    internal static Guid SetFoundation(RhinoDoc doc, InstanceObject? old, bool visible)
    {
      if (old is null || old.IsLocked) throw new ArgumentException("Select an unlocked placed asset");
      var data = Read(old) ?? throw new ArgumentException("Select a placed reference asset");
      // Asking for the current state returns the same instance unchanged.
      if (data.foundation_visible == visible) return old.Id;
      // The stored full definition is used so that showing the foundation again can recover parts
      // a previous hide left out; without a stored id the current definition is used.
      var fullId = data.full_definition_id is null ? old.InstanceDefinition.Id : Guid.Parse(data.full_definition_id);
      var full = doc.InstanceDefinitions.FindId(fullId);
      if (full is null || full.IsDeleted) throw new InvalidOperationException("Original definition was purged; re-place the source asset");
      // At least one tagged foundation part is required, otherwise the toggle would change
      // nothing.
      var children = full.GetObjects(); if (!children.Any(p => Foundation(doc, p))) throw new InvalidOperationException("No explicitly tagged FOUNDATION components");
      var selected = children.Where(p => visible || !Foundation(doc, p)).ToArray(); if (selected.Length == 0) throw new InvalidDataException("No visible body components");
      var geometry = new List<GeometryBase>(); var attributes = new List<ObjectAttributes>();
      var record = doc.BeginUndoRecord("Asset foundation visibility");
      try
      {
        // Child geometry and attributes are duplicated with ids cleared to build a new definition;
        // the copies are disposed in finally.
        foreach (var item in selected) { geometry.Add(item.Geometry.Duplicate()); var attribute = item.Attributes.Duplicate(); attribute.ObjectId = Guid.Empty; attributes.Add(attribute); }
        var definition = doc.InstanceDefinitions.Add("Asset_" + Guid.NewGuid().ToString("N"), "Existing asset / foundation visibility", Point3d.Origin, geometry, attributes);
        if (definition < 0) throw new InvalidOperationException("Could not create isolated definition");
        // The new record keeps the full definition id and the new visibility so the next toggle
        // starts from the complete part set.
        using var attrs = old.Attributes.Duplicate(); attrs.ObjectId = Guid.Empty; data.full_definition_id = fullId.ToString(); data.foundation_visible = visible; attrs.SetUserString(Key, JsonSerializer.Serialize(data, Json));
        var id = doc.Objects.AddInstanceObject(definition, old.InstanceXform, attrs);
        if (id == Guid.Empty) throw new InvalidOperationException("Could not replace asset");
        // If the old instance can't be deleted, the new one is removed so the document isn't left
        // with two copies.
        if (!doc.Objects.Delete(old.Id, true)) { doc.Objects.Delete(id, true); throw new InvalidOperationException("Could not remove prior instance"); }
        return id;
      }
      finally { if (record != 0) doc.EndUndoRecord(record); foreach (var value in geometry) value.Dispose(); foreach (var value in attributes) value.Dispose(); doc.Views.Redraw(); }
    }
    internal static Result RunPlace(RhinoDoc doc, string family)
    {
      try
      {
        // Variant models are hidden from the picker.
        var catalog = ReadCatalogue(family); var models = catalog.models.Where(m => !m.variant).ToArray();
        PlacementDefaults? chosen;
        using (var window = new AssetPlacementWindow(family, models, PlacementPreferences.Load(family))) chosen = window.Show();
        if (chosen is null) return Result.Cancel;
        // First throws if the chosen id isn't among the models; the catch below reports it as a
        // failure.
        var model = models.First(m => m.id == chosen.asset);
        RhinoApp.WriteLine(Lang.T("モデルを読み込んでいます…", "Loading asset..."));
        // The cache file must exist before the preview and Place, both of which read it.
        var cached = Cached(family, catalog, model);
        using var preview = new AssetPlacementPreview(cached, doc.ModelUnitSystem);
        using var points = new AssetPointGetter(preview, chosen.degrees); points.SetCommandPrompt(Lang.T("配置点（元の地盤基準）","Placement point (original ground datum)"));
        if (points.Get() != GetResult.Point) return points.CommandResult();
        return PlaceWithDefaults(doc, cached, points.Point(), chosen.degrees, model.id, family) == Guid.Empty ? Result.Failure : Result.Success;
      }
      catch (Exception ex) { RhinoApp.WriteLine(family + ": " + ex.Message); return Result.Failure; }
    }
    internal static Result RunSettings(RhinoDoc doc, string family)
    {
      try
      {
        using var get = new GetObject(); get.SetCommandPrompt(Lang.T("配置済みアセットを選択", "Select a placed asset")); get.GeometryFilter = ObjectType.InstanceReference; get.SubObjectSelect = false;
        if (get.Get() != GetResult.Object) return get.CommandResult();
        var instance = get.Object(0).Object() as InstanceObject;
        // The asset id prefix ties the selected instance to this family: JPB- for Bench99, BOL-
        // otherwise.
        var data = Read(instance); if (data is null || !data.asset.StartsWith(family == "Bench99" ? "JPB-" : "BOL-", StringComparison.Ordinal)) throw new ArgumentException("Select a placed " + family + " asset");
        // Stays null unless Apply is clicked, so closing or cancelling the dialog cancels the
        // command.
        bool? visible = null;
        using var window = new Dialog<bool>(); window.Title = family + " / " + Lang.T("設定", "Settings"); window.Padding = 12;
        // The initial choice reflects the stored foundation state.
        var choice = new DropDown { DataStore = new[] { Lang.T("基礎を表示", "Show foundation"), Lang.T("基礎を非表示", "Hide foundation") }, SelectedIndex = data.foundation_visible ? 0 : 1 };
        var ok = new Button { Text = Lang.T("適用", "Apply") }; var cancel = new Button { Text = Lang.T("キャンセル", "Cancel") };
        ok.Click += (_, _) => { visible = choice.SelectedIndex == 0; window.Close(true); }; cancel.Click += (_, _) => window.Close(false);
        var layout = new DynamicLayout(); layout.AddRow(choice); layout.AddRow(ok, cancel);
        window.Content = layout; window.DefaultButton = ok; window.AbortButton = cancel;
        window.ShowModal(RhinoEtoApp.MainWindow);
        if (visible is null) return Result.Cancel;
        SetFoundation(doc, instance, visible.Value); return Result.Success;
      }
      catch (Exception ex) { RhinoApp.WriteLine(family + ": " + ex.Message); return Result.Failure; }
    }
  }
}
