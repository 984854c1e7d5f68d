/*
 * Gives the picked objects clearly different object colours, using the palettes of the random
 * layer colours command. RunCommand repeats the prompt until objects are chosen and saves the
 * options after every prompt. It then draws one colour per key (object, lowest group or block
 * definition) from RandomLayerColorsCommand.Next, using the saved seed or a fresh one. Each colour
 * is written as the object colour, with the object as colour source.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino;

/// <summary>Dyes objects in clearly different colours: one colour per object, group or block,
/// set as the object colour. The palette options match RandomLayerColors.</summary>
[System.Runtime.InteropServices.Guid("62c404c4-5e36-4596-b326-00bde900e34c")]
public sealed class DyeCommand : Command
{
    /// <summary>
    /// XORed into the seed before mixing; DyePage passes the same value when it samples its palette
    /// previews.
    /// </summary>
    internal const ulong Salt = 0x4459_454F_424Au; // "DYEOBJ"

    public override string EnglishName => "Dye";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!Trial.Allow(doc))
            return Result.Cancel;

        DyeSettings set = DyeSettings.Current;

        var go = new GetObject();
        go.EnablePreSelect(true, true);
        go.SubObjectSelect = false;
        go.GroupSelect = true;
        Picks.Keep(go);

        GetResult res;
        while (true)
        {
            // The options are rebuilt from the settings on each pass, so a value clamped by Clean
            // shows up in the next prompt.
            var huefrom = new OptionDouble(set.HueFrom, 0, 360);
            var hueto = new OptionDouble(set.HueTo, 0, 360);
            var mingap = new OptionDouble(set.MinGap, 0, 180);
            var seed = new OptionInteger(set.Seed, 0, int.MaxValue);
            go.ClearCommandOptions();
            go.SetCommandPrompt(Lang.T("色を付けるオブジェクトを選択",
                "Objects to colour"));
            int iPalette = go.AddOptionList("Palette", RandomLayerColorsSettings.Palettes, set.Palette);
            int iTone = go.AddOptionList("Tone", RandomLayerColorsSettings.Tones, set.Tone);
            go.AddOptionDouble("HueFrom", ref huefrom,
                Lang.T("HueFrom (Hue パレット、度)", "HueFrom (Hue palette, degrees)"));
            go.AddOptionDouble("HueTo", ref hueto,
                Lang.T("HueTo (Hue パレット、度)", "HueTo (Hue palette, degrees)"));
            go.AddOptionDouble("MinGap", ref mingap,
                Lang.T("MinGap 色相の最小間隔 (度)", "MinGap between hues (degrees)"));
            int iBy = go.AddOptionList("By", DyeSettings.Bys, set.By);
            go.AddOptionInteger("Seed",
                ref seed, Lang.T("シード (0 = 毎回新しく)", "Seed (0 = new each run)"));
            SettingsOption.Add(go);

            // At least one object, with no upper limit.
            res = go.GetMultiple(1, 0);
            // The number options are read back after every prompt.
            set.HueFrom = huefrom.CurrentValue;
            set.HueTo = hueto.CurrentValue;
            set.MinGap = mingap.CurrentValue;
            set.Seed = seed.CurrentValue;
            // List options arrive as an option result.
            if (res == GetResult.Option)
            {
                int i = go.OptionIndex();
                if (i == iPalette)
                    set.Palette = go.Option().CurrentListOptionIndex;
                else if (i == iTone)
                    set.Tone = go.Option().CurrentListOptionIndex;
                else if (i == iBy)
                    set.By = go.Option().CurrentListOptionIndex;
            }
            set.Clean();
            // Saving happens on every pass, including a final one that cancels, so option changes
            // made before cancelling are kept.
            set.Save();
            if (res != GetResult.Option)
                break;
            SettingsOption.Picked(go, EnglishName, mode);
            // After an option pick, preselection is switched off for the following prompts.
            go.EnablePreSelect(false, true);
            Picks.Option(go);
        }

        if (res != GetResult.Object)
        {
            Picks.Release(go);
            return Result.Cancel;
        }
        Picks.Release(go);

        // Duplicates by Id are dropped, so each object is coloured and counted once.
        List<RhinoObject> objectList = go.Objects()
            .Select(o => o.Object())
            .Where(o => o != null)
            .GroupBy(o => o.Id).Select(g => g.First()).ToList();

        // What one colour covers: one per group (ungrouped objects stand alone), or every
        // instance of a block alike, else one per object
        string Key(RhinoObject o)
        {
            // An object in several groups is keyed by the lowest group index: groups 3 and 7 give
            // "g3". The "g" and "b" prefixes keep group and block keys apart from object Ids.
            if (set.By == 1)
            {
                int[] list = o.GetGroupList();
                if (list != null && list.Length > 0)
                    return "g" + list.Min();
            }
            // Under Block, objects that are not block instances fall back to their own Id, as
            // ungrouped objects do under Group.
            if (set.By == 2 && o is InstanceObject instance && instance.InstanceDefinition != null)
                return "b" + instance.InstanceDefinition.Id;
            return o.Id.ToString();
        }

        if (objectList.Count == 0)
            return Result.Nothing;

        // A seed of 0 draws one from 1 up to int.MaxValue minus one; the value used is printed so
        // the run can be repeated.
        int seedValue = set.Seed == 0 ? new Random().Next(1, int.MaxValue) : set.Seed;
        var rnd = new SplitMix64(Noise.Mix((ulong)seedValue ^ Salt));
        RandomLayerColorsSettings settings = set.Dealer();
        var hues = new List<double>(); // every hue for greatest distance
        var colors = new Dictionary<string, Color>(); // one per key: grouped objects share it
        int changed = 0;
        foreach (RhinoObject o in objectList)
        {
            string key = Key(o);
            if (!colors.TryGetValue(key, out Color c))
                colors[key] = c = RandomLayerColorsCommand.Next(settings, rnd, hues);
            ObjectAttributes attr = o.Attributes.Duplicate();
            attr.ObjectColor = c;
            attr.ColorSource = ObjectColorSource.ColorFromObject;
            if (doc.Objects.ModifyAttributes(o, attr, true))
                changed++;
        }
        doc.Views.Redraw();
        // Tone is left out of the summary for palette index 3, the near-neutral palette on the
        // settings page, which does not use tone.
        RhinoApp.WriteLine(string.Format(Lang.T(
                "Dye: {0} 個に {1} 色、{2}、シード {3}",
                "Dye: {0} object(s), {1} colour(s), {2}, seed {3}"),
            changed, colors.Count, RandomLayerColorsSettings.Palettes[set.Palette]
                + (set.Palette == 3 ? "" : " " + RandomLayerColorsSettings.Tones[set.Tone]), seedValue));
        // Only objects whose attributes were actually modified count; with none the result is
        // Nothing.
        return changed > 0 ? Result.Success : Result.Nothing;
    }
}
