/*
 * Holds the square eraser's saved size and two flags, loaded once from the "erase" store, cached,
 * and written back by Save.
 */
using System;

namespace Obvitix.Tools.Rhino;

/// <summary>
/// Saved defaults of the square eraser.
/// </summary>
public sealed class EraseSettings
{
    private const string File = "erase";

    public const int MinSize = 2;
    public const int MaxSize = 400;

    public bool Whole { get; set; }

    public bool All { get; set; }

    public int Size { get; set; } = 20;

    private static EraseSettings current;

    public static EraseSettings Current
    {
        get
        {
            if (current != null)
                return current;
            var s = Store.Load<EraseSettings>(File);
            s.Clean();
            current = s;
            return s;
        }
    }

    /// <summary>
    /// Only Size is clamped, to 2 through 400; the two flags need no bounds.
    /// </summary>
    public void Clean() => Size = Math.Max(MinSize, Math.Min(MaxSize, Size));

    public void Save() => Store.Save(File, this);

    public void Reset()
    {
        // Defaults come from a fresh instance: size 20, both flags off.
        var d = new EraseSettings();
        Size = d.Size;
        Whole = d.Whole;
        All = d.All;
        Save();
    }
}
