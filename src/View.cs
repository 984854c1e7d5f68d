/*
 * Adds a stored prefix and suffix to the names or text of picked Rhino objects. AffixSettings
 * holds the prefix, the suffix and a target index (0 = Name, 1 = Text). It is loaded from Store
 * once, cached, and saved after every option change. AffixCommand first runs a selection loop
 * whose options edit those settings, then, if both strings are still empty, an option-only loop
 * that asks for one of them before any object is touched. Each distinct picked object is then
 * renamed or retexted through Apply, changed objects are reselected, and the changed and skipped
 * counts are written out.
 */
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvitix.Tools.Rhino
{
    // Prefix and suffix the Affix command applies, kept between sessions.
    public sealed class AffixSettings
    {
        const string File = "affix";
        /// <summary>
        /// Filled by the first read of Current and shared by every later run in the session; option
        /// edits and Reset change this same instance.
        /// </summary>
        static AffixSettings current;

        /// <summary>
        /// Target indexes into this array: 0 edits object names, 1 edits text. Clean clamps Target
        /// so this lookup stays in range.
        /// </summary>
        public static readonly string[] Targets = { "Name", "Text" };

        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
        public int Target { get; set; }

        public static AffixSettings Current
        {
            get
            {
                if (current != null) return current;
                AffixSettings loaded = Store.Load<AffixSettings>(File);
                // Cleaning before caching turns a stored file's null strings into "" and an
                // out-of-range Target such as 5 into 1.
                loaded.Clean();
                current = loaded;
                return loaded;
            }
        }

        public void Clean()
        {
            Prefix = Prefix ?? "";
            Suffix = Suffix ?? "";
            Target = Math.Max(0, Math.Min(Targets.Length - 1, Target));
        }

        public void Save()
        {
            Store.Save(File, this);
        }

        public void Reset()
        {
            // Copying from a fresh instance keeps the property initializers as the only definition
            // of the defaults; the result is saved at once.
            var defaults = new AffixSettings();
            Prefix = defaults.Prefix;
            Suffix = defaults.Suffix;
            Target = defaults.Target;
            Save();
        }

        public string Apply(string s)
        {
            // With prefix "A_" and suffix "_2", "Wall" becomes "A_Wall_2"; two empty strings leave
            // s unchanged.
            return Prefix + s + Suffix;
        }
    }

    [System.Runtime.InteropServices.Guid("7b49ba32-00c8-4f5a-b1f0-4d6a39e28ba4")]
    public sealed class AffixCommand : Command
    {
        public override string EnglishName
        {
            get { return "Affix"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;
            AffixSettings set = AffixSettings.Current;
            var go = new GetObject();
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.DeselectAllBeforePostSelect = false;
            Picks.Keep(go);
            GetResult res;
            // Each pass rebuilds prompt, filter and options from the current settings, so an edit
            // shows on the next prompt; any result other than an option ends the loop.
            while (true)
            {
                go.SetCommandPrompt(string.Format(Lang.T("接頭辞・接尾辞を付けるオブジェクトを選択 (\"{0}\" + {1} + \"{2}\")", "Objects to affix (\"{0}\" + {1} + \"{2}\")"),
                    set.Prefix, AffixSettings.Targets[set.Target].ToLowerInvariant(), set.Suffix));
                // In Text mode only annotations and text dots can be picked; Name mode accepts any
                // object.
                go.GeometryFilter = set.Target == 1 ? ObjectType.Annotation | ObjectType.TextDot : ObjectType.AnyObject;
                go.ClearCommandOptions();
                int prefixOpt = go.AddOption("Prefix", Shown(set.Prefix));
                int suffixOpt = go.AddOption("Suffix", Shown(set.Suffix));
                int targetOpt = go.AddOptionList("Target", AffixSettings.Targets, set.Target);
                SettingsOption.Add(go);
                // At least one object, with no upper limit.
                res = go.GetMultiple(1, 0);
                if (res != GetResult.Option) break;
                if (SettingsOption.Picked(go, EnglishName, mode))
                {
                    Picks.Option(go);
                    continue;
                }
                int idx = go.OptionIndex();
                if (idx == targetOpt)
                    set.Target = go.Option().CurrentListOptionIndex;
                else if (idx == prefixOpt || idx == suffixOpt)
                {
                    string value = Ask(idx == prefixOpt ? "Prefix" : "Suffix", idx == prefixOpt ? set.Prefix : set.Suffix);
                    // A cancelled string prompt aborts the whole command, releasing the selection
                    // held on go first.
                    if (value == null)
                    {
                        Picks.Release(go);
                        return Result.Cancel;
                    }
                    if (idx == prefixOpt) set.Prefix = value; else set.Suffix = value;
                }
                // Settings are cleaned and saved after every option, so a choice persists even if
                // the command is cancelled later.
                set.Clean();
                set.Save();
                Picks.Option(go);
            }
            // Cancel or any non-object result ends here with nothing changed.
            if (res != GetResult.Object)
            {
                Picks.Release(go);
                return Result.Cancel;
            }
            Picks.Release(go);

            // Nothing to add yet: ask for a prefix or suffix before touching anything.
            while (set.Prefix.Length == 0 && set.Suffix.Length == 0)
            {
                // Option-only prompt, so the objects already gathered in go stay untouched. Enter
                // with no choice reports that both strings are empty and returns Nothing.
                var gopt = new GetOption();
                gopt.SetCommandPrompt(string.Format(Lang.T("Affix: Prefix か Suffix を設定 (\"{0}\" + {1} + \"{2}\")", "Affix: set Prefix or Suffix (\"{0}\" + {1} + \"{2}\")"),
                    set.Prefix, AffixSettings.Targets[set.Target].ToLowerInvariant(), set.Suffix));
                gopt.AcceptNothing(true);
                int prefixOpt = gopt.AddOption("Prefix", Shown(set.Prefix));
                int suffixOpt = gopt.AddOption("Suffix", Shown(set.Suffix));
                int targetOpt = gopt.AddOptionList("Target", AffixSettings.Targets, set.Target);
                SettingsOption.Add(gopt);
                GetResult r = gopt.Get();
                if (r == GetResult.Nothing)
                {
                    RhinoApp.WriteLine(Lang.T("Affix: Prefix と Suffix がどちらも空", "Affix: Prefix and Suffix are both empty"));
                    return Result.Nothing;
                }
                if (r != GetResult.Option) return Result.Cancel;
                if (SettingsOption.Picked(gopt, EnglishName, mode)) continue;
                int idx = gopt.OptionIndex();
                if (idx == targetOpt)
                    set.Target = gopt.Option().CurrentListOptionIndex;
                else if (idx == prefixOpt || idx == suffixOpt)
                {
                    string value = Ask(idx == prefixOpt ? "Prefix" : "Suffix", idx == prefixOpt ? set.Prefix : set.Suffix);
                    if (value == null) return Result.Cancel;
                    if (idx == prefixOpt) set.Prefix = value; else set.Suffix = value;
                }
                set.Clean();
                set.Save();
            }

            // Distinct makes an object picked twice get affixed once. Null Object() results are
            // dropped before counting.
            List<RhinoObject> objs = go.Objects().Select(x => x.Object()).Where(o => o != null).Distinct().ToList();
            // With the selection cleared first, the only objects left selected afterwards are the
            // ones that changed.
            doc.Objects.UnselectAll();
            int changed = 0;
            foreach (RhinoObject obj in objs)
            {
                if (set.Target == 0 ? Rename(doc, obj, set) : Retext(doc, obj, set))
                {
                    changed++;
                    // Retext replaces the object, so it is looked up again by Id instead of
                    // selecting the old instance.
                    doc.Objects.Find(obj.Id)?.Select(true);
                }
            }
            doc.Views.Redraw();
            // {2} is "s" unless exactly one object changed. Skipped is the picked count minus
            // changed: 5 picked with 3 changed reports 2 skipped.
            RhinoApp.WriteLine(string.Format(Lang.T("Affix: {0} 個の{1}を変更、{3} 個スキップ (\"{4}\" + {1} + \"{5}\")", "Affix: {0} {1}{2} changed, {3} skipped (\"{4}\" + {1} + \"{5}\")"),
                changed, set.Target == 0 ? Lang.T("名前", "name") : Lang.T("テキスト", "text"), changed == 1 ? "" : "s", objs.Count - changed, set.Prefix, set.Suffix));
            return Result.Success;
        }

        // Objects without a name are skipped.
        static bool Rename(RhinoDoc doc, RhinoObject o, AffixSettings set)
        {
            string name = o.Attributes.Name;
            if (string.IsNullOrEmpty(name)) return false;
            // The name is edited on a duplicate of the attributes and committed through
            // ModifyAttributes.
            ObjectAttributes attrs = o.Attributes.Duplicate();
            attrs.Name = set.Apply(name);
            return doc.Objects.ModifyAttributes(o, attrs, true);
        }

        // Text dots, text and leaders; anything else is skipped.
        static bool Retext(RhinoDoc doc, RhinoObject o, AffixSettings set)
        {
            GeometryBase geo = o.Geometry;
            GeometryBase updated;
            if (geo is TextDot dot)
            {
                var copy = (TextDot)dot.Duplicate();
                copy.Text = set.Apply(dot.Text ?? "");
                updated = copy;
            }
            else if (geo is TextEntity || geo is Leader)
            {
                // Text entities and leaders both derive from AnnotationBase, so this one branch
                // handles both through PlainText.
                var copy = (AnnotationBase)o.Geometry.Duplicate();
                copy.PlainText = set.Apply(copy.PlainText ?? "");
                updated = copy;
            }
            else
            {
                return false;
            }
            return doc.Objects.Replace(o.Id, updated, true);
        }

        // Option values must be plain ASCII identifiers; anything else shows "Set".
        static string Shown(string s)
        {
            if (s.Length == 0) return "None";
            // "A_1" is shown as it is, while "1A", "a-b" or any non-ASCII character shows "Set".
            // The full value stays in the settings either way.
            if (!s.All(ch => ch < 128 && (char.IsLetterOrDigit(ch) || ch == '_')) || !char.IsLetter(s[0]))
                return "Set";
            return s;
        }

        // Returns the typed text, "" for Clear, `current` for Enter, null on cancel.
        static string Ask(string what, string current)
        {
            var gs = new GetString();
            gs.SetCommandPrompt(what);
            // With an empty current value no default is set, and Enter returns that empty value
            // through the Nothing branch.
            if (current.Length > 0) gs.SetDefaultString(current);
            gs.AcceptNothing(true);
            int clearOpt = gs.AddOption("Clear");
            GetResult r = gs.GetLiteralString();
            if (r == GetResult.Option && gs.OptionIndex() == clearOpt) return "";
            if (r == GetResult.Nothing) return current;
            if (r != GetResult.String) return null;
            return gs.StringResult() ?? "";
        }
    }
}
