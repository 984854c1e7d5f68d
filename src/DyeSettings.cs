/*
 * Holds the Dye command's saved choices, loaded once from the "dye" store into one shared instance
 * that the command and its settings page both edit, clamped by Clean and written back by Save.
 */
using System;

namespace Obvitix.Tools.Rhino;

/// <summary>Saved defaults of the Dye command.</summary>
public sealed class DyeSettings
{
    private const string File = "dye";

    /// <summary>Object, Group or Block: what one colour covers.</summary>
    public static readonly string[] Bys = { "Object", "Group", "Block" };

    public int Palette { get; set; }

    public int Tone { get; set; } = 1;

    public double HueFrom { get; set; } = 200;

    public double HueTo { get; set; } = 260;

    public double MinGap { get; set; } = 8;

    /// <summary>What one colour covers, an index into <see cref="Bys"/>.</summary>
    public int By { get; set; }

    public int Seed { get; set; }

    private static DyeSettings current;

    public static DyeSettings Current
    {
        get
        {
            if (current != null)
                return current;
            var s = Store.Load<DyeSettings>(File);
            s.Clean();
            current = s;
            return s;
        }
    }

    public void Clean()
    {
        // Palette and Tone are bounded by the lists in RandomLayerColorsSettings, which Dealer
        // hands them to; hues stay within 0 to 360, the gap within 0 to 180, and the seed does not
        // go below 0.
        Palette = Math.Max(0, Math.Min(RandomLayerColorsSettings.Palettes.Length - 1, Palette));
        Tone = Math.Max(0, Math.Min(RandomLayerColorsSettings.Tones.Length - 1, Tone));
        HueFrom = Math.Max(0, Math.Min(360, Store.Finite(HueFrom)));
        HueTo = Math.Max(0, Math.Min(360, Store.Finite(HueTo)));
        MinGap = Math.Max(0, Math.Min(180, Store.Finite(MinGap)));
        By = Math.Max(0, Math.Min(Bys.Length - 1, By));
        Seed = Math.Max(0, Seed);
    }

    public void Save() => Store.Save(File, this);

    public void Reset()
    {
        // A fresh instance supplies the defaults: tone 1, hues 200 to 260, gap 8, all else 0.
        var d = new DyeSettings();
        Palette = d.Palette;
        Tone = d.Tone;
        HueFrom = d.HueFrom;
        HueTo = d.HueTo;
        MinGap = d.MinGap;
        By = d.By;
        Seed = d.Seed;
        Save();
    }

    /// <summary>
    /// A negative palette or tone keeps the saved value; DyePage passes a palette here to preview
    /// each strip with the other settings unchanged.
    /// </summary>
    public RandomLayerColorsSettings Dealer(int palette = -1, int tone = -1) => new RandomLayerColorsSettings
    {
        Palette = palette < 0 ? Palette : palette,
        Tone = tone < 0 ? Tone : tone,
        HueFrom = HueFrom,
        HueTo = HueTo,
        MinGap = MinGap,
    };
}
