using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino;

// Shuffle: swap the places of the pieces — every piece goes to a place another
// one held, nobody stays put. The items are the same Move sees: a block is one
// piece, and the Move page's Groups option treats a whole group as one piece.
// The assignment is a derangement (every target a derangement can pick is
// equally likely) and the same seed reproduces it.

[Guid("340f1905-a4d3-4129-99b9-e4f1a523bf4c")]
public sealed class ShuffleCommand : Command
{
    public override string EnglishName => "Shuffle";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!Trial.Allow(doc)) return Result.Cancel;
        var s = ShuffleSettings.Current;

        GetObject go = new();
        go.SetCommandPrompt(Kit.Lang.T("入れ替えるオブジェクトを選択", "Objects to shuffle"));
        go.EnablePreSelect(true, true);
        go.SubObjectSelect = false;
        Picks.Keep(go);
        GetResult result;
        while (true)
        {
            go.ClearCommandOptions();
            SettingsOption.Add(go);
            // Keeps asking while an option is clicked, so the settings can be changed before
            // picking ends.
            result = go.GetMultiple(1, 0);
            if (result != GetResult.Option) break;
            SettingsOption.Picked(go, EnglishName, mode);
            Picks.Option(go);
        }
        if (result != GetResult.Object)
        {
            Picks.Release(go);
            return Result.Cancel;
        }
        Picks.Release(go);
        var picked = go.Objects()
            .Select(o => o.Object())
            .Where(o => o is not null)
            .ToArray();

        List<Unit> units = Units(doc, picked, MoveSettings.Current.Groups);
        // With fewer than two pieces no derangement exists, so the command stops here.
        if (units.Count < 2)
        {
            RhinoApp.WriteLine(Kit.Lang.T("Shuffle: 2 個以上必要 ({0} 個)", "Shuffle: 2 or more pieces needed ({0} given)"), units.Count);
            return Result.Nothing;
        }

        // A seed of zero or less means draw a fresh one; the draw starts at 1 so the printed seed
        // can be typed back in and reproduce this run.
        int fixedSeed = s.FixedSeed > 0 ? s.FixedSeed : new Random().Next(1, int.MaxValue);
        // Same order on every run, so one seed means one result even when the
        // picking order differed.
        units.Sort((a, b) => Order(a.Center, b.Center));
        int[] target = Derange(units.Select(u => u.Center).ToArray(),
                               new Random(fixedSeed),
                               doc.ModelAbsoluteTolerance);

        var by = new Dictionary<Guid, Vector3d>();
        for (int k = 0; k < units.Count; k++)
        {
            // Each piece moves by the offset to the center of the place it takes over, so every
            // target center is reached exactly once.
            Vector3d move = units[target[k]].Center - units[k].Center;
            // Every object of a group-unit gets the same offset, which keeps the group rigid.
            foreach (RhinoObject o in units[k].Objects) by[o.Id] = move;
        }

        RhinoObject[] all = units.SelectMany(u => u.Objects).ToArray();
        // Objects with no entry get null, so nothing outside the units is moved.
        Mover.Translate(doc, all,
            o => by.TryGetValue(o.Id, out Vector3d move) ? move : (Vector3d?)null,
            MoveSettings.Current.SelectMoved);

        RhinoApp.WriteLine(Kit.Lang.T("Shuffle: {0} 個、シード {1}", "Shuffle: {0} pieces, seed {1}"), units.Count, fixedSeed);
        return Result.Success;
    }

    internal sealed class Unit
    {
        public RhinoObject[] Objects;
        public Point3d Center;
    }

    // The units Move and Shuffle use: each picked object on its own, or, with
    // Groups on, the whole groups the picked objects belong to.
    internal static List<Unit> Units(RhinoDoc doc, RhinoObject[] picked, bool groups)
    {
        var units = new List<Unit>();
        var taken = new HashSet<Guid>();
        foreach (RhinoObject first in picked)
        {
            // With Groups on, a later pick can already belong to an earlier unit; skipping it
            // keeps every object in one unit only.
            if (taken.Contains(first.Id)) continue; // already inside a group-unit
            RhinoObject[] objs = [first];
            if (groups)
                // A chain (B joins groups) takes more than one pass.
                while (Mover.WithGroups(doc, objs) is RhinoObject[] grown
                       && grown.Length != objs.Length)
                    objs = grown;
            // Drops objects some earlier unit claimed, so two units never share an object.
            objs = objs.Where(m => taken.Add(m.Id)).ToArray();
            BoundingBox b = Mover.Box(objs);
            // A unit with nothing left, or with no valid box, has no center to move and is left
            // out.
            if (objs.Length == 0 || !b.IsValid) continue;
            units.Add(new Unit { Objects = objs, Center = b.Center });
        }
        return units;
    }

    // A total order on points (X, then Y, then Z) for the sort above.
    private static int Order(Point3d a, Point3d b)
    {
        // Equal centers compare as 0, so their relative order is whatever the sort leaves; with
        // distinct centers the order is fully fixed.
        int c = a.X.CompareTo(b.X);
        if (c == 0) c = a.Y.CompareTo(b.Y);
        if (c == 0) c = a.Z.CompareTo(b.Z);
        return c;
    }

    // A derangement: every piece lands farther than the tolerance from where
    // it was. Permute the identity, reject a try that leaves a piece in place,
    // take the first that moves everything; if a thousand tries all fail
    // (only ever near a duplicated position), fall back to a single cycle,
    // which moves every index always.
    private static int[] Derange(Point3d[] at, Random rnd, double tol)
    {
        int n = at.Length;
        var move = new int[n];
        for (int t = 0; t < 1000; t++)
        {
            for (int i = 0; i < n; i++) move[i] = i;
            // Fisher-Yates: each permutation equally likely, so the accepted ones are uniform over
            // derangements.
            for (int i = n - 1; i > 0; i--)
            {
                int j = rnd.Next(i + 1);
                (move[i], move[j]) = (move[j], move[i]);
            }
            bool clean = true;
            for (int i = 0; i < n && clean; i++)
                clean = at[i].DistanceTo(at[move[i]]) > tol;
            if (clean) return move;
        }
        for (int i = 0; i < n; i++) move[i] = i;
        for (int i = n - 1; i > 0; i--)
        {
            // Sattolo's variant: j below i yields one n-cycle, so no index maps to itself.
            int j = rnd.Next(i);
            (move[i], move[j]) = (move[j], move[i]);
        }
        return move;
    }
}

public sealed class ShufflePage : SettingsPage
{
    private NumberPick seed;

    public override void Concept(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p) =>
    Bands.ZShuffle(g, r, p);

    public override string Title => T("Shuffle 設定", "Shuffle Settings");

    protected override Eto.Forms.Control Create()
    {
        // Zero is offered as "Random", matching the command's draw on a non-positive seed.
        seed = Number([0], ["Random"], 0, int.MaxValue, true, 90);
        var l = Body();
        l.Rows.Add(new Eto.Forms.TableRow(Caption(T("シード", "Seed")), seed));
        l.Rows.Add(new Eto.Forms.TableRow(null, Note(T("0 は毎回ちがう並び (使ったシードを表示)。同じシードなら同じ並び",
                                                       "0 draws a new one each run (printed); the same seed gives the same shuffle"))));
        l.Rows.Add(new Eto.Forms.TableRow(null, Note(T("グループの扱いは Move ページ", "groups: see the Move page"))));
        return l;
    }

    protected override void Fill() => seed.Value = ShuffleSettings.Current.FixedSeed;

    protected override void Changed()
    {
        var s = ShuffleSettings.Current;
        s.FixedSeed = seed.IntValue;
        s.Save();
    }

    protected override void Reset() => ShuffleSettings.Current.Reset();
}
