/*
 * Keeps per-family asset placement defaults (a model id and a rotation angle) in a session cache
 * backed by a JSON settings file, shows a modal Eto dialog for choosing them, and draws a scaled,
 * rotated instance under the cursor while a point is picked. Load checks the session cache, then
 * the file, then falls back to a blank default. Save and Apply update the cache before writing,
 * and Apply registers an undo event that calls Apply again with the earlier value. The dialog
 * returns the chosen defaults or null. The preview opens a headless document holding one instance,
 * and the point getter draws it through that preview's transform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoDrawColor = System.Drawing.Color;
using RhinoDrawPoint = System.Drawing.Point;

namespace Obvitix.Kit.Existing {
static class AssetImages{
internal static byte[] Bytes(string id){return new byte[0];}}
internal sealed class AssetModel{public string id,name,definition_id,source_instance_id;public bool variant;}
internal sealed class AssetSource{public string file,sha256,member_sha256;}
internal sealed class Catalogue{public AssetSource source;public List<AssetModel> models;}
internal sealed class PlacementData{public string asset,source,full_definition_id,fingerprint,source_attributes;public double[] import_basis;public int units;public bool foundation_visible=true;}
internal sealed class PlacementDefaults{public string asset;public double degrees;internal PlacementDefaults Copy(){return new PlacementDefaults{asset=asset,degrees=degrees};}}
internal static class PlacementPreferences{
internal static string OverrideRoot;
internal static readonly Dictionary<string,PlacementDefaults> Session=new();
/// <summary>
/// Maps a family key to a product folder name, so Bench99 and Bollard99 lose their last two
/// characters and become Bench and Bollard. Any other key throws, which is how Location, Load and
/// Save reject unknown families.
/// </summary>
internal static string Product(string family){return family=="FenceDesign"?"Fence":family=="Door99"?"Door":family=="Handrail8"?"Handrail":family is"Bench99"or"Bollard99"?family[..^2]:throw new ArgumentException("Unknown asset family");}
/// <summary>
/// When OverrideRoot is set it replaces the data folder lookup entirely. The create flag only
/// reaches that lookup, and FenceDesign uses its own file name.
/// </summary>
internal static string Location(string family,bool create=false){string folder=OverrideRoot==null?DataFolder.Product(Product(family),create,null):Path.Combine(OverrideRoot,Product(family));return Path.Combine(folder,family=="FenceDesign"?"redesign_settings.json":"settings.json");}
/// <summary>
/// Rejects null, NaN, infinities and angles outside -360 to 360, the same range as the dialog
/// stepper. The asset id is not checked.
/// </summary>
internal static bool Valid(PlacementDefaults value){return value!=null&&double.IsFinite(value.degrees)&&value.degrees>=-360&&value.degrees<=360;}
/// <summary>
/// The session cache wins over the file, so a value saved earlier in this session comes back even
/// if its write failed. A missing, unreadable or invalid file gives a null asset and 0 degrees.
/// That result is cached, so the file is read at most once per family per session. Copies are
/// returned so callers cannot change cached state.
/// </summary>
internal static PlacementDefaults Load(string family){string file=Location(family);if(Session.TryGetValue(family,out PlacementDefaults stored))return stored.Copy();var fallback=new PlacementDefaults();try{if(File.Exists(file)){var loaded=JsonSerializer.Deserialize<PlacementDefaults>(File.ReadAllText(file),Assets.Json);if(Valid(loaded))fallback=loaded;}}catch(Exception x) when(x is IOException or UnauthorizedAccessException or JsonException or NotSupportedException){RhinoApp.WriteLine("Asset settings: using defaults. "+x.Message);}
Session[family]=fallback.Copy();return fallback.Copy();}
/// <summary>
/// Product is called only so that it throws on unknown families. The cache is updated first so the
/// value survives a failed write. JSON goes to a uniquely named temporary file beside the target
/// and then replaces or becomes it, so the target never holds a partial write. The finally block
/// removes any temporary file left behind.
/// </summary>
internal static bool Save(string family,PlacementDefaults value){if(!Valid(value))throw new ArgumentException("Invalid placement defaults");Product(family);Session[family]=value.Copy();string temporary=null;try{string target=Location(family,true);Directory.CreateDirectory(Path.GetDirectoryName(target));temporary=target+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllText(temporary,JsonSerializer.Serialize(value,Assets.Json));if(File.Exists(target))File.Replace(temporary,target,null);else File.Move(temporary,target);return true;}
catch(Exception x) when(x is IOException or UnauthorizedAccessException or NotSupportedException){RhinoApp.WriteLine("Asset settings remain in this session but could not be saved. "+x.Message);return false;}
finally{if(temporary!=null)try{if(File.Exists(temporary))File.Delete(temporary);}catch(IOException){}catch(UnauthorizedAccessException){}}}
/// <summary>
/// Equal values record no undo step. The undo handler captures previous and calls Apply with it,
/// which registers a new event for the reverse change.
/// </summary>
internal static void Apply(RhinoDoc doc,string family,PlacementDefaults next){if(!Valid(next))throw new ArgumentException("Invalid placement defaults");var previous=Load(family);if(previous.asset==next.asset&&previous.degrees==next.degrees)return;doc.AddCustomUndoEvent("Asset placement defaults",(sender,e)=>Apply(e.Document,family,previous));Save(family,next);}}
internal sealed class AssetPlacementWindow:IDisposable{
 /// <summary>
 /// result stays null unless Place is clicked, and bitmap owns the image currently shown.
 /// </summary>
 internal Dialog<bool>dialog;internal DropDown models;internal NumericStepper angle;internal ImageView sample;internal Button apply,cancel;internal PlacementDefaults result;private Bitmap bitmap;private readonly AssetModel[] catalogue;
 internal AssetPlacementWindow(string family,AssetModel[] catalogue,PlacementDefaults input){
  this.catalogue=catalogue;
  // An asset id not found in the catalogue, such as the null id of a blank default, selects the
  // first entry.
  dialog=new Dialog<bool>{Title=family,Padding=12,Resizable=false};int i=Array.FindIndex(catalogue,m=>m.id==input.asset);if(i<0)i=0;
  models=new DropDown{DataStore=catalogue.Select(m=>m.name).ToArray(),SelectedIndex=i,Width=380};angle=new NumericStepper{MinValue=-360,MaxValue=360,Increment=15,DecimalPlaces=1,Value=input.degrees};
  sample=new ImageView{Size=new Size(360,260)};
  // Preview runs once after the handler is attached so that the initial selection also shows an
  // image.
  models.SelectedIndexChanged+=delegate{Preview();};Preview();
  apply=new Button{Text=Lang.T("配置","Place")};cancel=new Button{Text=Lang.T("キャンセル","Cancel")};
  // With no selection the dialog stays open, and the stepper value is stored as degrees.
  apply.Click+=delegate{if(models.SelectedIndex<0)return;result=new PlacementDefaults{asset=catalogue[models.SelectedIndex].id,degrees=angle.Value};dialog.Close(true);};
  cancel.Click+=delegate{dialog.Close(false);};
  var controls=new DynamicLayout{Spacing=new Size(8,8)};
  controls.AddRow(Lang.T("種類","Model"),models);controls.AddRow(Lang.T("回転角（度）","Rotation (degrees)"),angle);controls.AddRow((Control[])null);
  dialog.Content=new StackLayout{Spacing=10,Items={new StackLayout{Orientation=Orientation.Horizontal,Spacing=16,Items={sample,controls}},new Label{Text=Lang.T("カタログ画像です。回転角の変更は反映しません。","Catalogue image. Rotation changes are not shown.")},new StackLayout{Orientation=Orientation.Horizontal,Spacing=8,Items={apply,cancel}}}};
  dialog.DefaultButton=apply;dialog.AbortButton=cancel;
  // The layout flows right to left, while the image and both input controls are forced back to
  // left to right.
  if(Lang.Rtl){SetFlow(dialog.Content,true);SetFlow(sample,false);SetFlow(models,false);SetFlow(angle,false);}
 }
 /// <summary>
 /// Sets FlowDirection by reflection on the native control and parses the enum by name. It does
 /// nothing if that control has no writable property of that name.
 /// </summary>
 private static void SetFlow(Control control,bool rtl){object native=control.ControlObject;var property=native?.GetType().GetProperty("FlowDirection");if(property!=null&&property.CanWrite)property.SetValue(native,Enum.Parse(property.PropertyType,rtl?"RightToLeft":"LeftToRight"));}
 /// <summary>
 /// Blocks until the dialog closes, returning null after Cancel or any close without Place.
 /// </summary>
 internal PlacementDefaults Show(){dialog.ShowModal(Rhino.UI.RhinoEtoApp.MainWindow);return result;}
 /// <summary>
 /// The new bitmap is installed before the old one is disposed, so the view never shows a disposed
 /// image.
 /// </summary>
 private void Preview(){if(models.SelectedIndex<0)return;Bitmap value;using(var stream=new MemoryStream(AssetImages.Bytes(catalogue[models.SelectedIndex].id)))value=new Bitmap(stream);var previous=bitmap;bitmap=value;sample.Image=value;previous?.Dispose();}
 public void Dispose(){sample.Image=null;bitmap?.Dispose();bitmap=null;dialog.Dispose();}
}
internal sealed class AssetPlacementPreview:IDisposable{
 private RhinoDoc source;private readonly UnitSystem targetUnits;internal InstanceObject Instance{get;private set;}
 /// <summary>
 /// Fails on unset target units, on a file that does not open, on any count of instance objects
 /// other than one, or on a source without units. Each failure disposes the headless document
 /// before rethrowing.
 /// </summary>
 internal AssetPlacementPreview(string file,UnitSystem units){if(units==UnitSystem.None)throw new ArgumentException("Set document units before previewing");targetUnits=units;source=RhinoDoc.OpenHeadless(file);try{if(source==null)throw new IOException("Could not open preview asset");var instances=source.Objects.OfType<InstanceObject>().ToArray();if(instances.Length!=1)throw new InvalidDataException("Expected one preview instance");Instance=instances[0];if(source.ModelUnitSystem==UnitSystem.None)throw new InvalidDataException("Preview asset needs units");}catch{source?.Dispose();source=null;throw;}}
 /// <summary>
 /// Transforms apply right to left: the instance's own transform, scaling from source to target
 /// units, rotation about the world Z axis through the origin, then translation to the point. For
 /// example, a millimetre source in a metre document scales by 0.001, and 90 degrees becomes π/2
 /// radians.
 /// </summary>
 internal Transform TransformAt(Point3d point,double degrees){if(source==null)throw new ObjectDisposedException(nameof(AssetPlacementPreview));if(!point.IsValid||!double.IsFinite(degrees))throw new ArgumentException("Invalid position or angle");double scale=RhinoMath.UnitScale(source.ModelUnitSystem,targetUnits);return Transform.Translation(new Vector3d(point))*Transform.Rotation(degrees*(Math.PI/180),Vector3d.ZAxis,Point3d.Origin)*Transform.Scale(Point3d.Origin,scale)*Instance.InstanceXform;}
 /// <summary>
 /// After this, TransformAt throws ObjectDisposedException.
 /// </summary>
 public void Dispose(){source?.Dispose();source=null;Instance=null;}
}
internal sealed class AssetPointGetter:GetPoint{
 private readonly AssetPlacementPreview preview;private readonly double degrees;
 internal AssetPointGetter(AssetPlacementPreview preview,double degrees){this.preview=preview;this.degrees=degrees;}
 /// <summary>
 /// Draws only while the current point is valid, so the preview must stay undisposed for the whole
 /// lifetime of the getter.
 /// </summary>
 protected override void OnDynamicDraw(GetPointDrawEventArgs e){base.OnDynamicDraw(e);if(e.CurrentPoint.IsValid)e.Display.DrawInstanceDefinition(preview.Instance.InstanceDefinition,preview.TransformAt(e.CurrentPoint,degrees));}
}
}
