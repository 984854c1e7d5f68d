using System;

namespace Obvitix.Tools.Rhino;

/// <summary>
/// The settings of Pixel, kept on the computer: how many cells, the shape,
/// the pattern, the largest value, the smallest dot to draw, whether the
/// values are inverted, and the width the model is made in.
/// </summary>
public sealed class PixelSettings
{
    private const string File = "pixel";

    public static readonly string[] Shapes = { "Circle", "Square", "Diamond" };
    public static readonly string[] Patterns = { "Square", "Hex" };

    private static PixelSettings? current;

    public int Cells { get; set; } = 40;
    public int Shape { get; set; }
    public int Pattern { get; set; }
    public int Max { get; set; } = 100;
    /// <summary>The smallest dot to draw, in percent.</summary>
    public int MinDot { get; set; } = 8;
    public bool Invert { get; set; }
    /// <summary>The width the model is made in, in its own units.</summary>
    public double Width { get; set; } = 1000;

    public static PixelSettings Current
    {
        get
        {
            if (current != null)
            {
                return current;
            }
            // Loaded once and cached, so every caller shares and edits the same instance until the
            // process ends.
            var loaded = Store.Load<PixelSettings>(File);
            loaded.Clean();
            current = loaded;
            return loaded;
        }
    }

    public void Clean()
    {
        // Clamping brings out-of-range stored values back into range instead of rejecting them.
        // Shape and Pattern stay valid indexes into their arrays.
        Cells = Math.Max(2, Math.Min(500, Cells));
        Shape = Math.Max(0, Math.Min(Shapes.Length - 1, Shape));
        Pattern = Math.Max(0, Math.Min(Patterns.Length - 1, Pattern));
        Max = Math.Max(10, Math.Min(150, Max));
        MinDot = Math.Max(0, Math.Min(100, MinDot));
        // Store.Finite runs before the clamp, so a NaN never reaches Math.Max or Math.Min. A width
        // at the lower bound means none was set, so it reverts to 1000.
        Width = Math.Max(1e-6, Math.Min(1e9, Store.Finite(Width)));
        if (Width <= 1e-6)
        {
            Width = 1000;
        }
    }

    public void Save()
    {
        Store.Save(File, this);
    }

    public void Reset()
    {
        // The defaults come from a new instance, so they are defined in one place: the property
        // initializers.
        var d = new PixelSettings();
        Cells = d.Cells;
        Shape = d.Shape;
        Pattern = d.Pattern;
        Max = d.Max;
        MinDot = d.MinDot;
        Invert = d.Invert;
        Width = d.Width;
        Save();
    }
}
