/*
 * Holds the persisted Flare defaults, loaded once and cached by Current. Clean clamps stored
 * values back into range after loading.
 */
using Rhino;

namespace Obvitix.Tools.Rhino;

/// <summary>片開き (Flare) の幅・始点・戻りの既定値。</summary>
public sealed class FlareSettings
{
    private const string File = "flare";
    private static FlareSettings? current;

    public double Width { get; set; }
    public double Start { get; set; }
    public string Ease { get; set; } = "linear";
    public bool Both { get; set; }
    public bool Flip { get; set; }

    public static readonly string[] Eases = ["linear", "smooth"];
    public static readonly string[] EaseNames = ["Linear", "Smooth"];

    public static FlareSettings Current
    {
        get
        {
            if (current is not null) return current;

            var s = Store.Load<FlareSettings>(File);
            s.Clean();
            return current = s;
        }
    }

    public void Clean()
    {
        Width = System.Math.Abs(Store.Finite(Width));
        // Start is kept within 0..100.
        Start = System.Math.Max(0, System.Math.Min(100, Store.Finite(Start)));
        // Width is stored as an absolute value, so a negative width becomes positive.
        Ease = Store.OneOf(Ease, Eases);
    }

    public void Save() => Store.Save(File, this);

    public void Reset()
    {
        var d = new FlareSettings();
        Width = d.Width;
        Start = d.Start;
        Ease = d.Ease;
        Both = d.Both;
        Flip = d.Flip;
        Save();
    }

    /// <summary>幅が 0 のときは既定値 1 m をモデル単位にしたもの。</summary>
    public double WidthFor(RhinoDoc doc) => Width == 0 ? RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem) : Width;
}
