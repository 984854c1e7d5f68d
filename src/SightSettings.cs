/*
 * Holds a Radius and a Repeat flag, loaded once from the "sight" store and cached for later reads.
 * Loading clamps Radius to zero or more; Reset restores the defaults of zero and false and saves
 * them at once.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino;

public sealed class SightSettings
{
    private const string File = "sight";
    private static SightSettings current;

    public double Radius { get; set; }
    public bool Repeat { get; set; }

    public static SightSettings Current
    {
        get
        {
            if (current is not null) return current;
            var s = Store.Load<SightSettings>(File);
            s.Radius = Math.Max(0, Store.Finite(s.Radius));
            return current = s;
        }
    }

    public void Save() => Store.Save(File, this);

    public void Reset()
    {
        var d = new SightSettings();
        Radius = d.Radius;
        Repeat = d.Repeat;
        Save();
    }
}
