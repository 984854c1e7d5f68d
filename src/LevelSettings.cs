/*
 * Holds the Level tool's settings as a dictionary of JSON-shaped values (string, bool, long,
 * double, list, dictionary, null) read from a file in Rhino's data directory and laid over
 * built-in defaults. It also turns those values into typed reads, colours, formatted height
 * labels, layer paths and text dots. The static Current property reloads the file whenever its
 * write time changes, and Save writes indented, key-sorted JSON and then records the new write
 * time so Current does not treat that save as an outside change. The getters coerce values
 * leniently and use the caller's fallbacks. The layer methods build a "::" path from settings,
 * create any missing layers under their parents, and cache the index for each path in a dictionary
 * the caller owns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    // Keys are CAPITALISED, one per tweak; anything the file lacks falls back to Defaults(). The file is
    // written as UTF-8 without a byte order mark, with "\r\n" line endings.
    public sealed class LevelSettings
    {
        /// <summary>
        /// All number and text conversions go through the invariant culture, so the file and the
        /// labels do not depend on the user's locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// The merged values for this instance. Set and Reset change it in place, and only Save
        /// persists it.
        /// </summary>
        readonly Dictionary<string, object> v;
        /// <summary>
        /// The instance handed out by Current. It is replaced whenever the file's write time no
        /// longer matches stamp.
        /// </summary>
        static LevelSettings cur;
        /// <summary>
        /// The UTC write time of the file when cur was loaded or last saved. It is MinValue when
        /// the file was missing or could not be read.
        /// </summary>
        static DateTime stamp = DateTime.MinValue;

        // Keys not in Defaults() that still have a fixed fallback value.
        static readonly Dictionary<string, object> Hidden = new Dictionary<string, object>
        {
            ["DECIMAL_SEPARATOR"] = ".", ["THOUSANDS_GROUPING"] = false, ["SCALING_FACTOR"] = 1.0, ["LIVE_REMEMBER"] = true,
        };

        // Output unit keys and the matching Rhino unit systems, in the same order.
        public static readonly string[] UnitKeys = { "micron", "mm", "cm", "m", "km", "in", "ft", "yd", "mi" };
        /// <summary>
        /// Aligned by index with UnitKeys, so "m" at index 3 maps to Meters. DocUnitKey and
        /// UnitScale rely on this pairing.
        /// </summary>
        static readonly UnitSystem[] UnitSystems =
        {
            UnitSystem.Microns, UnitSystem.Millimeters, UnitSystem.Centimeters, UnitSystem.Meters, UnitSystem.Kilometers,
            UnitSystem.Inches, UnitSystem.Feet, UnitSystem.Yards, UnitSystem.Miles,
        };

        /// <summary>
        /// Aligned by index with PaletteRgb. Rgb looks a name up by position, and ColorName maps an
        /// exact RGB triple back to its name.
        /// </summary>
        public static readonly string[] PaletteNames = { "white", "black", "red", "green", "blue", "yellow", "cyan", "magenta", "orange" };
        static readonly int[][] PaletteRgb =
        {
            new[] {245, 245, 245}, new[] {50, 50, 50}, new[] {190, 120, 120}, new[] {91, 255, 134}, new[] {120, 140, 170},
            new[] {190, 180, 120}, new[] {120, 170, 170}, new[] {170, 120, 160}, new[] {190, 150, 110},
        };

        /// <summary>
        /// Builds a fresh dictionary on each call, so Load and Reset can change the result freely.
        /// Whole numbers are longs and colours are lists of longs, the same shapes FromJson
        /// produces for a file, so defaults and loaded values are read the same way.
        /// </summary>
        public static Dictionary<string, object> Defaults()
        {
            return new Dictionary<string, object>
            {
                ["LANGUAGE"] = "auto",
                ["DECIMALS"] = "auto",
                ["STRIP_ZEROS"] = false,
                ["TEXT_PREFIX"] = "",
                ["TEXT_DOT_HEIGHT"] = "auto",
                ["OUTPUT_UNIT"] = "auto",
                ["APPEND_UNIT_LABEL"] = true,
                ["LAYER_OUTPUT_MODE"] = "structured",
                ["CUSTOM_LAYER_NAME"] = "Level_Check",
                ["LAYER_COLOR"] = "green",
                ["GROUP_COLOR"] = L(0L, 0L, 0L),
                ["NODE_COLOR"] = L(0L, 0L, 0L),
                ["DATE_COLOR"] = L(0L, 0L, 0L),
                ["BASE_GROUP"] = "◇Check",
                ["COMMAND_NODE"] = "◆Level",
                ["DATE_STAMP_MODE"] = "today",
                ["FIXED_DATE"] = "20250101",
                ["DATE_ORDER"] = "ymd",
                ["DATE_SEP"] = "",
                ["DOT_TRANSPARENCY"] = 0L,
                ["COLOR_SYNC"] = true,
                ["HOVER_PREVIEW"] = true,
                ["HOVER_STYLE"] = "text",
                ["HOVER_OFFSET"] = L(48L, -37L),
                ["HOVER_TEXT_COLOR"] = L(91L, 254L, 133L),
                ["HOVER_BG_COLOR"] = "white",
                ["HOVER_TRANSPARENCY"] = 10L,
                ["HOVER_TEXT_HEIGHT"] = 16L,
                ["LIVE_TOGGLE_TOL"] = 30.0,
                ["LIVE_DRAG_DECIMALS"] = 2L,
            };
        }

        /// <summary>
        /// Boxes longs into a List&lt;object&gt;, the shape FromJson gives a JSON array. RgbList's
        /// byte arguments widen to long here.
        /// </summary>
        static List<object> L(params long[] v)
        {
            return v.Select(x => (object)x).ToList();
        }

        /// <summary>
        /// Private, so instances come only from Load. The dictionary is kept as given, not copied.
        /// </summary>
        LevelSettings(Dictionary<string, object> values)
        {
            v = values;
        }

        /// <summary>
        /// The create flag is passed to GetDataDirectory. Save passes true, and the readers pass
        /// false.
        /// </summary>
        public static string FilePath(bool create)
        {
            return Path.Combine(RhinoApp.GetDataDirectory(true, create), "Level", "settings.json");
        }

        /// <summary>
        /// Both a missing file and any exception give MinValue, so Current cannot tell them apart.
        /// </summary>
        static DateTime Stamp()
        {
            try { string p = FilePath(false); return File.Exists(p) ? File.GetLastWriteTimeUtc(p) : DateTime.MinValue; }
            catch { return DateTime.MinValue; }
        }

        // Reloaded whenever the file's last write time changes.
        public static LevelSettings Current
        {
            get
            {
                // The stamp is read on every access, so each use of Current touches the file
                // system.
                DateTime s = Stamp();
                // This reloads on first use and on any change of write time, including the file
                // being deleted, which yields pure defaults.
                if (cur == null || s != stamp) { cur = Load(); stamp = s; }
                return cur;
            }
        }

        /// <summary>
        /// Top-level keys in the file override defaults and may add keys Defaults() lacks. A
        /// non-object root is ignored, and nested values keep their JSON shapes.
        /// </summary>
        static LevelSettings Load()
        {
            var vals = Defaults();
            try
            {
                string path = FilePath(false);
                if (File.Exists(path))
                {
                    using (var doc = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8)))
                    {
                        if (doc.RootElement.ValueKind == JsonValueKind.Object)
                        {
                            var loaded = new Dictionary<string, object>();
                            // The entries are converted into a separate dictionary first and only
                            // then copied over the defaults.
                            foreach (var p in doc.RootElement.EnumerateObject()) loaded[p.Name] = FromJson(p.Value);
                            foreach (var kv in loaded) vals[kv.Key] = kv.Value;
                        }
                    }
                }
            }
            catch
            {
                // Any read or parse failure discards the partial merge and leaves only defaults.
                vals = Defaults();
            }
            return new LevelSettings(vals);
        }

        /// <summary>
        /// Writes every key in v, which includes keys the file added. Hidden fallbacks are written
        /// only if they were Set.
        /// </summary>
        public void Save()
        {
            string path = FilePath(true);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Quote escapes newlines inside strings, so only the structural breaks from Break
            // become "\r\n".
            string text = Dumps(v).Replace("\n", "\r\n");
            File.WriteAllText(path, text, new UTF8Encoding(false));
            // Only the stamp is refreshed; cur is left as it was, so Current keeps returning its
            // instance without a reload.
            stamp = Stamp();
        }

        /// <summary>
        /// Any error while deleting is swallowed. v is refilled in place, so anyone holding this
        /// instance sees the defaults.
        /// </summary>
        public void Reset()
        {
            try { string path = FilePath(false); if (File.Exists(path)) File.Delete(path); }
            catch { }
            v.Clear();
            var d = Defaults();
            foreach (var kv in d) v[kv.Key] = kv.Value;
            stamp = Stamp();
        }

        /// <summary>
        /// Turns a parsed element into the same object shapes that Defaults() and Write use. Object
        /// and array contents are converted recursively.
        /// </summary>
        public static object FromJson(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.String:  return e.GetString();
                case JsonValueKind.True:    return true;
                case JsonValueKind.False:   return false;
                case JsonValueKind.Null:    return null;
                case JsonValueKind.Number:
                    // Only a literal without '.', 'e' or 'E' that fits in a long becomes a long.
                    // For example, "30" gives 30L, while "30.0", "3e1" and a 20-digit integer all
                    // give doubles.
                    if (e.GetRawText().IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && e.TryGetInt64(out long ln)) return ln;
                    return e.GetDouble();
                case JsonValueKind.Array:   return e.EnumerateArray().Select(FromJson).ToList();
                case JsonValueKind.Object:
                    var d = new Dictionary<string, object>();
                    foreach (var p in e.EnumerateObject()) d[p.Name] = FromJson(p.Value);
                    return d;
                default: return null;
            }
        }

        // Python's json.dump with indent=2 and dict keys sorted.
        public static string Dumps(object o, int indent = 2)
        {
            var sb = new StringBuilder();
            Write(sb, o, indent, 0);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object o, int indent, int level)
        {
            switch (o)
            {
                case null:
                    sb.Append("null");
                    break;
                case bool b:
                    sb.Append(b ? "true" : "false");
                    break;
                case string s:
                    Quote(sb, s);
                    break;
                case int i:
                    sb.Append(i.ToString(Inv));
                    break;
                case long l:
                    sb.Append(l.ToString(Inv));
                    break;
                case double d:
                    sb.Append(PyFloat(d));
                    break;
                case Dictionary<string, object> map:
                    if (map.Count == 0) { sb.Append("{}"); break; }
                    sb.Append('{');
                    bool first = true;
                    // Keys are sorted ordinally, so the output order does not depend on insertion
                    // order.
                    foreach (string k in map.Keys.OrderBy(k => k, StringComparer.Ordinal))
                    {
                        // The separator is written before the line break, so every entry except
                        // the last leaves ", " at the end of its line, trailing space included.
                        if (!first) sb.Append(", "); first = false;
                        Break(sb, indent, level + 1);
                        Quote(sb, k);
                        sb.Append(": ");
                        Write(sb, map[k], indent, level + 1);
                    }
                    Break(sb, indent, level);
                    sb.Append('}');
                    break;
                // This covers List<object> and arrays such as int[], both of which implement
                // IList.
                case System.Collections.IList list:
                    if (list.Count == 0) { sb.Append("[]"); break; }
                    sb.Append('[');
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (i > 0) sb.Append(", ");
                        Break(sb, indent, level + 1);
                        Write(sb, list[i], indent, level + 1);
                    }
                    Break(sb, indent, level);
                    sb.Append(']');
                    break;
                // Any other type, such as float or decimal, is written through its invariant
                // string form without quotes.
                default:
                    sb.Append(Convert.ToString(o, Inv));
                    break;
            }
        }

        /// <summary>
        /// An indent of 0 still starts a new line but adds no spaces, while a negative indent adds
        /// nothing.
        /// </summary>
        static void Break(StringBuilder sb, int indent, int level)
        {
            if (indent < 0) return;
            sb.Append('\n').Append(' ', indent * level);
        }

        // json.dumps' string encoding: short escapes for the usual control characters, "\u" with four hex
        // digits for anything else outside 0x20-0x7e.
        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        // Everything above 0x7e is escaped too, including DEL and non-ASCII such
                        // as the "◇" in BASE_GROUP, so the file is pure ASCII. Characters outside
                        // the basic plane become two escapes, one per UTF-16 unit.
                        if (c < 0x20 || c > 0x7e) sb.Append("\\u").Append(((int)c).ToString("x4", Inv));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // Python repr of a double: the shortest digit run that round trips, exponents with a lower case "e",
        // and a trailing ".0" so a whole number still reads as a float.
        public static string PyFloat(double d)
        {
            // These tokens match Python's output for non-finite numbers.
            if (double.IsNaN(d)) return "NaN";
            if (double.IsInfinity(d)) return d > 0 ? "Infinity" : "-Infinity";
            // The "R" format round-trips the value. For example, 1e20 gives "1E+20", which becomes
            // "1e+20", and 3 gives "3", which becomes "3.0".
            string s = d.ToString("R", Inv);
            if (s.Contains("E")) return s.Replace("E", "e");
            if (!s.Contains(".")) return s + ".0";
            return s;
        }

        /// <summary>
        /// Twelve significant digits with a lower-case exponent. AddDot uses it to store the Z
        /// value, and FormatZ uses the same format to turn a double into a decimal.
        /// </summary>
        public static string G12(double z)
        {
            return z.ToString("G12", Inv).Replace("E", "e");
        }

        // ---- Typed access ----------------------------------------------------------------------

        public object Get(string key)
        {
            // Values in v win over Hidden, so the file or Set can override a hidden fallback.
            object o;
            if (v.TryGetValue(key, out o)) return o;
            if (Hidden.TryGetValue(key, out o)) return o;
            return null;
        }

        /// <summary>
        /// The change lives only in memory until Save is called.
        /// </summary>
        public void Set(string key, object value)
        {
            v[key] = value;
        }

        // Python str(): floats as their repr (whole ones keep their ".0"), bools as True/False.
        public string Str(string key)
        {
            return PyStr(Get(key));
        }

        /// <summary>
        /// null becomes "" and a long uses its invariant form, so 2L gives "2" and 2.0 gives "2.0".
        /// </summary>
        static string PyStr(object o)
        {
            switch (o)
            {
                case null: return "";
                case string s: return s;
                case bool b: return b ? "True" : "False";
                case double d: return PyFloat(d);
                default: return Convert.ToString(o, Inv);
            }
        }

        /// <summary>
        /// Follows Python truthiness, so the string "false" is true because it is not empty. A
        /// dictionary is not an IList, so even an empty one is true.
        /// </summary>
        public bool Bool(string key)
        {
            object o = Get(key);
            if (o is bool b) return b;
            if (o is long n) return n != 0;
            if (o is int i) return i != 0;
            if (o is double d) return d != 0;
            if (o is string s) return s.Length > 0;
            if (o is System.Collections.IList l) return l.Count > 0;
            return o != null;
        }

        /// <summary>
        /// Strings are parsed with the invariant culture, so "2.5" gives 2.5 while "auto", "2,5"
        /// and null give the fallback. A bool gives 1 or 0.
        /// </summary>
        public double Num(string key, double fallback)
        {
            object o = Get(key);
            if (o is bool b) return b ? 1 : 0;
            if (o is long n) return n;
            if (o is int i) return i;
            if (o is double d) return d;
            if (o is string s && double.TryParse(s, NumberStyles.Float, Inv, out double r)) return r;
            return fallback;
        }

        public int Int(string key, int fallback)
        {
            // NaN is the sentinel for "not numeric", so such values fall through to the caller's
            // fallback.
            double d = Num(key, double.NaN);
            if (double.IsNaN(d) || double.IsInfinity(d)) return fallback;
            // Truncates toward zero, so 2.9 gives 2 and -2.9 gives -2.
            return (int)Math.Truncate(d);
        }

        public bool IsAuto(string key)
        {
            string s = Get(key) as string;
            // The match is case-sensitive. "AUTO" is not auto, and since it cannot be parsed as a
            // number either, Int then returns the fallback.
            return s != null && s == "auto";
        }

        // ---- Colours ---------------------------------------------------------------------------

        public int[] Rgb(string key)
        {
            return Rgb(Get(key));
        }

        /// <summary>
        /// A list needs at least three entries, and only the first three are read. Each is
        /// truncated, and one that cannot be converted becomes 0. The values are not clamped here;
        /// Argb and LayerIndex clamp them.
        /// </summary>
        public static int[] Rgb(object src)
        {
            if (src is System.Collections.IList l && l.Count >= 3)
            {
                var r = new int[3];
                for (int i = 0; i < 3; i++)
                {
                    try { r[i] = (int)Math.Truncate(Convert.ToDouble(l[i], Inv)); } catch { r[i] = 0; }
                }
                return r;
            }
            // Names are matched case-insensitively. Anything unknown, or a list with fewer than
            // three entries, gives 245,245,245.
            int at = Array.IndexOf(PaletteNames, PyStr(src).ToLowerInvariant());
            if (at < 0) return new[] { 245, 245, 245 };
            // The table entry is cloned, so a caller changing the result cannot alter the palette.
            return (int[])PaletteRgb[at].Clone();
        }

        public static List<object> RgbList(Color c)
        {
            return L(c.R, c.G, c.B);
        }

        /// <summary>
        /// Compares only the first three channels, so both arrays must have at least three entries.
        /// </summary>
        public static bool Same(int[] a, int[] b)
        {
            return a[0] == b[0] && a[1] == b[1] && a[2] == b[2];
        }

        public static string ColorName(int[] rgb)
        {
            for (int i = 0; i < PaletteRgb.Length; i++) if (Same(PaletteRgb[i], rgb)) return PaletteNames[i];
            // Colours outside the palette are named like "10_20_30". This name ends up in dot
            // layer names.
            return rgb[0] + "_" + rgb[1] + "_" + rgb[2];
        }

        public static Color Argb(int alpha, int[] rgb)
        {
            // Each channel is clamped to 0-255, so out-of-range settings never reach
            // Color.FromArgb.
            return Color.FromArgb(Clamp(alpha), Clamp(rgb[0]), Clamp(rgb[1]), Clamp(rgb[2]));
        }

        static int Clamp(int x)
        {
            return Math.Max(0, Math.Min(255, x));
        }

        // A transparency percentage as a 0-255 alpha, rounded half away from zero.
        public static int Alpha(double transparency)
        {
            // A transparency of 10 gives 255*90/100 = 229.5, which rounds to 230. A value of 0
            // gives 255 and 100 gives 0, while values beyond that range go out of range and are
            // clamped later by Argb.
            return (int)Math.Round(255.0 * (100.0 - transparency) / 100.0, MidpointRounding.AwayFromZero);
        }

        // "auto" or an unknown code falls back to Lang's current language, then to English.
        public string LangCode()
        {
            // Str turns a non-string setting into text before it is checked against Lang.Codes,
            // and the check is case-sensitive.
            string code = Str("LANGUAGE");
            if (code != "auto" && Array.IndexOf(Obvitix.Kit.Lang.Codes, code) >= 0) return code;
            string cur = Obvitix.Kit.Lang.Current;
            return Array.IndexOf(Obvitix.Kit.Lang.Codes, cur) >= 0 ? cur : "en";
        }

        // ---- Values and labels -----------------------------------------------------------------

        // "auto" follows the document's distance precision, 2 when there is no document.
        public int Decimals(RhinoDoc doc)
        {
            // The result is not range-checked here; FormatValue clamps it to 0-20.
            return IsAuto("DECIMALS") ? (doc == null ? 2 : doc.ModelDistanceDisplayPrecision) : Int("DECIMALS", 2);
        }

        public int DotHeight()
        {
            // A throwaway dot is used only to read the default font height, which is also the
            // fallback for a value that cannot be parsed.
            if (IsAuto("TEXT_DOT_HEIGHT")) return new TextDot("", Point3d.Origin).FontHeight;
            return Int("TEXT_DOT_HEIGHT", new TextDot("", Point3d.Origin).FontHeight);
        }

        public static string DocUnitKey(RhinoDoc doc)
        {
            // A model unit that is not in the table, or no document at all, gives an empty key and
            // so no label.
            int at = doc == null ? -1 : Array.IndexOf(UnitSystems, doc.ModelUnitSystem);
            return at < 0 ? "" : UnitKeys[at];
        }

        public string UnitLabel(RhinoDoc doc)
        {
            // Lower-cased, so "MM" works. An empty, "auto" or unknown value all fall back to the
            // document's unit key.
            string u = Str("OUTPUT_UNIT").ToLowerInvariant();
            if (u.Length == 0) u = "auto";
            return Array.IndexOf(UnitKeys, u) < 0 ? DocUnitKey(doc) : u;
        }

        public double UnitScale(RhinoDoc doc)
        {
            string lab = Str("OUTPUT_UNIT").ToLowerInvariant();
            // Without a document, millimetres are assumed as the source unit.
            UnitSystem cur = doc == null ? UnitSystem.Millimeters : doc.ModelUnitSystem;
            int at = Array.IndexOf(UnitKeys, lab);
            UnitSystem target = at < 0 ? cur : UnitSystems[at];
            // For example, a model in metres with OUTPUT_UNIT "mm" gives 1000, which is then
            // multiplied by SCALING_FACTOR.
            return RhinoMath.UnitScale(cur, target) * Num("SCALING_FACTOR", 1.0);
        }

        public string FormatZ(double z, double scale, string label, RhinoDoc doc)
        {
            decimal m;
            // Going through a 12-digit string drops binary noise: 0.1+0.2 becomes 0.3 rather than
            // 0.30000000000000004. NaN, infinities and magnitudes outside decimal's range fail to
            // parse and print as 0.
            if (!decimal.TryParse((z * scale).ToString("G12", Inv), NumberStyles.Float, Inv, out m)) m = 0;
            return FormatValue(m, label, doc);
        }

        public string FormatValue(decimal d, string label, RhinoDoc doc)
        {
            // Clamped to 0-20 because a setting such as a negative DECIMALS would make decimal
            // rounding throw.
            int n = Math.Max(0, Math.Min(20, Decimals(doc)));
            d = Math.Round(d, n, MidpointRounding.AwayFromZero);
            // Any zero result, such as -0.001 rounded to two places, is reassigned as a plain zero
            // before formatting.
            if (d == 0) d = 0;
            // "N" adds comma grouping and "F" does not, and both show exactly n decimals. For
            // example, 1234.5 with n=2 gives "1,234.50" or "1234.50".
            string s = d.ToString((Bool("THOUSANDS_GROUPING") ? "N" : "F") + n, Inv);
            // Only text with a point is trimmed, so "12.50" gives "12.5" and "3.00" gives "3",
            // while "120" at n=0 keeps its zeros.
            if (Bool("STRIP_ZEROS") && s.Contains(".")) s = s.TrimEnd('0').TrimEnd('.');
            // The swap goes through a '\0' placeholder so the two marks exchange cleanly. For
            // example, "1,234.50" becomes "1.234,50".
            if (Str("DECIMAL_SEPARATOR") == ",") s = s.Replace(',', '\0').Replace('.', ',').Replace('\0', '.');
            if (Bool("APPEND_UNIT_LABEL") && !string.IsNullOrEmpty(label)) s += " " + label;
            return Str("TEXT_PREFIX") + s;
        }

        // The unit is settled once and shared by every call of the returned closure.
        public Func<double, string> Formatter(RhinoDoc doc)
        {
            // The scale and label are computed once and captured, so later setting or document
            // unit changes do not reach an existing formatter.
            double scale = UnitScale(doc);
            string label = UnitLabel(doc);
            return z => FormatZ(z, scale, label, doc);
        }

        public string DateStr()
        {
            // Only "fixed" and "none" are special, and every other mode prints today's date. The
            // fixed date is used exactly as stored.
            string m = Str("DATE_STAMP_MODE");
            if (m == "fixed") return Str("FIXED_DATE");
            if (m == "none") return "";
            return DateToday(Str("DATE_ORDER"), Str("DATE_SEP"));
        }

        public static string DateToday(string order, string sep)
        {
            // Uses the local calendar date. "ymd2" gives a two-digit year, and an unknown order
            // falls back to year, month, day.
            DateTime now = DateTime.Today;
            string y = now.ToString("yyyy", Inv), yy = now.ToString("yy", Inv), mo = now.ToString("MM", Inv), d = now.ToString("dd", Inv);
            switch (order)
            {
                case "ymd2": return yy + sep + mo + sep + d;
                case "dmy":  return d + sep + mo + sep + y;
                case "mdy":  return mo + sep + d + sep + y;
                default:     return y + sep + mo + sep + d;
            }
        }

        // ---- Layers ----------------------------------------------------------------------------

        // Finds or creates each level of the path and caches the resulting index per full path. When a layer
        // cannot be created the current layer is used instead.
        public static int LayerIndex(RhinoDoc doc, IList<(string path, int[] rgb)> levels, Dictionary<string, int> cache, bool warn)
        {
            // Each entry's path is split on "::", trimmed and stripped of blank pieces, and only
            // the piece matching the entry's last name carries its colour. Intermediate pieces get
            // null, so new layers there keep Rhino's default colour.
            var flat = new List<(string name, int[] rgb)>();
            foreach (var f in levels)
            {
                string path = f.path ?? "";
                int[] rgb = f.rgb;
                var pieces = path.Split(new[] { "::" }, StringSplitOptions.None).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
                foreach (string name in pieces) flat.Add((name, name == pieces[pieces.Count - 1] ? rgb : null));
            }
            // Colours are not part of the key, so the same path asked for with a new colour
            // returns the cached index and recolours nothing.
            string key = string.Join("::", flat.Select(f => f.name));
            int cached;
            if (cache.TryGetValue(key, out cached)) return cached;
            LayerTable tab = doc.Layers;
            Guid parent = Guid.Empty;
            string running = "";
            int idx = -1;
            foreach (var f in flat)
            {
                string name = f.name;
                int[] rgb = f.rgb;
                running = running.Length > 0 ? running + "::" + name : name;
                // An existing layer is reused as found; its colour is never updated.
                idx = tab.FindByFullPath(running, -1);
                if (idx < 0)
                {
                    // Each new layer hangs under the previous level, and the first level under
                    // Guid.Empty, the root.
                    Layer lay = new Layer { Name = name, ParentLayerId = parent };
                    if (rgb != null) lay.Color = Color.FromArgb(255, Clamp(rgb[0]), Clamp(rgb[1]), Clamp(rgb[2]));
                    idx = tab.Add(lay);
                    if (idx < 0)
                    {
                        if (warn) RhinoApp.WriteLine("Level: cannot create layer \"" + running + "\", using the current layer");
                        // On failure the walk stops and the current layer is cached for this path,
                        // so later calls with the same cache do not retry.
                        idx = tab.CurrentLayerIndex;
                        break;
                    }
                }
                parent = tab[idx].Id;
            }
            // An empty path, where every piece was blank, also lands on the current layer.
            if (idx < 0) idx = tab.CurrentLayerIndex;
            cache[key] = idx;
            return idx;
        }

        // A blank segment is skipped.
        static List<(string name, int[] rgb)> Keep(params (string name, int[] rgb)[] lv)
        {
            // Dropping a blank level closes the path up. For example, DATE_STAMP_MODE "none"
            // removes the date level rather than leaving an empty layer name.
            return lv.Where(x => !string.IsNullOrEmpty(x.name)).ToList();
        }

        public int DotLayer(RhinoDoc doc, Dictionary<string, int> cache, int[] srcRgb, string srcLayer)
        {
            // "active" and "named" bypass the structure. Any other mode builds
            // BASE_GROUP::COMMAND_NODE::date::dot_<name>; with defaults and no source colour, the
            // last level is "dot_green".
            string mode = Str("LAYER_OUTPUT_MODE");
            if (mode == "active") return doc.Layers.CurrentLayerIndex;
            if (mode == "named") return LayerIndex(doc, Keep((Str("CUSTOM_LAYER_NAME"), Rgb("LAYER_COLOR"))), cache, true);
            int[] rgb;
            string src;
            // When a source colour is given, srcLayer must be non-null. Its "::" and spaces become
            // underscores so it stays a single level.
            if (srcRgb != null) { rgb = srcRgb; src = srcLayer.Replace("::", "_").Replace(" ", "_"); }
            else { rgb = Rgb("LAYER_COLOR"); src = ColorName(rgb); }
            return LayerIndex(doc, Keep((Str("BASE_GROUP"), Rgb("GROUP_COLOR")), (Str("COMMAND_NODE"), Rgb("NODE_COLOR")), (DateStr(), Rgb("DATE_COLOR")), ("dot_" + src, rgb)), cache, true);
        }

        /// <summary>
        /// Follows the same layout as DotLayer, but the last level is always named from the colour,
        /// and failures are not reported on the command line.
        /// </summary>
        public int BakeLayer(RhinoDoc doc, Dictionary<string, int> cache, int[] rgb)
        {
            string mode = Str("LAYER_OUTPUT_MODE");
            if (mode == "active") return doc.Layers.CurrentLayerIndex;
            if (mode == "named") return LayerIndex(doc, Keep((Str("CUSTOM_LAYER_NAME"), Rgb("LAYER_COLOR"))), cache, false);
            return LayerIndex(doc, Keep((Str("BASE_GROUP"), Rgb("GROUP_COLOR")), (Str("COMMAND_NODE"), Rgb("NODE_COLOR")), (DateStr(), Rgb("DATE_COLOR")), ("dot_" + ColorName(rgb), rgb)), cache, false);
        }

        // The object colour is overridden only when it differs from the layer colour or the dot is transparent.
        public Guid AddDot(RhinoDoc doc, string text, Point3d pt, int layer, int[] rgb, string unit)
        {
            // The Z value is stored unscaled with 12 digits, along with the unit label, as user
            // strings on the object.
            TextDot dot = new TextDot(text, pt) { FontHeight = DotHeight() };
            ObjectAttributes attr = doc.CreateDefaultAttributes();
            attr.LayerIndex = layer;
            attr.SetUserString("Level.Z", G12(pt.Z));
            attr.SetUserString("Level.Unit", unit);
            Color mesh = doc.Layers[layer].Color;
            double transp = Num("DOT_TRANSPARENCY", 0);
            // For example, with the layer at 91,255,134, the same rgb and transparency 0, the dot
            // stays by-layer. Any other colour or a non-zero transparency sets the object colour,
            // with alpha taken from the transparency.
            if (!Same(rgb, new int[] { mesh.R, mesh.G, mesh.B }) || transp != 0)
            {
                attr.ObjectColor = Argb(Alpha(transp), rgb);
                attr.ColorSource = ObjectColorSource.ColorFromObject;
            }
            return doc.Objects.AddTextDot(dot, attr);
        }

        // Draws the readout at a screen offset from the cursor, as plain text or as a dot.
        public void DrawHover(GetPointDrawEventArgs e, string text)
        {
            if (!Bool("HOVER_PREVIEW")) return;
            var off = Get("HOVER_OFFSET") as System.Collections.IList;
            // These defaults apply when HOVER_OFFSET is missing, is not a list, or has fewer than
            // two entries. The offset is in client pixels, added to the cursor's screen position.
            double dx = 48, dy = -37;
            if (off != null && off.Count >= 2)
            {
                dx = Convert.ToDouble(off[0], Inv);
                dy = Convert.ToDouble(off[1], Inv);
            }
            Color text4 = Argb(255, Rgb("HOVER_TEXT_COLOR"));
            Point2d anchor = e.Viewport.WorldToClient(e.CurrentPoint);
            var marker = new Point2d(anchor.X + dx, anchor.Y + dy);
            int height = Int("HOVER_TEXT_HEIGHT", 16);
            // Only "text" draws plain 2D text, and any other style draws a dot.
            if (Str("HOVER_STYLE") == "text")
            {
                e.Display.Draw2dText(text, text4, marker, true, height);
                return;
            }
            Line ray;
            // The frustum line through the offset pixel, taken at its midpoint, gives a world
            // point that projects to that pixel. If the line cannot be found, nothing is drawn.
            if (!e.Viewport.GetFrustumLine(marker.X, marker.Y, out ray)) return;
            var dot = new TextDot(text, ray.PointAt(0.5)) { FontHeight = height };
            // With the default transparency of 10 the background alpha is 230.
            Color bg = Argb(Alpha(Num("HOVER_TRANSPARENCY", 10)), Rgb("HOVER_BG_COLOR"));
            e.Display.DrawDot(dot, bg, text4, Color.Black);
        }

        public static Color TextColour(int[] rgb)
        {
            // Weighted luminance: green 91,255,134 gives about 192 and gets black text, while
            // black 50,50,50 gives 50 and gets white.
            double lum = 0.299 * rgb[0] + 0.587 * rgb[1] + 0.114 * rgb[2];
            return lum >= 140 ? Color.FromArgb(255, 0, 0, 0) : Color.White;
        }
    }
}
