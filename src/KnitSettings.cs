namespace Obvitix.Tools.Rhino;

// The settings of Knit, kept in their own store file. Loaded numbers are made finite and clamped, and Mode is
// clamped into the range of Modes.
public sealed class KnitSettings
{
    public const double ZTol = 0.1;
    public double Distance { get; set; } = 10.0;
    public double FlashMin { get; set; } = 10.0;
    public double FlashMax { get; set; } = 300.0;
    public bool SameLevel { get; set; } = true;
    public bool Join { get; set; } = true;
    public bool Flash { get; set; } = true;
    public bool Mark { get; set; }
    public int Mode { get; set; }

    public static readonly string[] Modes = new[] { "Snap", "Bridge" };

    const string File = "knit";
    static KnitSettings current;
    /// <summary>
    /// Loaded and clamped once on first use; later reads share the same instance.
    /// </summary>
    public static KnitSettings Current => current ?? (current = Clamped());

    public void Clamp()
    {
        // A non-finite stored number is made finite first, then negatives become 0.
        Distance = System.Math.Max(0.0, Store.Finite(Distance));
        FlashMin = System.Math.Max(0.0, Store.Finite(FlashMin));
        // FlashMax is clamped after FlashMin and never below it, so the range is never reversed,
        // e.g. 5 and 2 become 5 and 5.
        FlashMax = System.Math.Max(FlashMin, Store.Finite(FlashMax));
        // A stored Mode outside 0 to 1 is clamped to the nearest end, so Modes[Mode] can always be
        // read.
        Mode = System.Math.Max(0, System.Math.Min(Modes.Length - 1, Mode));
    }

    public void Save() { Store.Save(File, this); }

    // Reset puts every setting back to its default and saves.
    public void Reset()
    {
        // Defaults come from a fresh instance, so they are written only in the property
        // initializers.
        KnitSettings fresh = new KnitSettings();
        Distance = fresh.Distance;
        FlashMin = fresh.FlashMin;
        FlashMax = fresh.FlashMax;
        SameLevel = fresh.SameLevel;
        Join = fresh.Join;
        Flash = fresh.Flash;
        Mark = fresh.Mark;
        Mode = fresh.Mode;
        Save();
    }

    static KnitSettings Clamped()
    {
        KnitSettings o = Store.Load<KnitSettings>(File);
        o.Clamp();
        return o;
    }
}
