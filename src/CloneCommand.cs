/*
 * Duplicates picked objects in place a chosen number of times. CloneSettings holds the count and
 * is loaded once and clamped. RunCommand offers that count as the default, then overwrites it with
 * the typed number and saves it before copying.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino;

/// <summary>Clone settings: the count the command offers first, and the
/// last one typed is kept.</summary>
public sealed class CloneSettings
{
    public const int Max = 9999;
    private const string File = "clone";
    public int Count { get; set; } = 9;

    private static CloneSettings current;
    public static CloneSettings Current
    {
        get
        {
            if (current != null) return current;
            var s = Store.Load<CloneSettings>(File);
            // A stored count outside 1 to Max is pulled back into range, so 0 loads as 1 and 20000
            // loads as 9999.
            s.Count = Math.Max(1, Math.Min(Max, s.Count));
            return current = s;
        }
    }
    public void Save() { Store.Save(File, this); }
    public void Reset()
    {
        // A fresh instance supplies the default count of 9.
        var d = new CloneSettings();
        Count = d.Count;
        Save();
    }
}

/// <summary>Clone: copies each picked object the given number of
/// times, in place, and leaves the copies selected.</summary>
[System.Runtime.InteropServices.Guid("55184d1b-fdbe-48be-b59a-24d0409442a5")]
public sealed class CloneCommand : global::Rhino.Commands.Command
{
    public override string EnglishName => "Clone";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!Trial.Allow(doc)) return Result.Cancel;

        var set = CloneSettings.Current;
        var objs = Mover.Pick(Obvitix.Kit.Lang.T("複製するオブジェクトを選択", "Objects to clone"), false, out _, EnglishName, mode);
        if (objs == null) return Result.Cancel;

        var get = new GetInteger();
        get.SetCommandPrompt(string.Format(Obvitix.Kit.Lang.T("個数 (最大 {0})", "Count (max {0})"), CloneSettings.Max));
        // The false flags make both limits inclusive, so 1 and Max are both accepted.
        get.SetLowerLimit(1, false);
        get.SetUpperLimit(CloneSettings.Max, false);
        GetResult got;
        while (true)
        {
            // The default is read again on each pass, so it follows any change to set.Count made
            // while an option was handled. The options are cleared before they are added again, so
            // they do not pile up.
            get.SetDefaultInteger(set.Count);
            get.ClearCommandOptions();
            SettingsOption.Add(get);
            got = get.Get();
            if (got != GetResult.Option) break;
            SettingsOption.Picked(get, EnglishName, mode);
        }
        if (got != GetResult.Number) return Result.Cancel;
        int n = get.Number();
        set.Count = n;
        set.Save();

        var made = new List<Guid>();
        doc.Views.RedrawEnabled = false;
        try
        {
            foreach (var ro in objs)
                for (int i = 0; i < n; i++)
                {
                    // An identity transform that keeps the original adds a copy that has not
                    // moved. For 3 objects and n = 9 this runs 27 times.
                    Guid g = doc.Objects.Transform(ro, Transform.Identity, false);
                    if (g != Guid.Empty) made.Add(g);
                }
        }
        finally
        {
            // This sits in finally so that redraw is turned back on and the copies made so far are
            // selected even if copying throws.
            doc.Objects.UnselectAll();
            doc.Objects.Select(made);
            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();
        }
        RhinoApp.WriteLine("Clone x{0}: {1}", n, made.Count);
        return Result.Success;
    }
}
