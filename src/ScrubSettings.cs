/*
 * Holds the scrub options stored under "scrub"; Current loads and cleans them on first use, then
 * hands out the same cached instance.
 */
namespace Obvitix.Tools.Rhino
{
  using System;

  public sealed class ScrubSettings
  {
    private const string File = "scrub";
    public bool Dust { get; set; } = true;
    public bool Doubles { get; set; } = true;
    public bool Bare { get; set; } = true;

    public double Tiny { get; set; }

    private static ScrubSettings current;

    public static ScrubSettings Current
    {
      get {
        if (current != null) {
          return current;
        }

        var s = Store.Load<ScrubSettings>(File);
        s.Clean();
        current = s;
        return s;
      }
    }

    public void Clean()
    {
      // A negative Tiny becomes 0.
      Tiny = Math.Max(0, Store.Finite(Tiny));
    }

    public void Save()
    {
      Store.Save(File, this);
    }

    /// <summary>
    /// Copies defaults onto this instance rather than replacing it, so holders of Current see the
    /// reset; Tiny goes back to 0.
    /// </summary>
    public void Reset()
    {
      var d = new ScrubSettings();
      Dust = d.Dust;
      Doubles = d.Doubles;
      Bare = d.Bare;
      Tiny = d.Tiny;
      Save();
    }
  }
}
