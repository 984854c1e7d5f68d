using System;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.UI;

namespace Obvitix.Tools.Rhino;

/// <summary>
/// <c>LayerNew</c> — make a new layer and make it the current one, where you want it.<br />
/// Rhino's own <c>Layer</c> dialog does this too, but it makes the layer at the top level —
/// and when the current layer is buried five bars deep, that is the wrong place every time:
/// the new layer then has to be dragged back. LayerNew asks where it should live.<br />
/// A layer that is already there, active or not, simply becomes the current one.
/// </summary>
[Guid("c35876eb-dc2a-4af4-ab1b-20a5ed01bc21")]
public sealed class LayerNewCommand : Command {
    public override string EnglishName => "LayerNew";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
        if (!Trial.Allow(doc)) return Result.Cancel;

        LayerNewSettings memory = LayerNewSettings.Current;
        string? name;
        if (mode == RunMode.Interactive) {
            //  The window has the three Place choices as one-click switches, instead of making
            //  the page the only place to change where new layers go.
            var window = new LayerNewWindow(doc);
            if (!window.Run()) return Result.Cancel;
            name = window.LayerName;
        }
        else {
            //  A script reads the same remembered settings the window shows. The Place / Color /
            //  Random options stay put across runs.
            name = null;
            while (name == null) {
                var go = new global::Rhino.Input.Custom.GetString();
                go.SetCommandPrompt(Kit.Lang.T("レイヤ名", "Layer name"));
                // The starting index comes from the remembered Place; a value not found in Places
                // gives -1 here.
                var placeOpt = go.AddOptionList("Place", new[] { "Top", "UnderCurrent", "BesideCurrent" }, Array.IndexOf(LayerNewSettings.Places, memory.Place));
                // A remembered colour that is not one of the preset values maps to the last list
                // entry, which stands for a custom colour.
                int preset = Array.IndexOf(MarkSettings.ColorValues, memory.Color);
                // While Random is on, the Color option is not offered at all, and -1 keeps its
                // index from matching any option the user picks.
                int colorOpt = memory.Random ? -1
                    : go.AddOptionList("Color", MarkSettings.ColorNames,
                        preset >= 0 ? preset : MarkSettings.ColorNames.Length - 1);
                var randomOpt = new global::Rhino.Input.Custom.OptionToggle(memory.Random, "No", "Yes");
                var randomIdx = go.AddOptionToggle("Random", ref randomOpt);
                SettingsOption.Add(go);

                var got = go.Get();
                // The settings option is checked first; when it was picked the prompt is rebuilt
                // so it shows whatever the settings page changed.
                if (got == global::Rhino.Input.GetResult.Option && SettingsOption.Picked(go, EnglishName, mode)) continue;

                if (got == global::Rhino.Input.GetResult.Option) {
                    int idx = go.OptionIndex();
                    if (idx == placeOpt) memory.Place = LayerNewSettings.Places[go.Option().CurrentListOptionIndex];
                    else if (idx == randomIdx) memory.Random = randomOpt.CurrentValue;
                    else if (idx == colorOpt) {
                        int pick = go.Option().CurrentListOptionIndex;
                        // Picks inside the preset list store that preset; the extra last entry
                        // falls through to the colour dialog instead.
                        if (pick < MarkSettings.ColorValues.Length) memory.Color = MarkSettings.ColorValues[pick];
                        else {
                            var col = System.Drawing.Color.FromArgb(memory.Color);
                            // The dialog only opens interactively; this loop runs only in
                            // non-interactive mode, so a custom pick leaves the colour unchanged.
                            if (mode == RunMode.Interactive && Dialogs.ShowColorDialog(ref col))
                                memory.Color = col.ToArgb();
                        }
                    }
                    // Every option change is saved at once, so the window, the page and later
                    // script runs all see it.
                    memory.Save();
                    continue;
                }
                if (got != global::Rhino.Input.GetResult.String) return Result.Cancel;
                // The name is trimmed here as the window trims its text box, so both paths test
                // and store the same string.
                name = go.StringResult().Trim();
            }
        }

        if (!LayerNewWindow.Valid(name)) {
            RhinoApp.WriteLine(Kit.Lang.T("LayerNew: \"{0}\" はレイヤ名に使えない", "LayerNew: \"{0}\" is not a valid layer name"), name);
            return Result.Failure;
        }

        // The old current layer is read before anything changes, because UndoCurrent needs it to
        // restore.
        var current = doc.Layers.CurrentLayer.Id;
        var parent = LayerNewSettings.ParentFor(doc, memory.Place);
        // A layer of the same name under the chosen parent is reused, not duplicated; one with the
        // same name under another parent does not count.
        var existing = LayerTree.FindChild(doc, parent, name);
        // Layers.Add returns a negative index when it fails, which the next check reports.
        int index = existing?.Index ?? doc.Layers.Add(new Layer {
            Name = name,
            ParentLayerId = parent,
            Color = memory.ColorFor(doc, parent),
        });
        if (index < 0) {
            RhinoApp.WriteLine(Kit.Lang.T("LayerNew: \"{0}\" を作れない", "LayerNew: could not make \"{0}\""), name);
            return Result.Failure;
        }

        //  A locked layer cannot be the current one.
        var layer = doc.Layers[index];
        // The lock is cleared and committed before the layer is made current, since a locked layer
        // cannot be current.
        if (layer.IsLocked) {
            layer.IsLocked = false;
            layer.CommitChanges();
        }
        //  `SetCurrentLayerIndex` on a hidden layer makes it current and HIDDEN, so the geometry
        //  that goes on it would draw into nothing.
        doc.Layers.ForceLayerVisible(layer.Id);
        doc.Layers.SetCurrentLayerIndex(index, quiet: true);
        //  Through the .NET SDK the change of current layer is not recorded, so without this a
        //  `LayerNew` would leave nothing that Ctrl+Z could bring back.
        LayerTree.UndoCurrent(doc, current);
        doc.Views.Redraw();

        RhinoApp.WriteLine("LayerNew: \"{0}\" {1}", doc.Layers[index].FullPath,
            existing != null
                ? Kit.Lang.T("既にあるので現在のレイヤに", "already there, now current")
                : Kit.Lang.T("作成して現在のレイヤに", "made current"));
        return Result.Success;
    }
}

/// <summary>
/// LayerNew の窓。
///
/// レイヤ名を打つ枠が一つだけだと、できたレイヤがどこに入るかは入力の後にしか見えない。
/// 二度やり直すと、消しても空のまま残るレイヤがいくつもできる。
///
/// だから位置（いちばん上／現在レイヤの下＝子／現在レイヤと同じ親の下）を
/// ラジオで並べ、**今どの親のどこに入るか**を枠の下に一行で見せる。
/// 位置はここを開くたびに最後の値から始まる。
/// </summary>
public sealed class LayerNewWindow : Popup {
    private readonly RhinoDoc doc;
    private readonly RadioGrid place;
    private readonly Eto.Forms.Label where = Note("", 300);

    private readonly Eto.Forms.TextBox box = new Eto.Forms.TextBox { Width = 178 };
    private readonly Eto.Forms.Button ok = PanelKit.Button("Create");

    private readonly Eto.Forms.Drawable swatch = new Eto.Forms.Drawable {
        Size = new Eto.Drawing.Size(30, 22),
        ToolTip = Popup.T("クリックで色を選ぶ", "click to pick the colour"),
    };

    private readonly Eto.Forms.CheckBox random = new Eto.Forms.CheckBox();

    public string LayerName => (box.Text ?? "").Trim();

    /// <summary>An empty name, a Rhino path separator, or Rhino's own name test.<br />
    /// Rhino rejects `::` in a name, which would read as a path between two empty layers.</summary>
    public static bool Valid(string? name) =>
        !string.IsNullOrWhiteSpace(name) && !name!.Contains("::") && global::Rhino.DocObjects.Layer.IsValidName(name!);

    public LayerNewWindow(RhinoDoc doc) {
        this.doc = doc;

        place = new RadioGrid(["Top", "Under current", "Beside current"], 0, [
            T("いちばん上の階層に", "at the top level"),
            T("現在レイヤの子として", "as a child of the current layer"),
            T("現在レイヤと同じ親の下に", "next to the current layer, same parent"),
        ], 300);
        //  Set *before* the handler, so opening the window does not write the settings.
        place.SelectedIndex = Math.Max(0, Array.IndexOf(LayerNewSettings.Places, LayerNewSettings.Current.Place));
        // The handler is attached after SelectedIndex is set, so only a user's click saves the
        // Place; it also re-runs Update so the preview line follows the new parent.
        place.SelectedIndexChanged += (_, _) => Guard(() => {
            var s = LayerNewSettings.Current;
            // Math.Max(0, …) turns "nothing selected" (-1) into Top, so the Places lookup never
            // indexes below zero.
            s.Place = LayerNewSettings.Places[Math.Max(0, place.SelectedIndex)];
            s.Save();
            Update();
        });

        box.TextChanged += (_, _) => Guard(Update);

        //  OK disabled until the name is usable — the same rule Rhino applies, shown early
        //  instead of after.
        ok.Click += (_, _) => Guard(() => { if (Valid(LayerName)) Close(true); });

        random.Checked = LayerNewSettings.Current.Random;
        //  A swatch here rather than the combo's own ColorPicker pinned next to it, which
        //  read as the same thing twice.
        swatch.Cursor = Eto.Forms.Cursors.Pointer;
        swatch.Paint += (_, e) => Guard(() => {
            var p = Theme.Of("auto");
            var style = LayerNewSettings.Current;
            var r = new Eto.Drawing.RectangleF(1, 1, swatch.Width - 3, swatch.Height - 3);
            if (style.Random) {
                //  Random has no colour of its own: the swatch shows "computed", not a guess.
                e.Graphics.DrawRectangle(p.Faint, r);
                e.Graphics.DrawLine(p.Faint, r.Left, r.Bottom, r.Right, r.Top);
            }
            else {
                // Markup colours are stored as 0xRRGGBB, so the alpha byte is OR-ed in before
                // drawing; a stored 0x336699 becomes 0xFF336699 and fills opaque instead of
                // invisible.
                e.Graphics.FillRectangle(Eto.Drawing.Color.FromArgb(style.Color | unchecked((int)0xFF000000)), r);
                e.Graphics.DrawRectangle(p.Line, r);
            }
        });
        // e.Handled stops the click from reaching anything behind the swatch; focus returns to the
        // name box so typing can go on.
        swatch.MouseDown += (_, e) => Guard(() => {
            e.Handled = true;
            var style = LayerNewSettings.Current;
            // With Random on there is no fixed colour to edit, so a click does nothing.
            if (style.Random) return;
            var col = System.Drawing.Color.FromArgb(style.Color);
            if (Dialogs.ShowColorDialog(ref col)) {
                style.Color = col.ToArgb();
                style.Save();
                swatch.Invalidate();
            }
            box.Focus();
        });
        random.CheckedChanged += (_, _) => Guard(() => {
            var style = LayerNewSettings.Current;
            style.Random = random.Checked == true;
            style.Save();
            swatch.Invalidate();
            box.Focus();
        });

        //  Where the name goes, and which colour: one line, reading into the field.
        //  Colour is what a layer is usually made *for* — a markup layer "that will need to
        //  change colour", a TEMP layer you can see.
        var left = new Eto.Forms.TableLayout { Spacing = new Eto.Drawing.Size(6, 0) };
        left.Rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(box, true), swatch, UiCheck.Labeled(random, T("ランダム", "Random"))));
        var body = new Eto.Forms.TableLayout();
        body.Rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(left)));
        body.Rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(place)));
        body.Rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(where)));

        Build(T("新規レイヤ", "New Layer"), body, ok, box);
        Update();
    }

    private void Update() {
        var name = LayerName;
        // The preview resolves the parent the same way the command will, so the shown path matches
        // where the layer lands.
        var parent = LayerNewSettings.ParentFor(doc, LayerNewSettings.Places[Math.Max(0, place.SelectedIndex)]);
        //  A parent that is not found reads as the top.
        var parentLayer = parent == Guid.Empty ? null : doc.Layers.FindId(parent);
        // For example, parent "A::B" and name "C" give "A::B::C"; an empty name shows "…" in its
        // place.
        var path = (parentLayer?.FullPath is string f ? f + "::" : "") + (name.Length > 0 ? name : "…");
        ok.Enabled = Valid(name);

        // An invalid name shows only the warning, without a path, and the Create button stays off.
        if (name.Length > 0 && !ok.Enabled) { where.Text = T("使えない名前です", "not a usable name"); return; }
        where.Text = name.Length > 0 && LayerTree.FindChild(doc, parent, name) != null
            ? path + T("  (既存: 現在レイヤにする)", "  (exists: becomes current)")
            : path;
    }
}

/// <summary>The settings window's <c>LayerNew</c> page: where a new layer goes and its colour.<br />
/// The same remembered settings the <c>LayerNew</c> popup flips with its radio row.</summary>
public sealed class LayerNewPage : SettingsPage {
    public override string Title => T("LayerNew 設定", "LayerNew Settings");

    private RadioGrid place = null!;
    private Eto.Forms.ColorPicker color = null!;
    private readonly Eto.Forms.CheckBox random = new Eto.Forms.CheckBox();

    protected override Eto.Forms.Control Create() {
        place = Pick(["Top", "Under current", "Beside current"], [
            T("いちばん上の階層に", "at the top level"),
            T("現在レイヤの子として", "as a child of the current layer"),
            T("現在レイヤと同じ親の下に", "next to the current layer, same parent"),
        ]);

        color = new Eto.Forms.ColorPicker();
        color.ValueChanged += (_, _) => Edited();

        var body = Body();
        body.Rows.Add(new Eto.Forms.TableRow(Caption(T("位置", "Place")), place));
        body.Rows.Add(new Eto.Forms.TableRow(Caption(T("色", "Color")), color));
        body.Rows.Add(new Eto.Forms.TableRow(null, Check(random, T("ランダム", "Random"))));
        body.Rows.Add(new Eto.Forms.TableRow(null, Note(T("ランダム: 兄弟レイヤと見分けやすい色を自動で", "Random: a colour picked clear of the sibling layers"))));
        body.Rows.Add(new Eto.Forms.TableRow(null, Note(T("LayerNew の入力欄でも切り替えられます", "the LayerNew popup flips it too"))));
        return body;
    }

    protected override void Fill() {
        var s = LayerNewSettings.Current;
        place.SelectedIndex = Math.Max(0, Array.IndexOf(LayerNewSettings.Places, s.Place));
        random.Checked = s.Random;
        //  Alpha forced opaque: markup colours are stored as 0xRRGGBB.
        color.Value = Eto.Drawing.Color.FromArgb(s.Color | unchecked((int)0xFF000000));
        // The picker is greyed out while Random is on, because that colour is then ignored.
        color.Enabled = !s.Random;
    }

    protected override void Changed() {
        var s = LayerNewSettings.Current;
        // Math.Max(0, …) falls back to Top when no radio is selected.
        s.Place = LayerNewSettings.Places[Math.Max(0, place.SelectedIndex)];
        s.Random = random.Checked == true;
        s.Color = color.Value.ToArgb();
        // The same greying rule as Fill, kept in step when Random is toggled on the page.
        color.Enabled = !s.Random;
        s.Save();
    }

    protected override void Reset() => LayerNewSettings.Current.Reset();
}
