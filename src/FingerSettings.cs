using System;
using System.Text.Json;
using Rhino;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
  /// <summary>Finger joint settings: the fingers are given by count or by finger width, with a clearance.</summary>
  public sealed class FingerSettings
  {
    private const string File = "finger";
    private static FingerSettings current;

    public string By { get; set; } = "count";  // "count" = Count fingers, "width" = how wide
    public int Count { get; set; } = 5;
    public double Width { get; set; } = 30.0;  // width of one finger
    public double Clearance { get; set; }

    public static readonly string[] Bys = { "count", "width" };      // stored values; ByNames are the menu labels, in the same order
    public static readonly string[] ByNames = { "Count", "Width" };

    public static FingerSettings Current
    {
      get
      {
        // Settings are loaded and clamped once, then the same instance is reused.
        if (current != null) return current;
        FingerSettings s = Store.Load<FingerSettings>(File);
        s.Clamp();
        current = s;
        return s;
      }
    }

    public void Clamp()
    {
      By = Store.OneOf(By, Bys);
      Count = Math.Max(3, Math.Min(999, Count));
      // Even counts are raised to the next odd; since 999 is odd, the upper bound still holds.
      if (Count % 2 == 0) Count++;
      Width = Store.Finite(Width);
      // A non-positive width falls back to the default so Fingers never divides by zero or a
      // negative.
      if (Width <= 0) Width = 30;
      Clearance = Store.Finite(Clearance);
    }

    public void Save() => Store.Save(File, this);

    public void Reset()
    {
      var d = new FingerSettings();
      By = d.By;
      Count = d.Count;
      Width = d.Width;
      Clearance = d.Clearance;
      // Reset saves immediately, so the defaults persist without a separate Save.
      Save();
    }

    /// <summary>The odd number of fingers for a wall of the given length: either Count, or the length
    /// divided by Width, rounded to the nearest odd number and never fewer than 3.</summary>
    public int Fingers(double length)
    {
      if (By == "count") return Count;                                // already odd, clamped in range
      if (length / Width >= 1e9) return int.MaxValue;                 // also NaN
      int n = (int)Math.Round(length / Width);
      // Example with Width 30: length 130 gives 4.33, rounded to 4, and since 4.33 > 4 it becomes
      // 5. Length 120 gives exactly 4, which becomes 3.
      if (n % 2 == 0) n += length / Width > n ? 1 : -1;               // the nearest odd
      // The floor of 3 also catches short walls where rounding gives 1 or less.
      return Math.Max(3, n);
    }
  }
}
