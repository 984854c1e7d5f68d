using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Eto.Forms;
using global::Rhino;
using global::Rhino.Commands;
using global::Rhino.Display;
using global::Rhino.DocObjects;
using global::Rhino.Geometry;
using global::Rhino.Input;
using global::Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino;

/// <summary>
/// Pin — mark a spot worth coming back to. Place a pin, give it a name, and
/// later pick it from a list; the view turns there.
///
/// A pin is a point on layer ○Pin, a small pin model (a grey stem and a red
/// ball head, 48 screen pixels tall) and a text dot with the name. GoTo takes
/// the view to the pin by moving the camera by its difference, so the view
/// keeps exactly the direction and zoom it had.
/// </summary>
[System.Runtime.InteropServices.Guid("7c3e5a9d-41b8-4f2e-9d6a-0b5f8e2c71a4")]
public sealed class PinCommand : global::Rhino.Commands.Command
{
    public const string Key = "quick.pin";
    public const string LayerName = "○Pin";
    public const double ModelPx = 48;

    public override string EnglishName => "Pin";

    public sealed class Spot
    {
        public string Name;
        public Point3d At;
    }

    /// <summary>The pins in the model, by name: a point with the Key, or else
    /// a text dot with it. Locked and hidden ones count too.</summary>
    public static List<Spot> All(RhinoDoc doc)
    {
        var byName = new Dictionary<string, Spot>();
        var enumSettings = new ObjectEnumeratorSettings
        {
            NormalObjects = true, LockedObjects = true, HiddenObjects = true, IncludeLights = false,
        };
        foreach (var o in doc.Objects.GetObjectList(enumSettings))
        {
            string name = o.Attributes.GetUserString(Key);
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }
            switch (o.Geometry)
            {
                case global::Rhino.Geometry.Point p:
                    byName[name] = new Spot { Name = name, At = p.Location };
                    continue;
                // The guard keeps a dot from replacing a point that was already read under the
                // same name, whichever order the objects come in.
                case TextDot d when !byName.ContainsKey(name):
                    byName[name] = new Spot { Name = name, At = d.Point };
                    continue;
                default:
                    continue;
            }
        }

        // Names are unique by the Key value, with points taking priority: a point always
        // overwrites, and a dot only fills a name that has no point yet. The list comes back in
        // natural order.
        return byName.Values.OrderBy(v => v.Name, new Natural()).ToList();
    }

    protected override global::Rhino.Commands.Result RunCommand(
        RhinoDoc doc,
        global::Rhino.Commands.RunMode mode)
    {
        if (!Trial.Allow(doc))
        {
            return global::Rhino.Commands.Result.Cancel;
        }

        var settings = PinSettings.Current;
        // Case is ignored here, so "pin 2" counts as taken when "Pin 2" exists.
        var used = new HashSet<string>(All(doc).Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
        string name = Unique(settings.Next, used);
        int placed = 0;
        int layer = -1;
        // With pins present, the GoTo list comes first. Picking one ends the command, and Cancel
        // falls through to placing new pins.
        if (used.Count > 0 && GoTo(doc))
        {
            return global::Rhino.Commands.Result.Nothing;
        }

        while (true)
        {
            bool any = used.Count > 0;
            var gp = new GetPoint();
            gp.SetCommandPrompt(string.Format(Obvitix.Kit.Lang.T("「{0}」を置く点 (名前を入力で変更、Enter で終了)", "Point for \"{0}\" (type a name to change it, Enter ends)"), name));
            gp.AcceptString(true);
            gp.AcceptNothing(true);
            int optName = gp.AddOption("Name");
            int optGoTo = any ? gp.AddOption("GoTo") : -1;
            SettingsOption.Add(gp);

            GetResult res = gp.Get();
            Point3d typed = Point3d.Unset;
            // Coordinates typed at the prompt count as a point, so only text that does not parse
            // as a point is taken as a new name.
            if (res == GetResult.String && Point3d.TryParse(gp.StringResult(), out var typedPoint))
            {
                typed = typedPoint;
                res = GetResult.Point;
            }

            if (res == GetResult.Option && SettingsOption.Picked(gp, EnglishName, mode))
            {
                // The settings may have changed the next name, so it is made unique against the
                // pins again.
                name = Unique(settings.Next, used);
                continue;
            }

            if (res == GetResult.Nothing)
            {
                return placed > 0 ? global::Rhino.Commands.Result.Success : global::Rhino.Commands.Result.Nothing;
            }

            if (res == GetResult.String || (res == GetResult.Option && gp.OptionIndex() == optName))
            {
                string? answer = res == GetResult.String ? gp.StringResult() : Ask(name);
                if (string.IsNullOrWhiteSpace(answer))
                {
                    continue;
                }
                name = Unique(answer!.Trim(), used);
            }
            else if (res == GetResult.Option && gp.OptionIndex() == optGoTo)
            {
                GoTo(doc);
                continue;
            }
            else if (res == GetResult.Point)
            {
                // The layer is looked up once, on the first placement, so a run that places
                // nothing leaves the layers as they were.
                if (layer < 0)
                {
                    layer = QuickOut.LayerIndex(doc, LayerName, System.Drawing.Color.FromArgb(220, 40, 40));
                }

                var at = typed.IsValid ? typed : gp.Point();
                var attr = QuickOut.Attr(doc, layer);
                attr.Name = name;
                attr.SetUserString(Key, name);
                // Point, stem, head and dot share one group so they select and move together. If
                // the group cannot be made, they are still added, just ungrouped.
                int group = doc.Groups.Add();
                if (group >= 0)
                {
                    attr.AddToGroup(group);
                }
                doc.Objects.AddPoint(at, attr);
                var tip = AddModel(doc, gp.View()?.ActiveViewport, at, attr);
                doc.Objects.AddTextDot(new TextDot(name, tip), attr);
                used.Add(name);
                placed++;
                doc.Views.Redraw();
                RhinoApp.WriteLine(string.Format(Obvitix.Kit.Lang.T("Pin: 「{0}」を置いた", "Pin: \"{0}\" placed"), name));
                // The next name is stored right after each placement, so a later run goes on from
                // there. For example, "Pin 3" leads to "Pin 4", or further if that name is taken.
                name = Unique(Bump(name), used);
                settings.Next = name;
                settings.Save();
            }
            else
            {
                return placed > 0 ? global::Rhino.Commands.Result.Success : global::Rhino.Commands.Result.Cancel;
            }
        }
    }

    /// <summary>The pin model above the point: a stem and a ball head, 48
    /// screen pixels tall in this view now and at this depth. 1000 mm tall
    /// when there is no view to go by.</summary>
    private static Point3d AddModel(RhinoDoc doc, RhinoViewport? vp, Point3d tip, ObjectAttributes attr)
    {
        double across = 0;
        if (vp != null
            && vp.GetWorldToScreenScale(tip, out double pixels)
            && pixels > 1e-12)
        {
            across = ModelPx / pixels;
        }

        // This catches zero, NaN and infinity. The fallback is 1000 mm in model units, for example
        // 1 in metres or about 39.37 in inches.
        if (!(across > 0) || double.IsInfinity(across))
        {
            across = 1000 / RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
        }

        // Up is Z, or the camera's up when the view looks nearly along Z.
        var up = Vector3d.ZAxis;
        if (vp != null)
        {
            var dir = vp.CameraDirection;
            // Looking nearly straight up or down, Z would point at the viewer, so the camera's up
            // is used instead. The limit 0.9 is about 25° from the Z axis.
            if (dir.Unitize() && Math.Abs(dir * Vector3d.ZAxis) > 0.9)
            {
                var u = vp.CameraUp;
                u.Unitize();
                if (u.IsValid && !u.IsTiny())
                {
                    up = u;
                }
            }
        }

        // With across = 48 units: r = 9.6, the head centre is 38.4 above the tip, the stem is 38.4
        // long with radius 1.68, and the dot sits 13.44 above the head centre.
        double r = 0.2 * across;
        var headAt = tip + up * (across - r);
        var sphere = Mesh.CreateFromSphere(new Sphere(headAt, r), 16, 10);
        var stem = Mesh.CreateFromCone(
            new Cone(new Plane(tip, up), across - r, 0.035 * across), 1, 8, true);
        var headAttr = attr.Duplicate();
        headAttr.ColorSource = ObjectColorSource.ColorFromObject;
        headAttr.ObjectColor = System.Drawing.Color.FromArgb(220, 30, 30);
        var stemAttr = attr.Duplicate();
        stemAttr.ColorSource = ObjectColorSource.ColorFromObject;
        stemAttr.ObjectColor = System.Drawing.Color.FromArgb(150, 150, 150);
        if (stem != null)
        {
            doc.Objects.AddMesh(stem, stemAttr);
        }
        if (sphere != null)
        {
            doc.Objects.AddMesh(sphere, headAttr);
        }

        return headAt + up * (r * 1.4);
    }

    private static string? Ask(string current)
    {
        var gs = new GetString();
        gs.SetCommandPrompt(Obvitix.Kit.Lang.T("次のピンの名前", "Name of the next pin"));
        gs.SetDefaultString(current);
        gs.AcceptNothing(true);
        // An empty reply or Cancel gives null, and the caller then keeps the current name.
        return gs.GetLiteralString() == GetResult.String ? gs.StringResult() : null;
    }

    /// <summary>The pins, one to pick; the view turns there.</summary>
    public static bool GoTo(RhinoDoc doc)
    {
        var pins = All(doc);
        if (pins.Count == 0)
        {
            RhinoApp.WriteLine(Obvitix.Kit.Lang.T("Pin: ピンがまだない", "Pin: no pins yet"));
            return false;
        }

        var pick = new PinListWindow(pins.Select(p => p.Name).ToList());
        if (!pick.Run() || pick.Chosen < 0)
        {
            return false;
        }
        // The pick index refers to the list from All, so it is used before anything else changes
        // the model.
        if (doc.Views.ActiveView is not RhinoView view)
        {
            return false;
        }

        Fly(view.ActiveViewport, pins[pick.Chosen].At);
        view.Redraw();
        RhinoApp.WriteLine(string.Format(Obvitix.Kit.Lang.T("Pin: 「{0}」へ (戻すのは UndoView)", "Pin: to \"{0}\" (UndoView goes back)"), pins[pick.Chosen].Name));
        return true;
    }

    /// <summary>The view comes to the point: the camera moves by the way the
    /// pin is from where the target is, so the direction and zoom do not change.</summary>
    public static void Fly(RhinoViewport vp, Point3d to)
    {
        // Pushing the projection first is what lets UndoView bring back the view as it was.
        vp.PushViewProjection();
        var target = vp.CameraTarget;
        var delta = to - target;
        // Target and camera move by the same vector, so the view direction and the distance
        // between them stay as they were.
        vp.SetCameraLocations(target + delta, vp.CameraLocation + delta);
    }

    /// <summary>The next name: the trailing number goes up, as in Copied 2;
    /// a name with no number gets " 2" on the end.</summary>
    public static string Bump(string s)
    {
        int i = s.Length;
        while (i > 0 && char.IsDigit(s[i - 1]))
        {
            i--;
        }
        if (i == s.Length)
        {
            return s + " 2";
        }
        // Very long digit runs that overflow, or numbers near the top of the long range, get " 2"
        // added instead of wrapping. For example, "A12" becomes "A13".
        if (!long.TryParse(s[i..], out long n) || n >= long.MaxValue >> 1)
        {
            return s + " 2";
        }
        return s[..i] + (n + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The first name that no pin has; "Pin" becomes "Pin 2".</summary>
    public static string Unique(string s, HashSet<string> used)
    {
        // The cap stops the loop on pathological input, and the last bumped name is then returned
        // even if it is still in use.
        for (int i = 0; i < 100000 && used.Contains(s); i++)
        {
            s = Bump(s);
        }
        return s;
    }

    /// <summary>Pin 2 comes before Pin 10.</summary>
    private sealed class Natural : IComparer<string>
    {
        public int Compare(string? a, string? b)
        {
            // Each digit run is padded to 20 places, so "Pin 2" sorts before "Pin 10". Runs longer
            // than 20 digits keep their length and compare as text.
            static string Pad(string? s) => Regex.Replace(s ?? "", @"\d+", m => m.Value.PadLeft(20, '0'));
            return string.Compare(Pad(a), Pad(b), StringComparison.OrdinalIgnoreCase);
        }
    }
}

/// <summary>
/// The pins to go to, double-click picks. Fly-to keeps the direction and the
/// zoom; UndoView puts the view back.
/// </summary>
public sealed class PinListWindow : Popup
{
    private readonly ListBox list = new() { Width = 240, Height = 200 };

    public int Chosen { get; private set; } = -1;

    public PinListWindow(List<string> names)
    {
        foreach (var n in names)
        {
            list.Items.Add(n);
        }
        // Index 0 is always valid here, because GoTo only opens this window when there is at least
        // one pin.
        list.SelectedIndex = 0;

        var ok = PanelKit.Button("OK");
        // Close reports success only when a row is selected, so Chosen stays -1 on an empty pick.
        ok.Click += (_, _) => Guard(() => { Chosen = list.SelectedIndex; Close(Chosen >= 0); });
        list.MouseDoubleClick += (_, _) => Guard(() => { Chosen = list.SelectedIndex; Close(Chosen >= 0); });

        var layout = new TableLayout();
        layout.Rows.Add(new TableRow(Caption(T("飛ぶ先のピン", "Pin to go to"))));
        layout.Rows.Add(new TableRow(list));
        layout.Rows.Add(new TableRow(Note(T(
            "向きと寄りはそのまま、ピンが画面の中央へ。戻すのは UndoView。Cancel で新しいピンを置く",
            "the view keeps its direction and zoom, the pin comes to the middle. UndoView goes back. Cancel places new pins"), 240)));
        Build("Pin", layout, ok, list);
    }
}

/// <summary>Pin settings page: the next pin name.</summary>
public sealed class PinPage : SettingsPage
{
    public override string Title => T("Pin 設定", "Pin Settings");

    private TextBox next = null!;

    protected override Control Create()
    {
        next = Text(160);
        var layout = Body();
        layout.Rows.Add(new TableRow(Caption(T("次のピンの名前", "Name of the next pin")), next));
        layout.Rows.Add(new TableRow(null!, Note(T(
            "末尾の数字から数えて進む (Pin 1、Pin 2…)。使われている名前は飛ばす",
            "counts on from a trailing number (Pin 1, Pin 2, ...); names in use are skipped"))));
        layout.Rows.Add(new TableRow(null!, Note(T(
            "ピンは ○Pin レイヤに、点・赤い球の針・名前の札。ピンがあれば最初に GoTo の一覧が出る",
            "pins sit on the ○Pin layer: a point, a red-ball pin and a name dot. with pins, the GoTo list comes up first"))));
        return layout;
    }

    protected override void Fill()
    {
        next.Text = PinSettings.Current.Next;
    }

    protected override void Changed()
    {
        var s = PinSettings.Current;
        s.Next = next.Text;
        // The text is cleaned before saving, so the stored value keeps to the same rules as a
        // loaded one.
        s.Clean();
        s.Save();
    }

    protected override void Reset()
    {
        PinSettings.Current.Reset();
    }
}
