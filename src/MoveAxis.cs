/*
 * Commands that move picked objects along world X, Y or Z by a typed distance. Each concrete
 * command supplies its axis and a stored last distance for that axis, kept in MoveSettings. The
 * base checks Trial, then picks objects with the "Move" settings option. It adds group members if
 * the setting asks, then prompts for the distance, defaulting to the last value or 0. The value is
 * stored and saved, and every object is moved by the same vector.
 */
namespace Obvitix.Tools.Rhino;
using System.Runtime.InteropServices;
using Obvitix.Kit;
using global::Rhino;
using global::Rhino.Commands;
using global::Rhino.Geometry;
using global::Rhino.Input;
using global::Rhino.Input.Custom;

/// <summary>
/// X/Y/Z 単一方向に一定距離だけ移動する。距離既定値は「前回値」を記憶する。
/// </summary>
public abstract class MoveAxisBase : Command
{
  protected abstract Vector3d Axis { get; }
  /// <summary>
  /// Read as the prompt default and written after each entry, one value per axis.
  /// </summary>
  protected abstract double Last { get; set; }

  protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
    if (!Trial.Allow(doc)) return Result.Cancel;

    var set = MoveSettings.Current;

    var objs = Mover.Pick(Lang.T("移動するオブジェクトを選択", "Objects to move"), false, out GetResult res, "Move", mode);
    if (objs == null) return Result.Cancel;
    if (set.Groups) objs = Mover.WithGroups(doc, objs);

    var gn = new GetNumber();
    // Substring(4) strips the first four letters of the command name, so "MoveX" shows as "X".
    gn.SetCommandPrompt(string.Format(Lang.T("{0} 方向の距離", "Distance along {0}"), EnglishName.Substring(4)));
    gn.SetDefaultNumber(set.Distance == "last" ? Last : 0);
    if (gn.Get() != GetResult.Number) return Result.Cancel;

    double d = gn.Number();
    // The distance is stored and saved before the zero check, so an entered 0 is remembered as
    // well.
    Last = d;
    set.Save();
    // Zero leaves the document unchanged.
    if (d == 0) return Result.Nothing;

    var v = Axis * d; // 負値で逆方向に動かす
    // Returns how many objects were transformed, which may be fewer than were picked.
    int moved = Mover.Translate(doc, objs, _ => v, set.SelectMoved);
    RhinoApp.WriteLine(Lang.T("{0}: {1} 個を移動", "{0}: {1} moved"), EnglishName, moved);
    return Result.Success;
  }
}

[Guid("6b57d9d9-e9dd-4e15-9d12-a8d0e6159d60")]
public sealed class MoveXCommand : MoveAxisBase
{
  public override string EnglishName => "MoveX";
  protected override Vector3d Axis => Vector3d.XAxis;
  protected override double Last { get => MoveSettings.Current.LastX; set => MoveSettings.Current.LastX = value; }
}

[Guid("1b8f9d9c-cc72-4e92-8bd8-6d58f31a161d")]
public sealed class MoveYCommand : MoveAxisBase
{
  public override string EnglishName => "MoveY";
  protected override Vector3d Axis => Vector3d.YAxis;
  protected override double Last { get => MoveSettings.Current.LastY; set => MoveSettings.Current.LastY = value; }
}

[Guid("b8dddfa3-c781-4b25-91af-21c552bae45b")]
public sealed class MoveZCommand : MoveAxisBase
{
  public override string EnglishName => "MoveZ";
  protected override Vector3d Axis => Vector3d.ZAxis;
  protected override double Last { get => MoveSettings.Current.LastZ; set => MoveSettings.Current.LastZ = value; }
}
