// Find-and-replace for layer names, every keystroke putting what each target
// layer would become into the preview list.
using System.Collections.Generic;
using Obvitix.Kit;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;

namespace Obvitix.Tools.Rhino;

/// <summary>
/// Target layers are fixed when the window is created. The plan object is shared with the command,
/// which evaluates it again after the window closes with true from Apply.
/// </summary>
public sealed class LayerRenameWindow : Popup
{
    readonly RhinoDoc doc;
    readonly IList<Layer> targets;
    readonly LayerRenamePlan plan;
    readonly Label count;
    readonly TextBox find = new() { Width = 230 };
    readonly TextBox replace = new() { Width = 230 };
    readonly TextBox prefix = new() { Width = 230 };
    readonly TextBox suffix = new() { Width = 230 };
    readonly CheckBox strip = new();
    readonly ListBox preview = new() { Width = 300, Height = 200 };
    readonly Button ok = PanelKit.Button("Apply");

    public LayerRenameWindow(RhinoDoc doc, IList<Layer> targets, LayerRenamePlan plan, bool fromSelection)
    {
        this.doc = doc;
        this.targets = targets;
        this.plan = plan;
        // This is set before the handlers below are attached, so the initial value neither saves
        // the settings nor triggers an Update.
        strip.Checked = plan.Strip;
        // Created before Update runs at the end of the constructor, which writes into it.
        count = Note("", 300);
        foreach (var box in new[] { find, replace, prefix, suffix })
            box.TextChanged += (_, _) => Guard(Update);
        // Unlike the text boxes, which only feed the plan, a strip toggle is saved to the stored
        // settings at once, even if the window is then cancelled.
        strip.CheckedChanged += (_, _) => Guard(() => { var s = LayerRenameSettings.Current; s.Strip = strip.Checked == true; s.Save(); Update(); });
        // Read runs before Close so the plan holds the final box contents when the command
        // evaluates it again.
        ok.Click += (_, _) => Guard(() => { Read(); Close(true); });
        var form = new TableLayout { Spacing = new Size(6, 6) };
        form.Rows.Add(new TableRow(PanelKit.Caption(T("検索", "Find"), 64), find));
        form.Rows.Add(new TableRow(PanelKit.Caption(T("置換", "Replace"), 64), replace));
        form.Rows.Add(new TableRow(PanelKit.Caption(T("接頭辞", "Prefix"), 64), prefix));
        form.Rows.Add(new TableRow(PanelKit.Caption(T("接尾辞", "Suffix"), 64), suffix));
        var body = new TableLayout();
        body.Rows.Add(new TableRow(Note(fromSelection
            ? string.Format(T("選択オブジェクトのレイヤ {0} 個", "{0} layers of the selected objects"), targets.Count)
            : string.Format(T("すべてのレイヤ {0} 個", "all {0} layers"), targets.Count), 300)));
        body.Rows.Add(new TableRow(form));
        body.Rows.Add(new TableRow(UiCheck.Labeled(strip, T("「のコピー」「- Copy」を削除", "strip copy suffixes (\"- Copy\", \"のコピー\")"))));
        body.Rows.Add(new TableRow(count));
        body.Rows.Add(new TableRow(preview));
        Build(T("レイヤ名の変更", "Rename Layers"), body, ok, find);
        // Fills the count, preview and Apply state when the window opens, before the first
        // keystroke.
        Update();
    }

    void Read()
    {
        // A null Text becomes an empty string, so Evaluate never sees null fields.
        plan.Find = find.Text ?? ""; plan.Replace = replace.Text ?? ""; plan.Prefix = prefix.Text ?? ""; plan.Suffix = suffix.Text ?? "";
        plan.Strip = strip.Checked == true;
    }

    void Update()
    {
        Read();
        plan.Evaluate(doc, targets);
        // Apply stays disabled while no layer would get a new name.
        ok.Enabled = plan.Accepted.Count > 0;
        count.Text = plan.Refused.Count > 0
            ? string.Format(T("{0} 個を変更 / {1} 個は不可 (空・無効・兄弟と同名)", "{0} change / {1} refused (empty, invalid or same as a sibling)"), plan.Accepted.Count, plan.Refused.Count)
            : string.Format(T("{0} 個を変更", "{0} change"), plan.Accepted.Count);
        preview.Items.Clear();
        foreach (var layer in targets)
        {
            // Refused entries are marked with × and show the name that was rejected. Layers in
            // neither dictionary are left out of the list, although the count text covers all of
            // them.
            if (plan.Accepted.TryGetValue(layer.Index, out var next)) preview.Items.Add(layer.Name + "  →  " + next);
            else if (plan.Refused.TryGetValue(layer.Index, out var why)) preview.Items.Add("×  " + layer.Name + "  →  " + why.Next);
            // A document with thousands of layers never builds a list it
            // cannot scroll anyway.
            if (preview.Items.Count >= 500) return;
        }
    }
}
