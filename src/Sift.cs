/*
 * Keeps a share of the picked pieces and either selects them or deletes the rest. SiftSettings is
 * loaded once and shared by the command and the settings page, which both write to it, clamp it
 * with Clean and save it. The command picks objects, turns them into units and runs an option
 * prompt that saves after every pass. It then scores each unit with noise at its center and splits
 * the ranked list at the kept count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino;

// Sift: keep a share of the pieces, take away the rest. Noise ranks the
// pieces: the higher a piece's noise value, the sooner it is kept, so the same
// seed picks the same pieces. It sits next to Shuffle, which only reorders.
// One piece is what it is to Move: a whole group with Groups on.

public sealed class SiftSettings
{
    private const string File = "sift";

    /// <summary>
    /// Filled on the first read of Current and reused afterwards, so the command and the page edit
    /// one object.
    /// </summary>
    private static SiftSettings current;

    public static readonly string[] Outputs = ["Select", "Delete"];

    // An old "thinout" file is read as long as no "sift" file has been saved.
    public static SiftSettings Current
    {
        get
        {
            if (current is not null) return current;
            SiftSettings s = Store.Load<SiftSettings>(
                Store.Has(File) || !Store.Has("thinout") ? File : "thinout");
            // Clean runs before caching, so every reader sees Keep within 0 to 100 and Output as a
            // valid index into Outputs.
            s.Clean();
            return current = s;
        }
    }

    public double Keep { get; set; } = 50;
    public int Output { get; set; }
    public Kit.NoiseSpec Noise { get; set; } = new() { Kind = "fbm" };

    public void Clean()
    {
        Keep = Math.Max(0, Math.Min(100, Store.Finite(Keep)));
        Output = Math.Max(0, Math.Min(Outputs.Length - 1, Output));
        Noise ??= new Kit.NoiseSpec { Kind = "fbm" };
        Noise.Clean();
    }

    public void Save() => Store.Save(File, this);

    public void Reset()
    {
        var d = new SiftSettings();
        Keep = d.Keep;
        Output = d.Output;
        Noise = d.Noise;
        Save();
    }
}

[Guid("3eb4249d-fb0f-41c0-a869-b5039f280193")]
public sealed class SiftCommand : Command
{
    public override string EnglishName => "Sift";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!Trial.Allow(doc)) return Result.Cancel;
        var s = SiftSettings.Current;

        RhinoObject[] picked = Mover.Pick(Kit.Lang.T("間引くオブジェクトを選択", "Objects to thin out"), false, out GetResult pick, EnglishName, mode);
        if (picked is null) return Result.Cancel;

        List<ShuffleCommand.Unit> units = RandomCore.Units(doc, picked);
        if (units.Count == 0)
        {
            RhinoApp.WriteLine(Kit.Lang.T("Sift: 使えるものが選ばれていない", "Sift: nothing usable picked"));
            return Result.Nothing;
        }

        GetResult result;
        while (true)
        {
            // The options are rebuilt on each pass from the current settings, so a value changed
            // in one pass shows in the next prompt.
            GetOption go = new();
            go.SetCommandPrompt(Kit.Lang.T("Sift (Enter で適用)", "Sift (Enter applies)"));
            go.AcceptNothing(true);
            OptionDouble keep = new(s.Keep, 0, 100);
            go.AddOptionDouble("Keep", ref keep, "Keep %");
            int optOutput = go.AddOptionList("Output", SiftSettings.Outputs, s.Output);
            var noise = new NoiseOptions(s.Noise);
            noise.Add(go);
            SettingsOption.Add(go);

            result = go.Get();
            // Settings are written back and saved after every Get, whatever its result, so values
            // changed before Escape stay saved even though the command then cancels.
            s.Keep = keep.CurrentValue;
            if (result == GetResult.Option && go.OptionIndex() == optOutput)
                s.Output = go.Option().CurrentListOptionIndex;
            noise.Handle(go);
            s.Clean();
            s.Save();

            // Choosing an option loops back; any other result leaves the loop, and only Enter
            // (Nothing) goes on to apply.
            if (result != GetResult.Option) break;
            SettingsOption.Picked(go, EnglishName, mode);
        }
        if (result != GetResult.Nothing) return Result.Cancel;

        var spec = RandomCore.Scaled(s.Noise, doc);
        var kind = spec.Get();
        int count = units.Count;
        // Rounds count times Keep percent half up, gives at least one piece when Keep is above
        // zero and never more than count. With 7 pieces at 50%, 3.5 + 0.5 floors to 4; with 3
        // pieces at 10%, 0.8 floors to 0 and is raised to 1. The 1e-9 stops a product meant to be
        // exactly .5 from falling just under it.
        int keepN = s.Keep <= 0 ? 0
            : Math.Min(count, Math.Max(1, (int)Math.Floor(count * s.Keep / 100 + 0.5 + 1e-9)));

        // Each unit is scored from the noise at its center's X and Y only; Z plays no part.
        double[] value = units.Select(u => Kit.Noise.Unit(kind,
            Kit.Noise.Value(kind, spec.SeedBits, spec.Scale, u.Center.X, u.Center.Y, 5, 0.5, 2))).ToArray();
        int[] order = Enumerable.Range(0, count)
            .OrderByDescending(i => value[i])
            .ThenBy(i => i) // the same result where noises are tied
            .ToArray();

        // The first keepN units in the ranking are kept and all later ones are cut; every object
        // of a unit lands on the same side.
        List<Guid> kept = order.Take(keepN).SelectMany(i => units[i].Objects).Select(o => o.Id).ToList();
        List<Guid> cut = order.Skip(keepN).SelectMany(i => units[i].Objects).Select(o => o.Id).ToList();

        int deleted = 0;
        // Redraw is held off during the deletes and the selection and turned back on in finally,
        // even if one of them throws.
        doc.Views.RedrawEnabled = false;
        try
        {
            doc.Objects.UnselectAll();
            if (s.Output == 1) // Delete
                foreach (Guid id in cut)
                    if (doc.Objects.Delete(id, true)) deleted++;
            doc.Objects.Select(kept);
        }
        finally
        {
            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();
        }

        RhinoApp.WriteLine(string.Format(Kit.Lang.T("Sift: {1} 個中 {0} 個を残した ({2}%)、{3}、シード {4}、{5}",
                                                     "Sift: kept {0} of {1} piece(s) ({2}%), {3}, seed {4}, {5}"),
            keepN, count, Math.Round(s.Keep, 2), "Noise " + Kit.Noise.Labels[(int)kind],
            spec.Seed, s.Output == 1 ? string.Format(Kit.Lang.T("{0} 個を削除", "{0} object(s) deleted"), deleted) : Kit.Lang.T("残したものを選択", "kept ones selected")));
        return Result.Success;
    }
}

public sealed class SiftPage : SettingsPage
{
    private NumberPick keep;
    private RadioGrid output;
    private NoiseRows noise;

    public override string Title => T("Sift 設定", "Sift Settings");

    protected override Eto.Forms.Control Create()
    {
        keep = Number([10, 25, 50, 75, 90], null, 0, 100, false, 70);
        output = Pick(["Select", "Delete"],
            [T("残すものを選択するだけ (何も消さない)", "only select the kept ones (nothing deleted)"),
             T("残さないものを削除する", "delete the rest")]);
        noise = new NoiseRows(Edited);
        var l = Body();
        l.Rows.Add(new Eto.Forms.TableRow(Caption(T("残す割合 (%)", "Keep (%)")), keep));
        l.Rows.Add(new Eto.Forms.TableRow(null, Note(T("ノイズの値が高いものから残す", "the highest noise values stay"))));
        l.Rows.Add(new Eto.Forms.TableRow(Caption(T("結果", "Output")), output));
        noise.AddTo(l);
        l.Rows.Add(new Eto.Forms.TableRow(null, Note(T("同じ設定なら同じ結果。グループの扱いは Move ページ",
                                                       "the same settings give the same result. groups: see the Move page"))));
        return l;
    }

    protected override void Fill()
    {
        var s = SiftSettings.Current;
        keep.Value = s.Keep;
        output.SelectedIndex = s.Output;
        noise.Fill(s.Noise);
    }

    protected override void Changed()
    {
        var s = SiftSettings.Current;
        s.Keep = keep.Value;
        // SelectedIndex can be -1 when no option is selected; it is raised to 0 (Select) before
        // Clean.
        s.Output = System.Math.Max(0, output.SelectedIndex);
        noise.Read(s.Noise);
        s.Clean();
        s.Save();
    }

    protected override void Reset() => SiftSettings.Current.Reset();
}
