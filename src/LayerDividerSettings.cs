/*
 * Holds the divider settings and turns them into layer names. Current loads the stored settings
 * once, normalises them with Check, and caches the instance, so every caller shares and edits the
 * same object. Save normalises again before writing. Compose repeats the pattern unit to fill a
 * length measured in display cells, optionally centring Label. NameFor adds extra units until the
 * name is free under a given parent.
 */
using System;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.DocObjects;

namespace Obvitix.Tools.Rhino;

// LayerDivider の見た目。模様 (Style / Custom)、長さ 3 段 (Length)、位置 (Place)。
// Label は中央に入る文字 (例: "2F" → "── 2F ──")。
public sealed class LayerDividerSettings {
    public const string Key = "quick.divider";
    public const string CustomKey = "Custom";
    private const string File = "layerdivider";

    private static LayerDividerSettings current;
    /// <summary>
    /// Lists every style key in Styles order followed by CustomKey, so index i matches Styles[i]
    /// and the last index means Custom.
    /// </summary>
    public static string[] Keys => Styles.Select(s => s.Key).Concat(new[] { CustomKey }).ToArray();

    public static LayerDividerSettings Current {
        get {
            if (current != null) return current;
            var s = Store.Load<LayerDividerSettings>(File);
            s.Check();
            current = s;
            return s;
        }
    }

    // 長さ 3 段 (10 / 20 / 32 マスの幅)
    public static readonly string[] Lengths = { "short", "medium", "long" };
    /// <summary>
    /// Cell widths by position in Lengths: short is 10, medium is 20 and long is 32.
    /// </summary>
    private static readonly int[] Cells = { 10, 20, 32 };

    public static readonly (string Key, string Unit)[] Styles = {
        ("Light", "─"), ("Heavy", "━"), ("Double", "═"), ("Dashed", "┄"),
        ("Dotted", "┈"), ("TwoDots", "‥"), ("Ellipsis", "…"), ("Middot", "・"),
        ("HalfDot", "･"), ("Wave", "～"), ("WavyDash", "〰"), ("Approx", "≈"),
        ("Equals", "＝"), ("ChoonDot", "ー・"), ("DashSlash", "-/"), ("DashDot", "-・"),
        ("EqualsDot", "＝・"), ("LineCross", "─┼"), ("Diamonds", "◆◇"), ("Squares", "■□"),
        ("Circles", "●○"), ("TrianglesUp", "▲△"), ("TrianglesDown", "▼▽"), ("Stars", "★☆"),
        ("Times", "×"), ("Plus", "+"), ("Hash", "#"), ("Slash", "/"),
        ("Backslash", "\\"), ("Bar", "|"), ("Angles", "<>"), ("Chevrons", ">>"),
        ("Pointers", "◀▶"), ("ShadeLight", "░"), ("ShadeMedium", "▒"), ("ShadeDark", "▓"),
        ("BlackBar", "▬"), ("Therefore", "∴∵"), ("Reference", "※"), ("Sparkles", "✦✧"),
        ("Lozenge", "❖"), ("MidEllipsis", "⋯"), ("BrokenBar", "¦"),
    };

    public string Style { get; set; } = "ChoonDot";
    public string Custom { get; set; } = "";
    public string Length { get; set; } = "medium";
    public string Label { get; set; } = "";
    public string Place { get; set; } = "beside";

    public LayerDividerSettings() { }

    private void Check() {
        // Store.OneOf receives each field together with its allowed keys. Custom and Label are
        // trimmed, and null becomes empty.
        Style = Store.OneOf(Style, Keys);
        Length = Store.OneOf(Length, Lengths);
        Place = Store.OneOf(Place, LayerNewSettings.Places);
        Custom = (Custom ?? "").Trim();
        Label = (Label ?? "").Trim();
    }

    public void Save() { Check(); Store.Save(File, this); }

    // 窓の「初期値にもどす」用
    public void Reset() {
        var d = new LayerDividerSettings();
        Style = d.Style; Custom = d.Custom; Length = d.Length; Label = d.Label;
        Place = d.Place;
        Save();
    }

    // 模様の 1 単位。Custom が空なら最初の模様
    public string Unit {
        get {
            // A Custom style with an empty pattern falls back to the first style's unit, and so
            // does any Style that is not found in Styles.
            if (Style == CustomKey) return Custom.Length > 0 ? Custom : Styles[0].Unit;
            foreach (var s in Styles) if (s.Key == Style) return s.Unit;
            return Styles[0].Unit;
        }
    }

    public static bool IsDivider(Layer l) => l != null && !String.IsNullOrEmpty(l.GetUserString(Key));

    // 表示幅。ASCII と半角カナは 1、ほかは 2
    private static int Width(string s) {
        int w = 0;
        // Characters below 128 and in U+FF61–U+FF9F count as one cell; all others count as two. An
        // empty string still gives 1, so dividing by Width is safe.
        foreach (var ch in s) w += ch < 128 || (ch >= 0xFF61 && ch <= 0xFF9F) ? 1 : 2;
        return Math.Max(1, w);
    }

    private static string Repeat(string unit, int n) {
        var sb = new StringBuilder(unit.Length * n);
        for (int i = 0; i < n; i++) sb.Append(unit);
        return sb.ToString();
    }

    public string Plain() { return Compose(0); }

    // extra は同名のレイヤを避けるために後ろへ足す単位の数
    private string Compose(int extra) {
        string unit = Unit;
        // An unknown Length uses index 0, the short width.
        int cells = Cells[Math.Max(0, Array.IndexOf(Lengths, Length))];
        // With medium (20 cells) and a two-cell unit, n = 10. With short (10 cells) and a
        // four-cell unit, 2.5 rounds to 2. n is never below 2.
        int n = Math.Max(2, (int)Math.Round((double)cells / Width(unit)));
        if (Label.Length == 0) return Repeat(unit, n + extra);
        // The label and its two spaces are converted to whole units by integer division, and the
        // remainder is split over both sides. With n = 10, a two-cell unit and label "2F", side =
        // (10 - 4/2) / 2 = 4. Extra units go only on the right.
        int side = Math.Max(1, (n - (Width(Label) + 2) / Width(unit)) / 2);
        return Repeat(unit, side) + " " + Label + " " + Repeat(unit, side + extra);
    }

    // 親 pid の下で空いている名前。見つからなければ null
    public string NameFor(RhinoDoc doc, Guid pid) {
        // Tries extra = 0 to 199 and returns the first name that LayerTree.FindChild does not find
        // under pid. With a null doc, the first candidate is returned unchecked.
        for (int i = 0; i < 200; i++) {
            string nm = Compose(i);
            if (doc == null || LayerTree.FindChild(doc, pid, nm) == null) return nm;
        }
        return null;
    }
}
