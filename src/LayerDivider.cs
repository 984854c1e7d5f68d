/*
 * Adds a locked grey heading layer whose name is a divider string built from the shared
 * LayerDividerSettings, and offers a second command to change those settings. LayerDivider reads
 * the settings and asks LayerNewSettings for the parent chosen by Place. It then gets a free name
 * under that parent, adds the layer, and marks it as a divider. LayerDividerSettings opens a
 * window when run interactively; in scripts it loops over command-line options and saves after
 * each change.
 */
using System;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Color = System.Drawing.Color;

namespace Obvitix.Tools.Rhino {
    // LayerDivider - 見出しレイヤ (区切り線の名前を持つ、ロックした灰色のレイヤ)
    // コマンドは 2 つ: LayerDivider と LayerDividerSettings
    [System.Runtime.InteropServices.Guid("5e0b9c7d-3f24-4a1e-8d6b-b72c4e91a0f3")]
    public sealed class LayerDividerCommand : Command {
        /// <summary>
        /// Every divider layer gets this mid grey (128, 128, 128).
        /// </summary>
        private static readonly Color Grey = Color.FromArgb(128, 128, 128);

        public override string EnglishName => "LayerDivider";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
            // Returns Cancel whenever Trial.Allow refuses the document, before any settings are
            // read.
            if (!Trial.Allow(doc)) return Result.Cancel;
            var set = LayerDividerSettings.Current;
            var pid = LayerNewSettings.ParentFor(doc, set.Place);
            string nm = set.NameFor(doc, pid);
            // NameFor returns null once all 200 candidate names under this parent are taken; the
            // message then shows the plain name instead.
            if (nm == null || !LayerNewWindow.Valid(nm)) {
                RhinoApp.WriteLine(Lang.T("LayerDivider: \"{0}\" はレイヤ名に使えない (LayerDividerSettings: Custom / Label)", "LayerDivider: \"{0}\" is not a valid layer name (LayerDividerSettings: Custom / Label)"), nm ?? set.Plain());
                return Result.Failure;
            }
            var layer = new Layer { Name = nm, ParentLayerId = pid, Color = Grey, IsLocked = true };
            // The user string under Key marks the layer as a divider, and IsDivider tests only
            // that this string is non-empty.
            layer.SetUserString(LayerDividerSettings.Key, "1");
            var ix = doc.Layers.Add(layer);
            if (ix < 0) { RhinoApp.WriteLine(Lang.T("LayerDivider: \"{0}\" を作れない", "LayerDivider: could not make \"{0}\""), nm); return Result.Failure; }
            var made = doc.Layers[ix];
            // If the layer stored in the table lacks the marker, it is written again and
            // committed, so later IsDivider checks still find it.
            if (!LayerDividerSettings.IsDivider(made)) {
                made.SetUserString(LayerDividerSettings.Key, "1");
                made.CommitChanges();
            }
            doc.Views.Redraw();
            RhinoApp.WriteLine("LayerDivider: \"{0}\" ({1}, {2})", made.FullPath, set.Style, set.Place);
            return Result.Success;
        }
    }

    // 見出しレイヤ設定。対話モードでは設定窓を開き、スクリプトではコマンドラインの選択肢で変える
    [System.Runtime.InteropServices.Guid("a8e3d1f5-6c27-4b94-9f0e-14d7b5c2e8a6")]
    public sealed class LayerDividerSettingsCommand : Command {
        public override string EnglishName => "LayerDividerSettings";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
            // An interactive run only opens the window and returns; everything below is the
            // scripted path.
            if (mode == RunMode.Interactive) {
                QuickSettingsWindow.Open("LayerDivider");
                return Result.Success;
            }
            var set = LayerDividerSettings.Current;
            var sk = LayerDividerSettings.Keys;
            while (true) {
                var go = new GetOption();
                go.SetCommandPrompt(string.Format(Lang.T("LayerDivider 設定、名前 \"{0}\"", "LayerDivider settings, name \"{0}\""), set.Plain()));
                go.AcceptNothing(true);
                // A Style that is not in Keys selects the first entry instead of index -1.
                var li = go.AddOptionList("Style", sk, Math.Max(0, Array.IndexOf(sk, set.Style)));
                var ll = go.AddOptionList("Length", new[] { "Short", "Medium", "Long" }, Array.IndexOf(LayerDividerSettings.Lengths, set.Length));
                var lp = go.AddOptionList("Place", new[] { "Top", "UnderCurrent", "BesideCurrent" }, Array.IndexOf(LayerNewSettings.Places, set.Place));
                var lb = go.AddOption("Label");
                var lc = go.AddOption("Custom");
                var r = go.Get();
                // Enter with no option ends the command with Success; any other non-option result
                // returns Cancel. Changes made in earlier rounds are already saved.
                if (r != GetResult.Option) return r == GetResult.Nothing ? Result.Success : Result.Cancel;
                var op = go.Option();
                if (op.Index == li) set.Style = sk[op.CurrentListOptionIndex];
                else if (op.Index == ll) set.Length = LayerDividerSettings.Lengths[op.CurrentListOptionIndex];
                else if (op.Index == lp) set.Place = LayerNewSettings.Places[op.CurrentListOptionIndex];
                else if (op.Index == lb || op.Index == lc) {
                    bool isLabel = op.Index == lb;
                    var s = new GetString();
                    s.SetCommandPrompt(isLabel
                        ? Lang.T("中央のラベル (Enter = なし)", "Label in the middle (Enter = none)")
                        : Lang.T("Custom の模様の単位 (Enter = そのまま)", "Custom pattern unit (Enter = keep)"));
                    s.AcceptNothing(true);
                    var res = s.Get();
                    // Cancelling the text prompt returns to the option prompt without saving.
                    if (res == GetResult.Cancel) continue;
                    var text = res == GetResult.String ? s.StringResult().Trim() : "";
                    // An empty Label clears the label, but an empty Custom entry keeps the old
                    // pattern; a non-empty Custom entry also switches Style to Custom.
                    if (isLabel) set.Label = text;
                    else if (text.Length > 0) { set.Custom = text; set.Style = LayerDividerSettings.CustomKey; }
                }
                // Saving after every option means the next prompt shows the name built from the
                // updated settings.
                set.Save();
            }
        }
    }
}
