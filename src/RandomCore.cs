/*
 * Shared scaffolding for commands that give each picked cluster its own random value and turn it
 * into a transform. RandomCore groups the picked objects into units, orders them, finds each
 * unit's pivot and local axes, and draws one value per unit from a uniform, truncated-normal or
 * noise distribution. RangeSettings holds Min, Max, Distribution and Noise, clamps them and
 * persists them. RangeCommand picks objects and runs an option loop that saves the settings after
 * every pass. It then runs a live preview and recomputes the final per-unit transforms from the
 * accepted values before applying them. Subclasses supply the settings, salt, label and how a
 * transform is built from the drawn values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Commands;
using Obvitix.Kit;

// 乱数系コマンドの共通足場。クラスタごと（個体・ペア・半分ずつ）に1個ずつを引き、
// 動かす前に起こす。共通部分はここ、違う部分はそのコマンドに残す。
namespace Obvitix.Tools.Rhino
{
  internal static class RandomCore
  {
    // 固定主体ごとにまとめ直してから中心の座標順に並べる（決定性）
    public static List<ShuffleCommand.Unit> Units(RhinoDoc doc, RhinoObject[] picked)
    {
      var u = ShuffleCommand.Units(doc, picked, MoveSettings.Current.Groups);
      // Sorts by center X, then Y, then Z, so the same selection gets the same order whatever the
      // pick order; Uniform and Normal draws come from one sequential stream, so this order
      // decides which unit receives which value.
      u.Sort((a, b) => { int c = a.Center.X.CompareTo(b.Center.X); if (c == 0) c = a.Center.Y.CompareTo(b.Center.Y); if (c == 0) c = a.Center.Z.CompareTo(b.Center.Z); return c; });
      return u;
    }

    public static Point3d Pivot(ShuffleCommand.Unit u)
    {
      // A lone block instance pivots on its insertion point; anything else uses the bottom centre
      // of its box, e.g. a box from (0,0,2) to (4,6,10) gives (2,3,2).
      if (u.Objects.Length == 1 && u.Objects[0] is InstanceObject blk) return blk.InsertionPoint;
      var b = Mover.Box(u.Objects); return new Point3d(b.Center.X, b.Center.Y, b.Min.Z);
    }

    public static Vector3d Up(ShuffleCommand.Unit u) => Axis(u, 2);

    public static Vector3d Axis(ShuffleCommand.Unit u, int k)
    {
      // k of 0 gives X, 1 gives Y and any other value gives Z.
      var a = k == 0 ? Vector3d.XAxis : k == 1 ? Vector3d.YAxis : Vector3d.ZAxis;
      if (u.Objects.Length == 1 && u.Objects[0] is InstanceObject blk)
      {
        // For a lone block the world axis is carried through the instance transform; if the result
        // cannot be unitized (zero length), the world axis is returned instead.
        var w = blk.InstanceXform * a;
        if (w.Unitize()) return w;
      }
      return a;
    }

    /// <summary>
    /// The match is case-sensitive, so "xz" gives three false flags; Count on "XZ" gives 2.
    /// </summary>
    public static bool[] Mask(string axes) => new[] { axes.Contains("X"), axes.Contains("Y"), axes.Contains("Z") };
    public static int Count(string axes) => Mask(axes).Count(b => b);

    public static double Gauss(SplitMix64 rng)  // 標準正規（Box–Muller）
    {
      // u1 is taken as 1 − Uniform so a Uniform draw of exactly 0 gives Log(1) rather than Log(0).
      double u1 = 1.0 - rng.Uniform(), u2 = rng.Uniform();
      return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
    }

    // Noise系の2軸は長さ次元なので単位に合わせて伸ばす
    public static NoiseSpec Scaled(NoiseSpec n, RhinoDoc doc)
    {
      var s = n.Copy();
      // UnitScale from meters to the model unit is 1000 in a millimetre model, so the noise
      // spacing follows model units; Scale is set on the Copy result, not on n.
      s.Scale = s.ScaleFor(RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem));
      return s;
    }

    public static readonly string[] Distributions = { "Uniform", "Normal", "Noise" };

    // 点ごとに1つ引く（min..max の範囲）
    public static double[] Draw(IList<Point3d> at, double min, double max, int distribution, NoiseSpec spec, ulong salt)
    {
      // Min and Max may arrive swapped: min 10, max −10 gives lo −10, hi 10, mid 0 and sigma ≈
      // 3.33, so ±3σ spans the range.
      double lo = Math.Min(min, max), hi = Math.Max(min, max), mid = 0.5 * (lo + hi);
      double sigma = (hi - lo) / 6.0;
      // The salt is XORed into the seed bits, so commands with different salts get different
      // streams from the same seed.
      var rng = new SplitMix64(Noise.Mix(spec.SeedBits ^ salt));
      var k = spec.Get();
      var v = new double[at.Count];
      for (int i = 0; i < v.Length; i++)
      {
        // Noise samples only the point's X and Y, so Z is ignored, and it uses no rng; values
        // depend on position, not on unit order.
        if (distribution == 2) v[i] = lo + (hi - lo) * Noise.Unit(k, Noise.Value(k, spec.SeedBits, spec.Scale, at[i].X, at[i].Y, 5, 0.5, 2.0));
        else if (distribution == 1) { var x = mid; for (int t = 0; t < 100 && sigma > 0; t++) { double z = mid + Gauss(rng) * sigma; if (z >= lo && z <= hi) { x = z; break; } } v[i] = x; }
        else v[i] = lo + (hi - lo) * rng.Uniform();
      }
      return v;
    }
  }

  // 振り幅系（Rotate/Tilt/Scale）の設定。共通部分だけここに置いて、手法の話はコマンドに残す。
  public abstract class RangeSettings
  {
    public double Min { get; set; }
    public double Max { get; set; }
    public int Distribution { get; set; }
    public NoiseSpec Noise { get; set; } = new NoiseSpec();

    protected abstract string File { get; }
    public abstract double Low { get; }   // 各設定の下限・上限。各コマンドの値を変えない
    public abstract double High { get; }
    protected abstract RangeSettings Fresh();

    public void Clean()
    {
      // Non-finite values go through Store.Finite before being clamped to [Low, High]; Min and Max
      // are clamped separately, so Min > Max can remain and Draw swaps them.
      Min = Math.Max(Low, Math.Min(High, Store.Finite(Min)));
      Max = Math.Max(Low, Math.Min(High, Store.Finite(Max)));
      // Clamped to a valid index into Distributions (0 to 2).
      Distribution = Math.Max(0, Math.Min(RandomCore.Distributions.Length - 1, Distribution));
      if (Noise == null) Noise = new NoiseSpec();
      Noise.Clean();
      CleanMore();
    }
    protected virtual void CleanMore() { }
    protected virtual void ResetMore(RangeSettings fresh) { }

    public void Save() => Store.Save<object>(File, this);

    public void Reset()
    {
      var f = Fresh();
      // Values come from a freshly built settings object; ResetMore lets subclasses reset their
      // own fields before the save.
      Min = f.Min; Max = f.Max; Distribution = f.Distribution; Noise = f.Noise;
      ResetMore(f);
      Save();
    }

    /// <summary>
    /// Cleans a newly built or loaded instance before it is handed out.
    /// </summary>
    protected static T Init<T>(T s) where T : RangeSettings { s.Clean(); return s; }
  }

  // 振り幅系コマンドの足場。クラスタごと（個体・ペア・半分）に1個ずつ引いて変換を作る。
  // 操れる変数（Min/Max/Distribution）は共通。手法ごとの違いは「変換の作り方」だけにして、
  // そこは派生クラスに返す。ここに残すのは共通の段取りだけ。
  public abstract class RangeCommand : global::Rhino.Commands.Command
  {
    // 操る変数の置き場。各派生クラスが返す値の範囲・下限が違うのはそのまま（変えない）。
    protected abstract RangeSettings Settings { get; }
    // 引くソルト。ビット単位で変えない（別のソルトを通すと全部変わる）。
    protected abstract ulong Salt { get; }
    // スライダーの名前。
    protected abstract string What { get; }

    // クラスタ1個と、作った値（回転角・傾き角または拡大率）から変換を作る。
    private protected abstract Transform Make(ShuffleCommand.Unit u, Point3d pivot, double v);
    // 1個を何回引くか。既定は1。
    protected virtual int Draws => 1;
    // k本分の値（vs[0..]）から変換を作る。Draws が1より大きい派生だけ使う。
    private protected virtual Transform MakeN(ShuffleCommand.Unit u, Point3d pivot, double[] v) => Make(u, pivot, v[0]);

    protected virtual void AddMore(GetOption g) { }                              // 独自の操作パネル行
    protected virtual void HandleMore(GetOption g, GetResult r) { }

    // クラスタごとに引いて、クラスタ内の全オブジェクトに同じ変換を返す表を作る。
    private protected Dictionary<System.Guid, Transform> Transforms(RhinoDoc doc, List<ShuffleCommand.Unit> units, double min, double max, int dist, int seed)
    {
      // Seed is overridden on a further Copy, so Settings.Noise keeps its own seed.
      var spec = RandomCore.Scaled(Settings.Noise, doc).Copy();
      spec.Seed = seed;
      var at = units.Select(RandomCore.Pivot).ToList();
      // A Draws value below 1 is treated as 1.
      int n = Math.Max(1, Draws);
      var draws = new double[n][];
      for (int d = 0; d < n; d++)
      {
        var s = spec;
        // 1回目は同じ値を保ち、2回目以降だけシードをずらす
        if (d > 0) { s = spec.Copy(); s.Seed = spec.Seed + 7919 * d; }
        // Each extra draw also gets its own salt, Salt + Gold·d, on top of a shifted seed, e.g.
        // seed 42 and d = 2 gives seed 15880.
        draws[d] = RandomCore.Draw(at, min, max, dist, s, Salt + Noise.Gold * (ulong)d);
      }
      var by = new Dictionary<System.Guid, Transform>();
      for (int i = 0; i < units.Count; i++)
      {
        // Make receives the unit's single value; MakeN receives one value per draw for unit i, in
        // draw order.
        var t = n == 1 ? Make(units[i], at[i], draws[0][i]) : MakeN(units[i], at[i], draws.Select(a => a[i]).ToArray());
        // Every object in a unit shares one transform, keyed by object Id, so the lookup covers
        // the whole cluster.
        foreach (var o in units[i].Objects) by[o.Id] = t;
      }
      return by;
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      if (!Trial.Allow(doc)) return Result.Cancel;
      var S = Settings;

      var picked = Mover.Pick(string.Format(Lang.T("{0} の対象オブジェクトを選択", "Objects for {0}"), EnglishName), false, out var r, EnglishName, mode);
      if (picked == null) return Result.Cancel;

      var units = RandomCore.Units(doc, picked);
      if (units.Count == 0) { RhinoApp.WriteLine(EnglishName + Lang.T(": 使えるものが選ばれていない", ": nothing usable picked")); return Result.Nothing; }

      GetResult res;
      // The GetOption is rebuilt every pass so the option list matches the current Distribution:
      // noise options for Noise, a plain Seed otherwise.
      for (; ; )
      {
        var go = new GetOption();
        go.SetCommandPrompt(EnglishName + Lang.T(" (Enter で適用)", " (Enter applies)"));
        go.AcceptNothing(true);
        var oMin = new OptionDouble(S.Min, S.Low, S.High);
        var oMax = new OptionDouble(S.Max, S.Low, S.High);
        go.AddOptionDouble("Min", ref oMin, "Min " + What);
        go.AddOptionDouble("Max", ref oMax, "Max " + What);
        int iDist = go.AddOptionList("Distribution", RandomCore.Distributions, S.Distribution);
        NoiseOptions nsOpt = null;
        OptionInteger oSeed = null;
        if (S.Distribution == 2)
        {
          nsOpt = new NoiseOptions(S.Noise); nsOpt.Add(go);
        }
        else
        {
          oSeed = new OptionInteger(S.Noise.Seed); go.AddOptionInteger("Seed", ref oSeed);
        }
        AddMore(go);
        SettingsOption.Add(go);

        res = go.Get();
        // After the shared settings option is handled, the loop restarts without reading the other
        // options.
        if (res == GetResult.Option && SettingsOption.Picked(go, EnglishName, mode)) continue;

        HandleMore(go, res);
        // Values are read, cleaned and saved on every pass, Enter included, so edits persist even
        // if the command is later cancelled.
        S.Min = oMin.CurrentValue; S.Max = oMax.CurrentValue;
        if (res == GetResult.Option && go.OptionIndex() == iDist) S.Distribution = go.Option().CurrentListOptionIndex;
        if (nsOpt != null) nsOpt.Handle(go);
        if (oSeed != null) S.Noise.Seed = oSeed.CurrentValue;
        S.Clean(); S.Save();
        if (res != GetResult.Option) break;
      }
      // Only Enter (Nothing) goes on; Cancel or any other result ends the command.
      if (res != GetResult.Nothing) return Result.Cancel;

      // ライブ調整で見えているものを反映してから動かす
      var knobs = new RangeKnobs { Min = S.Min, Max = S.Max, Distribution = S.Distribution, Seed = S.Noise.Seed };
      // Slider span: with Min −15 and Max 30, half is 30, giving lo −60 and hi 61, each then
      // clamped to Low and High.
      double half = Math.Max(Math.Abs(S.Min), Math.Abs(S.Max));
      double lo = Math.Max(S.Low, Math.Min(S.Min, -half * 2)), hi = Math.Min(S.High, Math.Max(S.Max, half * 2 + 1));
      // When Low is positive, the span defaults to 0.1 through 3, widened to include the current
      // Min and Max and clamped.
      if (S.Low > 0) { lo = Math.Max(S.Low, Math.Min(S.Min, 0.1)); hi = Math.Min(S.High, Math.Max(S.Max, 3)); }
      var all = units.SelectMany(u => u.Objects).ToList();
      if (!LiveTune.Run(doc, mode, EnglishName, knobs, kn => kn
          .Slider(Lang.T("最小", "Min"), lo, hi, false, () => knobs.Min, x => knobs.Min = x, x => x.ToString("0.###"))
          .Slider(Lang.T("最大", "Max"), lo, hi, false, () => knobs.Max, x => knobs.Max = x, x => x.ToString("0.###"))
          .Choice(Lang.T("分布", "Distribution"), RandomCore.Distributions, () => knobs.Distribution, i => knobs.Distribution = i)
          .Slider(Lang.T("シード", "Seed"), 0, Math.Max(999, knobs.Seed), false, () => knobs.Seed, x => knobs.Seed = (int)Math.Round(x), x => ((int)Math.Round(x)).ToString())
          , () =>
          {
            // Each preview rebuilds the transforms from the current knob values.
            var by = Transforms(doc, units, knobs.Min, knobs.Max, knobs.Distribution, knobs.Seed);
            // The preview shows at most the first 5000 objects.
            var src = all.Take(5000).Select(o => (o.Geometry, o.Id)).ToList();
            // Geometry is duplicated and transformed off the document; it stops on cancellation
            // and skips pieces whose duplicate or transform fails.
            return new LiveJob(ct => { var a = new List<GeometryBase>(); foreach (var (g, id) in src) { if (ct.IsCancellationRequested) break; if (by.TryGetValue(id, out var t)) { var d = g.Duplicate(); if (d != null && d.Transform(t)) a.Add(d); } } return a; });
          }, all.Select(o => o.Id))) return Result.Cancel;
      // Knob values reach the settings only after LiveTune.Run has accepted them; they are then
      // cleaned and saved.
      S.Min = knobs.Min; S.Max = knobs.Max; S.Distribution = knobs.Distribution; S.Noise.Seed = knobs.Seed;
      S.Clean(); S.Save();
      // This repeats the Transforms steps on the cleaned settings; since S.Noise.Seed now equals
      // the knob seed, the result matches the preview unless cleaning changed a value.
      var noise = RandomCore.Scaled(S.Noise, doc);
      var at = units.Select(RandomCore.Pivot).ToList();
      int n = Math.Max(1, Draws);
      var drawn = new double[n][];
      for (int d = 0; d < n; d++)
      {
        var s = noise;
        if (d > 0) { s = noise.Copy(); s.Seed = noise.Seed + 7919 * d; }
        drawn[d] = RandomCore.Draw(at, S.Min, S.Max, S.Distribution, s, Salt + Noise.Gold * (ulong)d);
      }
      var by2 = new Dictionary<System.Guid, Transform>();
      for (int i = 0; i < units.Count; i++)
      {
        var t = n == 1 ? Make(units[i], at[i], drawn[0][i]) : MakeN(units[i], at[i], drawn.Select(a => a[i]).ToArray());
        foreach (var o in units[i].Objects) by2[o.Id] = t;
      }
      // Objects without a transform entry get null.
      int moved = Mover.Apply(doc, units.SelectMany(u => u.Objects), o => by2.TryGetValue(o.Id, out var t) ? t : (Transform?)null, MoveSettings.Current.SelectMoved);
      RhinoApp.WriteLine(string.Format(Lang.T("{0}: {1} 個、{2} {3} から {4}、{5}、シード {6}", "{0}: {1} piece(s), {2} {3} to {4}, {5}, seed {6}"), EnglishName, units.Count, What, Math.Round(S.Min, 4), Math.Round(S.Max, 4), S.Distribution == 2 ? "Noise " + Noise.Labels[(int)noise.Get()] : RandomCore.Distributions[S.Distribution], noise.Seed));
      // Success only if at least one object was moved.
      return moved > 0 ? Result.Success : Result.Nothing;
    }

    // ライブ調整で触る値だけを小さな箱にする
    private sealed class RangeKnobs
    {
      public double Min { get; set; }
      public double Max { get; set; }
      public int Distribution { get; set; }
      public int Seed { get; set; }
    }
  }
}
