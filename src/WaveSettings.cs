/*
 * Holds the wave settings as one shared, lazily loaded instance. Current loads it from the store
 * under "wave", cleans it and caches it. Clean brings the values into range, Save writes them
 * back, and Reset copies the defaults from a fresh instance and saves.
 */
using System;

namespace Obvitix.Tools.Rhino {
  // The wave's picks: amplitude, wave length, direction, the axis it moves along and the phase;
  // kept through the store.
  public sealed class WaveSettings {
    const string File = "wave";
    static WaveSettings current;

    /// <summary>
    /// Direction and Along are indexes into these arrays, and Clean clamps them to their bounds.
    /// </summary>
    public static readonly string[] Directions = { "X", "Y" };
    public static readonly string[] Alongs = { "Z", "Side", "Normal" };

    // mm
    public double Amplitude { get; set; } = 100;
    // mm
    public double Length { get; set; } = 1000;
    public int Direction { get; set; }
    public int Along { get; set; }
    // degrees
    public double Phase { get; set; }

    public static WaveSettings Current {
      get {
        if (current != null) return current;
        var s = Store.Load<WaveSettings>(File);
        s.Clean();
        current = s;
        return s;
      }
    }

    public void Clean() {
      Amplitude = Store.Finite(Amplitude);
      // The length is made positive, so -500 becomes 500, and zero falls back to 1000.
      Length = Math.Abs(Store.Finite(Length));
      if (Length <= 0) Length = 1000;
      // Clamping example: a Direction of 5 becomes 1 and -2 becomes 0.
      Direction = Math.Max(0, Math.Min(Directions.Length - 1, Direction));
      Along = Math.Max(0, Math.Min(Alongs.Length - 1, Along));
      // C# % keeps the sign: 450 becomes 90, while -390 becomes -30.
      Phase = Store.Finite(Phase) % 360;
    }

    public void Save() => Store.Save<WaveSettings>(File, this);

    public void Reset() {
      // The fresh instance gives the initializer defaults: amplitude 100, length 1000, and 0 for
      // the rest.
      var d = new WaveSettings();
      Amplitude = d.Amplitude;
      Length = d.Length;
      Direction = d.Direction;
      Along = d.Along;
      Phase = d.Phase;
      Save();
    }
  }
}
