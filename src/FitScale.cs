/*
 * Holds the persisted Fit defaults and two commands that use them. FitSettings.Current loads the
 * stored file once, repairs out-of-range values and caches the instance, so the commands and the
 * settings page share one object. FitScalePresetCommand fits the Z size to a numbered preset
 * through FitCommand.Scale. FitSettingsCommand edits axis, mode and anchor, either through a
 * window or on the command line.
 */
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Runtime.InteropServices;

namespace Obvitix.Tools.Rhino;

/// <summary>寸法の設定。<c>Fit</c> / <c>FitScalePreset</c> の既定値を持つ。</summary>
public sealed class FitSettings
{
    public const int PresetCount = 9;
    private const string File = "fitscale";
    private static FitSettings? current;

    public static readonly string[] Axes = ["x", "y", "z", "xyz"];
    public static readonly string[] Modes = ["each", "group"];
    public static readonly string[] Anchors = ["bottom", "top", "center", "world0"];

    public string Axis { get; set; } = "z";
    public string Mode { get; set; } = "each";
    public string Anchor { get; set; } = "bottom";
    public double[] Presets { get; set; } = DefaultPresets();

    /// <summary>
    /// A value of 0 means no last size exists for that axis, and no default is offered.
    /// </summary>
    public double LastZ { get; set; }
    public double LastX { get; set; }
    public double LastY { get; set; }
    public double LastXYZ { get; set; }

    public static double[] DefaultPresets() => [1000, 2000, 3000, 4000, 5000, 6000, 7000, 8000, 9000];

    /// <summary>
    /// Any key other than x, y or xyz reads the Z value, matching how Factors treats unknown keys.
    /// </summary>
    public double LastOf(string axis) => axis switch { "x" => LastX, "y" => LastY, "xyz" => LastXYZ, _ => LastZ };
    public void SetLast(string axis, double v)
    {
        if (axis == "x") LastX = v;
        else if (axis == "y") LastY = v;
        else if (axis == "xyz") LastXYZ = v;
        else LastZ = v;
    }

    /// <summary>寸法を合わせるときの、境界ボックス内の基準点。</summary>
    public static Point3d AnchorOf(BoundingBox bb, string anchor)
    {
        // X and Y always come from the box center, and only Z depends on the anchor. For example,
        // a box spanning Z 10..30 gives 10 for bottom (and any unknown key), 30 for top, 20 for
        // center and 0 for world0.
        var c = bb.Center;
        double z = anchor == "top" ? bb.Max.Z : anchor == "center" ? c.Z : anchor == "world0" ? 0 : bb.Min.Z;
        return new Point3d(c.X, c.Y, z);
    }

    public static FitSettings Current
    {
        get
        {
            if (current is not null) return current;

            var s = Store.Load<FitSettings>(File);
            // An axis that is not in Axes falls back to "z".
            s.Axis = Array.IndexOf(Axes, s.Axis) >= 0 ? s.Axis : "z";
            s.Mode = Store.OneOf(s.Mode, Modes);
            s.Anchor = Store.OneOf(s.Anchor, Anchors);
            var dp = DefaultPresets();
            var p = new double[PresetCount];
            // Each slot keeps its stored value only when it is present and positive. Otherwise it
            // takes that slot's default, so stored [1500, -2] becomes 1500, 2000, then 3000..9000.
            for (int i = 0; i < PresetCount; i++)
                p[i] = s.Presets is not null && i < s.Presets.Length && Pos(s.Presets[i]) > 0 ? s.Presets[i] : dp[i];
            s.Presets = p;
            s.LastZ = Pos(s.LastZ); s.LastX = Pos(s.LastX); s.LastY = Pos(s.LastY); s.LastXYZ = Pos(s.LastXYZ);
            // The repaired instance is cached, and later calls return it without reloading.
            return current = s;
        }
    }

    private static double Pos(double v) => Store.Finite(v) > 0 ? v : 0;
    public void Save() => Store.Save(File, this);

    public void Reset()
    {
        // The Last sizes are not reset, so per-axis defaults survive a reset.
        var d = new FitSettings();
        Axis = d.Axis;
        Mode = d.Mode;
        Anchor = d.Anchor;
        Presets = d.Presets;
        Save();
    }
}

[Guid("d87bbfdb-c50e-400f-bfb2-20d66f86061d")]
public sealed class FitScalePresetCommand : Command
{
    public override string EnglishName => "FitScalePreset";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!Trial.Allow(doc)) return Result.Cancel;

        var set = FitSettings.Current;
        var gi = new GetInteger();
        gi.SetCommandPrompt(Lang.T("プリセット番号 (1-9)", "Preset number (1-9)"));
        // The range is 1..PresetCount inclusive, so index - 1 below is always a valid slot.
        gi.SetLowerLimit(1, false);
        gi.SetUpperLimit(FitSettings.PresetCount, false);
        gi.SetDefaultInteger(1);

        while (true)
        {
            gi.ClearCommandOptions();
            _ = SettingsOption.Add(gi);
            var r = gi.Get();
            // Only a number ends the loop; any result other than an option or a number cancels.
            if (r != GetResult.Option) { if (r == GetResult.Number) break; return Result.Cancel; }
            SettingsOption.Picked(gi, "Fit", mode);
        }
        int index = gi.Number();
        double target = set.Presets[index - 1];

        var picked = Mover.Pick(Lang.T("拡縮するオブジェクトを選択", "Objects to scale"), false, out _, "Fit", mode);
        if (picked is null) return Result.Cancel;

        string unit = doc.GetUnitSystemName(true, false, false, true);
        RhinoApp.WriteLine($"ZSC{index}: {target:0.###} {unit}");
        // A preset always fits the Z size, while Mode and Anchor come from the saved settings.
        return FitCommand.Scale(doc, picked, set, "z", target, "Z", unit);
    }
}

[Guid("69e36734-5eb5-403c-b9f7-f37898f79a76")]
public sealed class FitSettingsCommand : Command
{
    public override string EnglishName => "FitSettings";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // In interactive mode a window is opened; otherwise options are edited on the command
        // line.
        if (mode == RunMode.Interactive) { QuickSettingsWindow.Open("Fit"); return Result.Success; }
        var set = FitSettings.Current;
        while (true)
        {
            // The getter is rebuilt on each pass so every list shows the value just saved.
            var go = new GetOption();
            go.SetCommandPrompt(Lang.T("Fit 設定", "Fit settings"));
            go.AcceptNothing(true);
            int oAxis = go.AddOptionList("Axis", FitCommand.AxisNames, Array.IndexOf(FitSettings.Axes, set.Axis));
            int oMode = go.AddOptionList("Mode", FitCommand.ModeNames, Array.IndexOf(FitSettings.Modes, set.Mode));
            int oAnchor = go.AddOptionList("Anchor", FitCommand.AnchorNames, Array.IndexOf(FitSettings.Anchors, set.Anchor));
            var res = go.Get();
            // Pressing Enter with no option ends the command successfully, and any other
            // non-option result cancels.
            if (res != GetResult.Option) return res == GetResult.Nothing ? Result.Success : Result.Cancel;

            var op = go.Option();
            if (op.Index == oAxis) set.Axis = FitSettings.Axes[op.CurrentListOptionIndex];
            if (op.Index == oMode) set.Mode = FitSettings.Modes[op.CurrentListOptionIndex];
            if (op.Index == oAnchor) set.Anchor = FitSettings.Anchors[op.CurrentListOptionIndex];
            set.Save();
        }
    }
}
