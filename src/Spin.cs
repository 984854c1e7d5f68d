/*
 * Keeps a default spin angle and rotates each picked piece about its own up axis through its own
 * pivot. The command picks objects through Mover.Pick and groups them into units with
 * RandomCore.Units. It then asks for an angle, where Enter keeps the saved one, saves it and runs
 * a LiveTune preview. Finally it applies one rotation per unit through Mover.Apply.
 * SpinSettings.Current is loaded once and cached, so the command and the settings page share one
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Spin の設定 (既定の角度だけ)
    /// </summary>
    public sealed class SpinSettings
    {
        const string File = "spin";
        /// <summary>
        /// A single cached instance that every caller in the process shares.
        /// </summary>
        static SpinSettings current;

        public static SpinSettings Current
        {
            get
            {
                if (current != null) return current;
                // Cleaned once when first loaded, so callers always start within range.
                var s = Store.Load<SpinSettings>(File);
                s.Clean();
                return current = s;
            }
        }

        public void Clean()
        {
            // Clamps to -3600..3600, so for example 5000 becomes 3600 and -4000 becomes -3600.
            Angle = Math.Max(-3600, Math.Min(3600, Store.Finite(Angle)));
        }

        public void Save()
        {
            Store.Save(File, this);
        }

        public void Reset()
        {
            // A fresh instance supplies the default of 90.
            Angle = new SpinSettings().Angle;
            Save();
        }

        /// <summary>角度 (度。負は逆回転。1 回の実行は -3600..3600)</summary>
        public double Angle { get; set; } = 90;
    }

    /// <summary>
    /// ひとつずつ、それぞれの上向きの軸のまわりに回す　Spin
    ///
    /// 軸はそれぞれの「上向き」(ブロックはインスタンスの自分の Z)。
    /// 基準点はブロックならインスタンスの挿入点、そのほかは箱の底の中心。
    /// </summary>
    [System.Runtime.InteropServices.Guid("a2c4fbfd-4d61-4c0b-ada1-a9afccb9e434")]
    public sealed class SpinCommand : Command
    {
        public override string EnglishName => "Spin";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            var settings = SpinSettings.Current;

            var objs = Mover.Pick(Lang.T("回転するオブジェクトを選択", "Objects to spin"), false,
                out var how, EnglishName, mode);
            if (objs == null) return Result.Cancel;

            // Units are the pieces that turn as one. With none, the command reports it and ends
            // with Nothing.
            var units = RandomCore.Units(doc, objs);
            if (units.Count == 0)
            {
                RhinoApp.WriteLine(Lang.T("Spin: 使えるものが選ばれていない",
                    "Spin: nothing usable picked"));
                return Result.Nothing;
            }

            var go = new GetNumber();
            go.SetCommandPrompt(Lang.T("角度 (度)", "Angle in degrees"));
            go.AcceptNothing(true);
            GetResult gr;
            // The default and the options are set again on each pass, so any change to
            // settings.Angle made while an option was handled shows up in the prompt.
            while (true)
            {
                go.SetDefaultNumber(settings.Angle);
                go.ClearCommandOptions();
                SettingsOption.Add(go);
                gr = go.Get();
                if (gr != GetResult.Option) break;
                SettingsOption.Picked(go, EnglishName, mode);
            }
            // A typed number replaces the angle, and Enter (Nothing) keeps the saved angle.
            // Anything else cancels.
            if (gr == GetResult.Number) settings.Angle = go.Number();
            else if (gr != GetResult.Nothing) return Result.Cancel;

            // Cleaned and saved before the preview, so a typed 5000 is already 3600 there.
            settings.Clean();
            settings.Save();

            {
                var objects = units.SelectMany(u => u.Objects).ToList();
                // capture each piece's up axis and pivot here: the picks live on
                // the worker, which cannot read the document
                var axes = units.Select(u => (
                    geos: u.Objects.Select(o => o.Geometry).ToList(),
                    axis: RandomCore.Up(u),
                    pivot: RandomCore.Pivot(u))).ToList();
                // The slider spans at least -180..180 and widens to include the current angle, so
                // 400 gives -180..400. A false result from LiveTune cancels without changing the
                // document.
                if (!LiveTune.Run(doc, mode, EnglishName, settings,
                    kn => kn.Slider(Lang.T("角度 (度)", "Angle (deg)"),
                        Math.Min(-180, settings.Angle), Math.Max(180, settings.Angle),
                        false, () => settings.Angle, x => settings.Angle = x,
                        x => x.ToString("0.#")),
                    () =>
                    {
                        // The angle is read when each job is built, so every slider value gets its
                        // own job and its own radians.
                        double angle = RhinoMath.ToRadians(settings.Angle);
                        return new LiveJob(ct =>
                        {
                            var made = new List<GeometryBase>();
                            foreach (var (geos, axis, pivot) in axes)
                            {
                                if (ct.IsCancellationRequested) break;
                                // The preview stops once more than 5000 geometries exist. The
                                // check runs per unit, so one unit can push the count past the
                                // limit.
                                if (made.Count > 5000) break;
                                var xf = Transform.Rotation(angle, axis, pivot);
                                foreach (var g in geos)
                                {
                                    var gg = g.Duplicate();
                                    // Pieces whose duplicate or transform fails are left out of
                                    // the preview.
                                    if (gg != null && gg.Transform(xf)) made.Add(gg);
                                }
                            }
                            return made;
                        });
                    }, objects.Select(o => o.Id)))
                    return Result.Cancel;
            }

            // The slider may have changed the angle, so it is cleaned and saved again.
            settings.Clean();
            settings.Save();

            // Axis and pivot are read again from each unit. Every object in a unit shares its
            // unit's rotation, keyed by object id.
            var spun = new Dictionary<System.Guid, Transform>();
            foreach (var u in units)
            {
                var xf = Transform.Rotation(
                    RhinoMath.ToRadians(settings.Angle), RandomCore.Up(u), RandomCore.Pivot(u));
                foreach (var o in u.Objects) spun[o.Id] = xf;
            }
            // Objects without an entry get a null transform. n counts the objects that were
            // applied, and zero gives Nothing.
            int n = Mover.Apply(doc, units.SelectMany(u => u.Objects), o =>
                spun.TryGetValue(o.Id, out var x) ? (Transform?)x : null,
                MoveSettings.Current.SelectMoved);

            // Reports the unit count rather than n, with the angle rounded to 4 decimals.
            RhinoApp.WriteLine(string.Format(Lang.T(
                "Spin: {0} 個を {1} 度回転", "Spin: {0} piece(s) turned {1} degrees"),
                units.Count, Math.Round(settings.Angle, 4)));
            return n > 0 ? Result.Success : Result.Nothing;
        }
    }
}
