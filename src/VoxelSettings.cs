/*
 * Holds the voxel tool's stored settings (size, output kind and a Keep flag) as one lazily loaded,
 * shared instance, along with fixed caps on counts. Current loads from the "voxel" store once,
 * runs Clean, and caches the result. Reset copies a fresh instance's defaults and saves them.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
  public sealed class VoxelSettings
  {
    // Caps against runaway: a mistyped size could otherwise freeze Rhino or eat all its memory.
    public const int MaxBoxes = 20000;
    public const long MaxColumns = 4000000;
    public const long MaxLattice = 50000000;
    const string File = "voxel";
    static VoxelSettings current;

    /// <summary>Voxel size in model units (0 = automatic).</summary>
    public double Size { get; set; }

    /// <summary>0 mesh, 1 boxes.</summary>
    public int Output { get; set; }

    public bool Keep { get; set; }

    public static VoxelSettings Current
    {
      get
      {
        if (current != null) { return current; }
        VoxelSettings s = Store.Load<VoxelSettings>(File);
        s.Clean();
        current = s;
        return s;
      }
    }

    public void Clean()
    {
      Size = Math.Max(0, Store.Finite(Size));
      // Output is forced into the range of OutputNames, so 3 becomes 1 (Boxes) and -2 becomes 0
      // (Mesh).
      Output = Math.Max(0, Math.Min(OutputNames.Length - 1, Output));
    }

    public static readonly string[] OutputNames = { "Mesh", "Boxes" };

    public void Save() { Store.Save(File, this); }
    public void Reset()
    {
      VoxelSettings d = new VoxelSettings();
      // The defaults of a fresh instance are Size 0, Output 0 (Mesh) and Keep false.
      Size = d.Size; Output = d.Output; Keep = d.Keep;
      Save();
    }
  }
}
