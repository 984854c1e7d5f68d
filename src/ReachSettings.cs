/*
 * Two saved settings, kept under the store name "reach": To, an index into Tos, and Max. They are
 * loaded and cleaned once, then cached.
 */
using System;

namespace Obvitix.Tools.Rhino;

public sealed class ReachSettings
{
    const string File = "reach";

    public static readonly string[] Tos = { "Nearest", "Each" };

    public int To { get; set; }
    public double Max { get; set; }

    static ReachSettings current;

    public static ReachSettings Current
    {
        get
        {
            if (current != null) return current;
            var s = Store.Load<ReachSettings>(File);
            s.Clean();
            current = s;
            return s;
        }
    }

    public void Clean()
    {
        // To is clamped to the indexes of Tos. Max is passed through Store.Finite and held at zero
        // or above.
        To = Math.Max(0, Math.Min(Tos.Length - 1, To));
        Max = Math.Max(0, Store.Finite(Max));
    }

    public void Save() => Store.Save(File, this);

    public void Reset()
    {
        // A fresh instance gives the defaults, which are copied over and saved.
        var d = new ReachSettings();
        To = d.To;
        Max = d.Max;
        Save();
    }
}
