/*
 * Selects every visible object whose name, reduced to a comparison key, equals the key of at least
 * one picked object. SelSameNameSettings holds the match mode and case flag as a shared, lazily
 * loaded instance and turns a name into that key. The command prompts for objects while the
 * options can be changed and saved, builds the set of keys from the picks, then selects each
 * document object whose key is in the set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    public sealed class SelSameNameSettings
    {
        /// <summary>
        /// The stored Match value indexes this array, and Key treats 1 as Stem, so the order
        /// matters.
        /// </summary>
        public static readonly string[] Matches = { "Exact", "Stem" };
        private const string File = "kin";
        private static SelSameNameSettings current;

        public int Match { get; set; }
        public bool IgnoreCase { get; set; }

        public static SelSameNameSettings Current {
            get {
                if (current != null) return current;
                var s = Store.Load<SelSameNameSettings> (File);
                s.Clean ();
                current = s;
                return s;
            }
        }

        public void Clean ()
        {
            // Clamping Match to 0..1 keeps Matches[Match] in range.
            Match = Math.Max (0, Math.Min (Matches.Length - 1, Match));
        }

        public void Save () { Store.Save (File, this); }

        public void Reset ()
        {
            var d = new SelSameNameSettings ();
            Match = d.Match;
            IgnoreCase = d.IgnoreCase;
            Save ();
        }

        //  Stem では末尾の数字と、その前の区切り (空白 _ - . #) を落として比べる。
        public string Key (string name)
        {
            // A null name becomes empty, and surrounding whitespace is trimmed in both modes.
            var s = (name ?? "").Trim ();
            if (Match == 1) {
                int n = s.Length;
                while (n > 0 && char.IsDigit (s [n - 1])) n --;
                // Separators are dropped only after at least one digit was removed: Tree 01
                // becomes Tree, Tree- stays Tree-, and an all-digit name such as 42 becomes empty.
                if (n < s.Length) {
                    while (n > 0 && " _-.#".IndexOf (s [n - 1]) >= 0) n --;
                }
                s = s.Substring (0, n);
            }
            // Lower-casing uses the invariant culture, so keys do not change with the user's
            // locale.
            return IgnoreCase ? s.ToLowerInvariant () : s;
        }
    }

    [Guid ("34659496-6c0f-40c2-be46-e6f9203a3a77")]
    public sealed class SelSameNameCommand : Command
    {
        public override string EnglishName { get => "SelSameName"; }

        protected override Result RunCommand (RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow (doc)) return Result.Cancel;

            var set = SelSameNameSettings.Current;
            var go = new GetObject ();
            go.SetCommandPrompt (Lang.T ("同類を探す名前付きオブジェクトを選択", "Named objects to find kin of"));
            go.EnablePreSelect (true, true);
            go.SubObjectSelect = false;
            go.DeselectAllBeforePostSelect = false;
            GetResult gr;
            Picks.Keep (go);
            for (; ; ) {
                var ignore = new OptionToggle (set.IgnoreCase, "No", "Yes");
                go.ClearCommandOptions ();
                var matchIdx = go.AddOptionList ("Match", SelSameNameSettings.Matches, set.Match);
                go.AddOptionToggle ("IgnoreCase", ref ignore);
                SettingsOption.Add (go);
                gr = go.GetMultiple (1, 0);
                // IgnoreCase is read on every pass, but Match changes only when its list option
                // was the one chosen.
                set.IgnoreCase = ignore.CurrentValue;
                if (gr == GetResult.Option && go.OptionIndex () == matchIdx)
                    set.Match = go.Option ().CurrentListOptionIndex;
                set.Clean ();
                set.Save ();
                if (gr != GetResult.Option) break;
                SettingsOption.Picked (go, EnglishName, mode);
                Picks.Option (go);
            }
            // Only a finished object pick continues; any other result ends with Cancel.
            if (gr != GetResult.Object) { Picks.Release (go); return Result.Cancel; }

            Picks.Release (go);
            // Empty keys are dropped, so unnamed picks add nothing; in Stem mode, Tree_2 and Tree
            // 01 give the single key Tree.
            var keys = new HashSet<string> (go.Objects ()
                .Select (r => set.Key (r.Object ()?.Attributes.Name))
                .Where (k => k.Length > 0));
            // When no pick yields a key, the command returns Nothing and selects nothing.
            if (keys.Count == 0) {
                RhinoApp.WriteLine (Lang.T ("SelSameName: 選んだオブジェクトに名前がない", "SelSameName: none of the picked objects has a name"));
                return Result.Nothing;
            }
            var es = new ObjectEnumeratorSettings {
                VisibleFilter = true, HiddenObjects = false, LockedObjects = false,
                NormalObjects = true, IncludeLights = true, IncludeGrips = false, ReferenceObjects = true };
            // Unnamed document objects give an empty key, which is never in the set, so they are
            // never selected.
            var ids = doc.Objects.GetObjectList (es).Where (o => keys.Contains (set.Key (o.Attributes.Name))).Select (o => o.Id).ToList ();
            doc.Objects.Select (ids);
            doc.Views.Redraw ();
            // Matches[set.Match] is in range because Clean ran in the loop.
            RhinoApp.WriteLine (string.Format (Lang.T ("SelSameName: {0} 個を選択、名前 {1} 種 ({3}{4})",
                "SelSameName: {0} selected, {1} name{2} ({3}{4})"),
                ids.Count, keys.Count, keys.Count == 1 ? "" : "s", SelSameNameSettings.Matches [set.Match],
                set.IgnoreCase ? Lang.T ("、大文字小文字を区別しない", ", ignore case") : ""));
            return Result.Success;
        }
    }
}
