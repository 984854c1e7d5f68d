using System;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino;

/// <summary>
/// Stored settings for facing objects: which compass direction counts as the front, which
/// pivot is used, and the Away flag.
/// </summary>
public sealed class FaceToSettings
{
    private const string File = "faceto";

    public static readonly string[] Fronts = { "MinusY", "PlusY", "MinusX", "PlusX" };
    /// <summary>
    /// Each angle matches Fronts by index: MinusY −90°, PlusY 90°, MinusX 180°, PlusX 0°, measured
    /// from +X. The two arrays must stay the same length and order.
    /// </summary>
    private static readonly double[] FrontDeg = { -90, 90, 180, 0 };
    public static readonly string[] Pivots = { "Insertion", "Center", "Base" };

    public string Front { get; set; } = "MinusY";
    public string Pivot { get; set; } = "Insertion";
    public bool Away { get; set; }

    private static FaceToSettings current;
    public static FaceToSettings Current
    {
        get
        {
            // Settings are loaded once and cached; later edits go through the same instance.
            if (current != null) return current;
            var s = Store.Load<FaceToSettings>(File);
            // Stored strings that are not in the allowed lists are replaced through OneOf before
            // use.
            s.Front = Store.OneOf(s.Front, Fronts);
            s.Pivot = Store.OneOf(s.Pivot, Pivots);
            return current = s;
        }
    }

    /// <summary>the stored front, as an angle about Z measured from +X, in radians</summary>
    public double FrontAngle =>
        FrontDeg[Math.Max(0, Array.IndexOf(Fronts, Front))] * Math.PI / 180.0;

    public void Save() => Store.Save(File, this);
    /// <summary>
    /// Defaults come from a new instance, so they always match the property initialisers, and the
    /// reset is saved at once.
    /// </summary>
    public void Reset() { var d = new FaceToSettings(); Front = d.Front; Pivot = d.Pivot; Away = d.Away; Save(); }
}
