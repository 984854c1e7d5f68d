/*
 * Holds the Lift options and the last level. They are loaded once from the store under "lift" and
 * cached in a static field. Current normalises Base and NoUnit against their allowed arrays
 * through Store.OneOf, and keeps LastZ and LastBottom only when Remember is on. Save writes the
 * whole object. LiftSettingsCommand edits the same object: an interactive run opens the settings
 * window on the Lift page, and any other run offers command-line options and saves after each
 * change.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>Lift / LiftV の設定。ファイルへ保存して Rhino 終了後も保つ。</summary>
    public sealed class LiftSettings
    {
        const string File = "lift";

        /// <summary>
        /// Positions in these arrays are used as indices by the page and as list options by the
        /// command, so their order matters.
        /// </summary>
        public static readonly string[] Bases = { "top", "bottom", "last" };
        public static readonly string[] NoUnits = { "auto", "mm", "m", "model" };

        /// <summary>最初は上面側をレベルに合わせる。</summary>
        public string Base { get; set; } = "top";
        /// <summary>単位の末尾がない数はどの単位か。</summary>
        public string NoUnit { get; set; } = "auto";
        public bool SelectMoved { get; set; } = true;

        public bool Remember { get; set; }
        /// <summary>
        /// When Remember is off, loading sets this to 0. Within a session it keeps whatever Lift
        /// last set.
        /// </summary>
        public double LastZ { get; set; }
        public bool LastBottom { get; set; }

        /// <summary>オプションに始める側（Last はレベルを覚えているときだけ有効）。</summary>
        public bool StartBottom
        {
            // "last" counts as bottom only when LastBottom is true. For example, Base "last" with
            // Remember off starts on top, because loading cleared LastBottom.
            get { return Base == "bottom" || (Base == "last" && LastBottom); }
        }

        public LevelText.Bare Bare
        {
            get
            {
                // Any value other than "mm", "m" or "model" reads as Auto.
                return NoUnit == "mm" ? LevelText.Bare.Mm
                     : NoUnit == "m" ? LevelText.Bare.M
                     : NoUnit == "model" ? LevelText.Bare.Model
                     : LevelText.Bare.Auto;
            }
        }

        /// <summary>読む度に作らない。</summary>
        static LiftSettings current;

        public static LiftSettings Current
        {
            get
            {
                // Only the first call loads. Later calls return the same instance, so the page and
                // both commands share edits.
                if (current != null) return current;
                LiftSettings s = Store.Load<LiftSettings>(File);
                s.Base = Store.OneOf(s.Base, Bases);
                s.NoUnit = Store.OneOf(s.NoUnit, NoUnits);
                // A remembered LastZ is passed through Store.Finite. Otherwise it starts at 0.
                s.LastZ = s.Remember ? Store.Finite(s.LastZ) : 0;
                if (!s.Remember) s.LastBottom = false;
                return current = s;
            }
        }

        public void Save()
        {
            Store.Save(File, this);
        }

        public void Reset()
        {
            // Only the four options get their defaults. LastZ and LastBottom are left as they are.
            LiftSettings d = new LiftSettings();
            Base = d.Base;
            NoUnit = d.NoUnit;
            Remember = d.Remember;
            SelectMoved = d.SelectMoved;
            Save();
        }
    }

    /// <summary>Lift 設定（SettingsLift）。</summary>
    [System.Runtime.InteropServices.Guid("f2e19c1a-1ac7-4293-8778-fd817bac566a")]
    public sealed class LiftSettingsCommand : Command
    {
        public override string EnglishName { get { return "LiftSettings"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // An interactive run opens the settings window. Any other run edits the settings on
            // the command line.
            if (mode == RunMode.Interactive)
            {
                QuickSettingsWindow.Open("Lift");
                return Result.Success;
            }
            LiftSettings s = LiftSettings.Current;
            var remember = new OptionToggle(s.Remember, "No", "Yes");
            var selectMoved = new OptionToggle(s.SelectMoved, "No", "Yes");
            while (true)
            {
                var go = new GetOption();
                go.SetCommandPrompt(Lang.T("Lift 設定", "Lift settings"));
                go.AcceptNothing(true);
                // The lists are rebuilt on every pass with the current value as the default.
                int iBase = go.AddOptionList("Base", Caps(LiftSettings.Bases),
                                             Array.IndexOf(LiftSettings.Bases, s.Base));
                int iNoUnit = go.AddOptionList("NoUnit", Caps(LiftSettings.NoUnits),
                                               Array.IndexOf(LiftSettings.NoUnits, s.NoUnit));
                go.AddOptionToggle("Remember", ref remember);
                go.AddOptionToggle("SelectMoved", ref selectMoved);
                GetResult r = go.Get();
                // Enter ends with Success. Anything else that is not an option cancels, and
                // earlier changes are already saved.
                if (r != GetResult.Option) return r == GetResult.Nothing ? Result.Success : Result.Cancel;
                CommandLineOption opt = go.Option();
                if (opt.Index == iBase) s.Base = LiftSettings.Bases[opt.CurrentListOptionIndex];
                if (opt.Index == iNoUnit) s.NoUnit = LiftSettings.NoUnits[opt.CurrentListOptionIndex];
                // Both toggles are copied on every pass, whichever option was picked.
                s.Remember = remember.CurrentValue;
                s.SelectMoved = selectMoved.CurrentValue;
                s.Save();
            }
        }

        static string[] Caps(string[] keys)
        {
            // Capitalises only the first letter, so "top" becomes "Top" and "mm" becomes "Mm".
            return Array.ConvertAll(keys, k => char.ToUpperInvariant(k[0]) + k.Substring(1));
        }
    }
}
