/*
 * Shared helpers and option handling for commands that measure lengths, distances, angles, areas
 * or volumes and label the results with text dots. A command collects objects through RunObjects
 * or its own picking, and Opts reads and saves the DotSettings that control digits, units, prefix,
 * layer, sum, replacement and colour. A DotRun then places each dot, formats its text through
 * DotKit.Text, and tags it with user strings so a later run can find and delete the old dot for
 * the same target. The command must call End on the run after placing dots to restore redraw and
 * select the new objects, and Report afterwards prints the values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>どっちゃん系コマンドの共通部。</summary>
    internal static class DotKit
    {
        public const string Family = "Dot";
        public const string Box = "DotBox";

        public const string Length = "DotLength";      // 長さ
        public const string Distance = "DotDistance";    // 距離 (端点間)
        public const string Angle = "DotAngle";       // 角度
        public const string Area = "DotArea";        // 面積
        public const string Volume = "DotVolume";      // 体積

        public const string LayerName = "○Dot";

        // ユーザ文字列。CmdKey にはドットを作ったコマンド名、OfKey には測った対象の印を入れる。
        public const string CmdKey = "quick.dot.cmd";
        /// <summary>
        /// Every dot and curve a run adds carries both keys, and IsDot and DotRun.Clear use them to
        /// recognise that output later.
        /// </summary>
        public const string OfKey = "quick.dot.of";

        // ファイル名はコマンド名の小文字。
        public static string File(string command)
        {
            // Lower-cases with the invariant culture, so the result does not depend on the
            // machine's locale.
            return command.ToLowerInvariant();
        }

        /// <summary>
        /// The index into these arrays is the stored Unit value: 0 keeps document units, 1 is
        /// millimetres and 2 is metres. Convert and UnitText rely on this same order.
        /// </summary>
        static readonly string[] LengthUnits = { "Document", "mm", "m" };
        static readonly string[] AreaUnits = { "Document", "mm2", "m2" };
        static readonly string[] VolumeUnits = { "Document", "mm3", "m3" };
        static readonly string[] NoUnits = { "Degrees" };

        /// <summary>単位の選択肢。Document/mm/m。</summary>
        public static string[] Units(DotKind k)
        {
            // Every kind other than Volume, Area and Length falls to the default, so angles get
            // the single Degrees entry.
            switch (k)
            {
                case DotKind.Volume: return VolumeUnits;
                case DotKind.Area: return AreaUnits;
                case DotKind.Length: return LengthUnits;
                default: return NoUnits;
            }
        }

        /// <summary>
        /// 表示に使う単位の文字。べき乗は上付き文字 (mm³) で表す。
        /// </summary>
        public static string[] UnitLabels(DotKind k, string model)
        {
            // The first label is the document unit name passed in, already carrying any power
            // suffix, so index 0 lines up with the Document entry from Units.
            switch (k)
            {
                case DotKind.Volume: return new[] { model, "mm³", "m³" };
                case DotKind.Area: return new[] { model, "mm²", "m²" };
                case DotKind.Length: return new[] { model, "mm", "m" };
                default: return new[] { "°" };
            }
        }

        /// <summary>
        /// The exponent applied to the linear unit scale. Area values scale by the square of it and
        /// volume values by the cube.
        /// </summary>
        static int Power(DotKind k)
        {
            switch (k)
            {
                case DotKind.Volume: return 3;
                case DotKind.Area: return 2;
                default: return 1;
            }
        }

        /// <summary>小数桁数。0 = 文書の精度に合わせる。</summary>
        public static int Dec(DotSettings s, RhinoDoc doc)
        {
            // A stored Decimals value of 0 means follow the document, so every other value is
            // shifted down by one. For example, a stored 3 gives 2 decimal places.
            if (s.Decimals != 0) return s.Decimals - 1;
            // Angles follow the current dimension style's angle resolution, and other kinds follow
            // the model distance display precision. The result is clamped to the range 0 to 8.
            int d = s.Kind == DotKind.Angle ? doc.DimStyles.Current.AngleResolution : doc.ModelDistanceDisplayPrecision;
            return Math.Max(0, Math.Min(8, d));
        }

        /// <summary>文書の単位で入っている値を、選んだ単位の値に直す。角度は変えない。面積と体積は 2 乗、3 乗で変わる。</summary>
        public static double Convert(DotSettings s, RhinoDoc doc, double v)
        {
            // Angles and unit index 0 return the value unchanged.
            if (s.Kind == DotKind.Angle || s.Unit == 0) return v;
            var u = s.Unit == 1 ? UnitSystem.Millimeters : UnitSystem.Meters;
            // The linear scale from the document unit to the target unit is raised to the kind's
            // power. For example, in a centimetre document, 5 cm² shown in mm gives 5 × 10² = 500.
            return v * Math.Pow(RhinoMath.UnitScale(doc.ModelUnitSystem, u), Power(s.Kind));
        }

        public static string UnitText(DotSettings s, RhinoDoc doc)
        {
            if (s.Kind == DotKind.Angle) return "°";
            // Builds the document unit label with its power mark for index 0, then picks the entry
            // for the chosen unit and puts a space before it. Angles get ° with no space.
            return " " + UnitLabels(s.Kind, DocUnit(doc) + Pow(s.Kind))[s.Unit];
        }

        // 角度には常に ° を付ける。ほかは ShowUnit のときだけ単位を付ける。
        public static string Suffix(DotSettings s, RhinoDoc doc)
        {
            if (s.Kind != DotKind.Angle && !s.ShowUnit) return "";
            return UnitText(s, doc);
        }

        static string Pow(DotKind k)
        {
            switch (k)
            {
                case DotKind.Volume: return "³";
                case DotKind.Area: return "²";
                default: return "";
            }
        }

        public static string DocUnit(RhinoDoc doc)
        {
            // Asks Rhino for the model unit system name. The boolean arguments choose the form of
            // the name.
            return doc.GetUnitSystemName(true, false, true, true);
        }

        public static string Num(DotSettings s, RhinoDoc doc, double v)
        {
            double dv = Convert(s, doc, v);
            // Uses the invariant culture, so the decimal separator is always a dot whatever the
            // system locale.
            return dv.ToString("F" + Dec(s, doc), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Sum ドットの文字も、各ドットの文字も同じ式で作る。</summary>
        public static string Text(DotSettings s, RhinoDoc doc, double v)
        {
            // Angle values arrive in radians and are shown in degrees, so the conversion happens
            // here before formatting.
            if (s.Kind == DotKind.Angle) v = RhinoMath.ToDegrees(v);
            return Pre(s) + Num(s, doc, v) + Suffix(s, doc);
        }

        public static string Pre(DotSettings s)
        {
            // A non-empty prefix is followed by one space. An empty or null prefix adds nothing.
            return string.IsNullOrEmpty(s.Prefix) ? "" : s.Prefix + " ";
        }

        /// <summary>
        /// オプションに出す接頭辞。英数字とアンダースコアだけの名前はそのまま出し、それ以外は "Set" と出す。
        /// </summary>
        static string PrefixShown(string s)
        {
            if (string.IsNullOrEmpty(s)) return "None";
            // A label that is all ASCII letters, digits or underscores and starts with a letter is
            // shown as it is. Any other label, such as one with spaces or non-ASCII text, is shown
            // as Set so the option label stays a plain word.
            return s.All(ch => ch < 128 && (char.IsLetterOrDigit(ch) || ch == '_')) && char.IsLetter(s[0]) ? s : "Set";
        }

        static string AskPrefix(string current)
        {
            var gs = new GetString();
            gs.SetCommandPrompt(Lang.T("接頭テキスト", "Prefix text"));
            if (!string.IsNullOrEmpty(current)) gs.SetDefaultString(current);
            gs.AcceptNothing(true);
            int oClear = gs.AddOption("Clear");
            // Reads the text literally, so spaces inside the prefix are kept.
            var res = gs.GetLiteralString();
            // The Clear option empties the prefix, and pressing Enter with no input keeps the
            // current prefix.
            if (res == GetResult.Option && gs.OptionIndex() == oClear) return "";
            if (res == GetResult.Nothing) return current ?? "";
            // Any other result, such as Escape, returns null. The caller treats null as a cancel
            // of the whole command.
            if (res != GetResult.String) return null;
            return (gs.StringResult() ?? "").Trim();
        }

        /// <summary>
        /// 記憶用の文字を作る。並びが違っても同じになるよう **並びをそろえる**。
        /// </summary>
        public static string Key(IEnumerable<Guid> ids)
        {
            // The GUID strings are sorted ordinally, so the same set of objects picked in a
            // different order gives the same key.
            return string.Join(",", ids.Select(g => g.ToString()).OrderBy(x => x, StringComparer.Ordinal));
        }

        /// <summary>
        /// 座標を公差で丸めてから記憶する。
        /// </summary>
        public static string Key(RhinoDoc doc, params Point3d[] pts)
        {
            // Each coordinate is divided by the model tolerance and rounded. The tolerance is
            // given a floor of 1e-9 so the division never uses zero.
            double t = Math.Max(1e-9, doc.ModelAbsoluteTolerance);
            // For example, with a tolerance of 0.01, an X of 1.234 becomes 123. The rounded points
            // are sorted, so measuring A to B and B to A gives the same key.
            return "pt:" + string.Join("|", pts.Select(p => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}",
                Math.Round(p.X / t), Math.Round(p.Y / t), Math.Round(p.Z / t))).OrderBy(x => x, StringComparer.Ordinal));
        }

        /// <summary>
        /// オブジェクトを集めてから測るコマンドの本体。
        ///
        /// <paramref name="measure"/> が ok = false を返したもの、例外や不正な値になったものはスキップして数え、
        /// 最後にまとめて報告する。
        /// </summary>
        public static Result RunObjects(
            RhinoDoc doc,
            RunMode mode,
            string cmd,
            DotSettings set,
            ObjectType filter,
            string prompt,
            Func<RhinoObject, (bool ok, double value, Point3d at)> measure,
            string skipWhy)
        {
            // Sum is offered here because these commands can measure many objects, and the options
            // page is named after the command.
            var opts = new DotKit.Opts(set, sum: true, page: cmd, mode: mode);

            var go = new GetObject();
            go.GeometryFilter = filter;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            Picks.Keep(go);

            GetResult res;
            for (; ; )
            {
                // The loop repeats while the user clicks options. Each pass clears the options and
                // adds them again so the labels show the current values.
                go.SetCommandPrompt(prompt);
                // オプションは毎回付け直す。
                go.ClearCommandOptions();
                opts.Add(go);
                // GetMultiple(1, 0) asks for at least one object with no upper limit. Pressing
                // Enter after a selection ends with Object.
                res = go.GetMultiple(1, 0);
                if (res != GetResult.Option) break;

                bool cancel;
                // A cancel can only come from the prefix prompt being escaped.
                opts.Handle(go, out cancel);
                if (cancel)
                {
                    Picks.Release(go);
                    return Result.Cancel;
                }
                Picks.Option(go);
            }
            if (res != GetResult.Object)
            {
                Picks.Release(go);
                return Result.Cancel;
            }
            Picks.Release(go);
            // Saves the final toggle states even if no option was clicked during the loop.
            opts.Sync();

            var objs = new List<RhinoObject>();
            var seen = new HashSet<Guid>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                var o = go.Object(i).Object();
                // Existing dots are left out so the command does not measure its own output, and a
                // group selection that lists an object twice is reduced to one entry.
                if (o == null || IsDot(o)) continue;
                if (seen.Add(o.Id)) objs.Add(o);
            }
            if (objs.Count == 0)
            {
                RhinoApp.WriteLine(cmd + Lang.T(": 測るものがない", ": nothing to measure"));
                return Result.Nothing;
            }

            int skipped = 0;
            var run = new DotRun(doc, cmd, set);
            try
            {
                foreach (var o in objs)
                {
                    (bool ok, double value, Point3d at) m;
                    // An exception from the measure function is turned into a failed result, so
                    // one bad object does not stop the rest.
                    try { m = measure(o); }
                    catch { m = (false, 0, Point3d.Unset); }
                    // Results that failed, have an invalid point or have a NaN value are counted
                    // as skipped. The count is reported once at the end together with skipWhy.
                    if (!m.ok || !m.at.IsValid || double.IsNaN(m.value)) { skipped++; continue; }
                    // The object id is the target key, so rerunning on the same object replaces
                    // its dot when Replace is on.
                    run.Dot(o.Id.ToString(), m.at, m.value, null, o);
                }
                run.SumDot();
            }
            finally
            {
                // End runs in finally so redraw is turned back on even if placing a dot throws.
                run.End();
            }

            run.Report(total: true);
            if (skipped > 0)
                RhinoApp.WriteLine(string.Format(Lang.T("{0}: {1} 個スキップ ({2})", "{0}: {1} skipped ({2})"), cmd, skipped, skipWhy));
            // The command returns Nothing if every object was skipped or no dot could be added.
            return run.Values.Count > 0 ? Result.Success : Result.Nothing;
        }

        public static bool IsDot(RhinoObject o)
        {
            // An object counts as a dot if it has this command family's key or the other key
            // checked here.
            return !string.IsNullOrEmpty(o.Attributes.GetUserString(CmdKey)) ||
                   !string.IsNullOrEmpty(o.Attributes.GetUserString("quick.gauge.of"));
        }

        public static readonly Color LayerColor = Color.FromArgb(96, 128, 160);

        /// <summary>
        /// どっちゃん系コマンドのオプション。桁数、単位、単位表示、接頭辞、出力レイヤ、合計、置き換え、色合わせ。
        /// </summary>
        public sealed class Opts
        {
            readonly DotSettings s;
            readonly bool sum;
            readonly string page;
            readonly RunMode mode;
            OptionToggle oSum, oRep, oShow, oSync;
            /// <summary>
            /// The indices start at -1 and are set again on every Add, because option indices
            /// change each time the options are rebuilt.
            /// </summary>
            int iDec = -1, iUnit = -1, iPre = -1, iLayer = -1;

            public Opts(DotSettings s, bool sum, string page, RunMode mode)
            {
                this.s = s; this.sum = sum; this.page = page; this.mode = mode;
                oSum = new OptionToggle(s.Sum, "No", "Yes");
                oRep = new OptionToggle(s.Replace, "No", "Yes");
                oShow = new OptionToggle(s.ShowUnit, "No", "Yes");
                oSync = new OptionToggle(s.ColorSync, "Off", "On");
            }

            /// <summary>オプションを付ける。角度では単位を出さない。</summary>
            public void Add(GetBaseClass g)
            {
                iDec = g.AddOptionList("Decimals", DotSettings.DecimalNames, s.Decimals);
                // Angles get no Unit list, and iUnit stays -1 so it cannot match a clicked option.
                iUnit = s.Kind == DotKind.Angle ? -1 : g.AddOptionList("Unit", DotKit.Units(s.Kind), s.Unit);
                // 角度は ° 固定。
                if (s.Kind != DotKind.Angle) g.AddOptionToggle("ShowUnit", ref oShow);
                iPre = g.AddOption("Prefix", DotKit.PrefixShown(s.Prefix));
                iLayer = g.AddOptionList("Layer", DotSettings.Layers, s.Layer);
                if (sum) g.AddOptionToggle("Sum", ref oSum);
                g.AddOptionToggle("Replace", ref oRep);
                g.AddOptionToggle("ColorSync", ref oSync);
                // Adds the entry that opens the shared settings page. Picked below checks whether
                // that entry was chosen.
                SettingsOption.Add(g);
            }

            /// <summary>押されたオプションを処理する。ここで扱わないオプションなら false。</summary>
            public bool Handle(GetBaseClass g, out bool cancel)
            {
                cancel = false;
                int i = g.OptionIndex();
                bool toggle = true;
                if (i == iDec)
                {
                    // List options store the chosen index directly. For Decimals, index 0 is the
                    // document-precision entry that Dec treats specially.
                    s.Decimals = g.Option().CurrentListOptionIndex;
                }
                else if (i == iUnit)
                {
                    s.Unit = g.Option().CurrentListOptionIndex;
                }
                else if (i == iLayer)
                {
                    s.Layer = g.Option().CurrentListOptionIndex;
                }
                else if (i == iPre)
                {
                    var prefix = DotKit.AskPrefix(s.Prefix);
                    // Returns true with cancel set, so the caller ends the command without saving
                    // a prefix.
                    if (prefix == null) { cancel = true; return true; }
                    s.Prefix = prefix;
                }
                else if (SettingsOption.Picked(g, page, mode))
                {
                    // 設定画面で変わった値をトグルに戻す。
                    oSum.CurrentValue = s.Sum;
                    oRep.CurrentValue = s.Replace;
                    oShow.CurrentValue = s.ShowUnit;
                    oSync.CurrentValue = s.ColorSync;
                }
                else
                {
                    toggle = false;
                }
                // Runs on every path, including unknown options. The toggle options have no branch
                // here, and this Sync is what stores their new values.
                Sync();
                return toggle;
            }

            /// <summary>オプションの結果を <see cref="DotSettings"/> へ戻してから保存する。</summary>
            public void Sync()
            {
                s.Sum = oSum.CurrentValue;
                s.Replace = oRep.CurrentValue;
                s.ShowUnit = oShow.CurrentValue;
                s.ColorSync = oSync.CurrentValue;
                // Clean is called before Save, and the saved values are what later runs start
                // from.
                s.Clean();
                s.Save();
            }
        }
    }

    /// <summary>
    /// どっちゃんのドットを置く1回分。
    /// </summary>
    /// <remarks>
    /// <para>この実行で一度置いた測定は <see cref="done"/> で覚え、二度目は置かない。</para>
    /// <para>置いている間は再描画を止め、<see cref="End"/> で戻す。</para>
    /// </remarks>
    sealed class DotRun
    {
        readonly RhinoDoc doc;
        readonly string cmd;
        readonly DotSettings s;
        /// <summary>
        /// Lets Clear also find dots from the older tagging scheme. A dot whose CmdKey matches this
        /// command uses OfKey instead.
        /// </summary>
        readonly string legacyKey;
        /// <summary>
        /// The layer is fixed once per run. Setting 0 means the dedicated dot layer, and any other
        /// value means the layer that is current when the run starts.
        /// </summary>
        readonly int layer;

        /// <summary>直前に重複で飛ばした測定の印。同じ印の曲線も置かない。</summary>
        string lastRepeat;
        /// <summary>文書にある旧ドットを印ごとにまとめたもの。最初の置き換えの時に集める。</summary>
        Dictionary<string, List<Guid>> old;

        /// <summary>
        /// The number of old dots and curves actually deleted, shown by Report.
        /// </summary>
        public int Replaced { get; private set; }
        /// <summary>
        /// Target keys already cleared in this run. Later objects for the same target are not
        /// deleted again, so a curve placed after its dot is kept.
        /// </summary>
        readonly HashSet<string> cleared = new HashSet<string>();
        /// <summary>
        /// Target keys already given a dot in this run. SumKey also hashes this set.
        /// </summary>
        readonly HashSet<string> done = new HashSet<string>();

        /// <summary>
        /// Made holds every dot and curve added. At, Values and colours hold one entry for each
        /// value dot only, so they stay the same length.
        /// </summary>
        public readonly List<Guid> Made = new List<Guid>();
        public readonly List<Point3d> At = new List<Point3d>();
        public readonly List<double> Values = new List<double>();
        readonly List<Color?> colours = new List<Color?>();

        /// <param name="legacyKey">
        /// 旧ドットに付いていたユーザ文字列のキー。指定すると、そのキーの値でも旧ドットを探す。
        /// </param>
        public DotRun(RhinoDoc doc, string cmd, DotSettings s, string legacyKey = null, bool interactive = false)
        {
            this.doc = doc;
            this.cmd = cmd;
            this.s = s;
            this.legacyKey = legacyKey;
            // QuickOut.LayerIndex is called with the dot layer name and colour.
            layer = s.Layer == 0 ? QuickOut.LayerIndex(doc, DotKit.LayerName, DotKit.LayerColor) : doc.Layers.CurrentLayerIndex;
            // 対話中でなければ再描画を止める。End で戻す。
            if (!interactive) doc.Views.RedrawEnabled = false;
        }

        ObjectAttributes Attr(string of, Color? colour = null)
        {
            var a = QuickOut.Attr(doc, layer);
            if (colour != null) { a.ColorSource = ObjectColorSource.ColorFromObject; a.ObjectColor = colour.Value; }
            // These two user strings are how a later run with Replace finds this object for
            // deletion.
            a.SetUserString(DotKit.CmdKey, cmd);
            a.SetUserString(DotKit.OfKey, of);
            return a;
        }

        void Clear(string of)
        {
            // Does nothing when Replace is off or the key is null, and each key is cleared at most
            // once per run.
            if (!s.Replace || of == null || !cleared.Add(of)) return;

            if (old == null)
            {
                old = new Dictionary<string, List<Guid>>();
                // Hidden and locked objects are included, so old dots the user has hidden or
                // locked are replaced too.
                var en = new ObjectEnumeratorSettings { IncludeLights = false, IncludeGrips = false, HiddenObjects = true, LockedObjects = true, NormalObjects = true };
                foreach (var o in doc.Objects.GetObjectList(en))
                {
                    string id = null;
                    // Objects from another dot command are left alone unless the legacy key
                    // matches. An object with neither tag is skipped.
                    if (o.Attributes.GetUserString(DotKit.CmdKey) == cmd) id = o.Attributes.GetUserString(DotKit.OfKey);
                    else if (legacyKey != null) id = o.Attributes.GetUserString(legacyKey);
                    if (id == null) continue;
                    List<Guid> l;
                    if (!old.TryGetValue(id, out l)) old[id] = l = new List<Guid>();
                    l.Add(o.Id);
                }
            }

            List<Guid> g;
            if (!old.TryGetValue(of, out g)) return;

            var groups = new HashSet<int>();
            foreach (var id in g)
            {
                var o = doc.Objects.FindId(id);
                // Groups are noted before deleting, so groups left empty by the deletion can be
                // removed next.
                if (o != null) foreach (var gi in o.GetGroupList() ?? new int[0]) groups.Add(gi);
                // The second argument is passed as true so the delete goes ahead even if the
                // object is locked. Only deletes that succeed are counted.
                if (doc.Objects.Delete(id, true)) Replaced++;
            }
            foreach (var gi in groups)
            {
                var m = doc.Groups.GroupMembers(gi);
                // Deletes a group only if none of its members remain.
                if (m == null || m.Length == 0) doc.Groups.Delete(gi);
            }
            // The key is dropped from the index so it cannot match again.
            old.Remove(of);
        }

        /// <summary>
        /// 測ったものと同じ色。ColorSync のとき、元の表示色がすべて同じならその色にする。
        /// </summary>
        public Color? Colour(params RhinoObject[] src)
        {
            // Returns null, meaning the layer colour is used, when ColorSync is off.
            if (!s.ColorSync || src == null) return null;
            Color? first = null;
            foreach (var o in src)
            {
                // Null entries and dots are ignored. If nothing else remains, first stays null and
                // no colour is forced.
                if (o == null || DotKit.IsDot(o)) continue;
                Color c;
                // DrawColor resolves by-layer and by-parent colours to the colour actually shown.
                // If it fails for any object, no colour is applied.
                try { c = o.Attributes.DrawColor(doc); }
                catch { return null; }
                if (first == null) first = c;
                else if (first.Value.ToArgb() != c.ToArgb()) return null;
            }
            return first;
        }

        /// <summary>ドットを置く。この実行で同じ測定が来たときは置かない。</summary>
        public Guid Dot(string of, Point3d p, double v, string text = null, params RhinoObject[] src)
        {
            // A repeated key is remembered in lastRepeat, so the matching Curve call that follows
            // is skipped too.
            if (of != null && !done.Add(of))
            {
                lastRepeat = of;
                RhinoApp.WriteLine(Lang.T("この実行で測定済みのためスキップ", "Already measured in this run, skipped"));
                // Guid.Empty tells the caller that no dot was added.
                return Guid.Empty;
            }
            lastRepeat = null;
            // Old dots are cleared before the new one is added, so the new dot is never deleted by
            // its own key.
            Clear(of);
            var colour = Colour(src);
            // Explicit text replaces the formatted value, but the value is still stored for the
            // sum and the report.
            var id = doc.Objects.AddTextDot(new TextDot(text ?? DotKit.Text(s, doc, v), p), Attr(of, colour));
            // Values are recorded only when the add succeeded, so the sum counts only dots that
            // exist.
            if (id != Guid.Empty) { Made.Add(id); At.Add(p); Values.Add(v); colours.Add(colour); }
            return id;
        }

        /// <summary>ドットと同じ印を付けて曲線を置く。</summary>
        public void Curve(string of, Curve c, params RhinoObject[] src)
        {
            // A curve with a null key is still added, but such a curve is never found by Clear on
            // later runs.
            if (c == null || (of != null && of == lastRepeat)) return;
            Clear(of);
            var id = doc.Objects.AddCurve(c, Attr(of, Colour(src)));
            // Curves go into Made so they are selected, but they add no value to the sum.
            if (id != Guid.Empty) Made.Add(id);
        }

        public double Total { get { return Values.Sum(); } }

        /// <summary>合計をドットにする。値が 2 つ以上のときだけ。</summary>
        public void SumDot()
        {
            // The sum dot is skipped when Sum is off or there are fewer than two values. With one
            // value the sum would only repeat that dot.
            if (!s.Sum || Values.Count < 2) return;
            var bb = new BoundingBox(At);
            // Placed at the centre of the value dots' bounding box in X and Y, and at its highest
            // Z.
            var p = new Point3d(bb.Center.X, bb.Center.Y, bb.Max.Z);
            var of = SumKey();
            Clear(of);
            // 各ドットの色がすべて同じときだけ、その色にする。
            Color? colour = colours.Count > 0 && colours.All(c => c != null && c.Value.ToArgb() == colours[0].Value.ToArgb()) ? colours[0] : null;
            var id = doc.Objects.AddTextDot(new TextDot(DotKit.Pre(s) + "\u03a3 " + DotKit.Num(s, doc, Total) + DotKit.Suffix(s, doc), p), Attr(of, colour));
            if (id != Guid.Empty) Made.Add(id);
        }

        /// <summary>
        /// 合計ドットの印。この実行で測った対象の集まりで決める。
        /// </summary>
        string SumKey()
        {
            // Sorting makes the key independent of the order the targets were measured in, so
            // measuring the same set again replaces the old sum dot.
            var names = string.Join(";", done.OrderBy(x => x, StringComparer.Ordinal));
            using (var sha = System.Security.Cryptography.SHA1.Create())
            {
                var h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(names));
                // The first 8 bytes of the hash are written as 16 hex characters after the sum:
                // marker.
                return "sum:" + string.Concat(h.Take(8).Select(x => x.ToString("x2")));
            }
        }

        public void End()
        {
            // 作ったものを選んだ状態にして、再描画を戻す。
            try
            {
                // Only this run's objects end up selected, so the user can move or delete them
                // straight away.
                doc.Objects.UnselectAll();
                doc.Objects.Select(Made);
            }
            finally
            {
                // Always runs, undoing the RedrawEnabled = false set in the constructor.
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }
        }

        /// <summary>個別の値と、コマンドラインに出す合計。</summary>
        public void Report(bool total)
        {
            string unit = DotKit.UnitText(s, doc);
            // Prints at most 30 values, numbered from 1. Angles are turned into degrees the same
            // way as in Text.
            for (int i = 0; i < Values.Count && i < 30; i++)
            {
                double v = s.Kind == DotKind.Angle ? RhinoMath.ToDegrees(Values[i]) : Values[i];
                RhinoApp.WriteLine(string.Format("  {0}: {1}{2}", i + 1, DotKit.Num(s, doc, v), unit));
            }
            // Values beyond 30 are only counted.
            if (Values.Count > 30) RhinoApp.WriteLine(string.Format(Lang.T("  ... (ほか {0} 件)", "  ... ({0} more)"), Values.Count - 30));

            string where = s.Layer == 0 ? DotKit.LayerName : Lang.T("現在のレイヤ", "the current layer");
            // The two language strings order the placeholders differently, which is why the
            // Japanese one puts {2} before {1}.
            string msg = string.Format(Lang.T("{0}: {2} に値 {1} 個", "{0}: {1} value(s) on {2}"), cmd, Values.Count, where);
            if (total && Values.Count > 0) msg += string.Format(Lang.T("、合計 {0}{1}", ", total {0}{1}"), DotKit.Num(s, doc, Total), unit);
            // The count of old objects removed is added only when some were replaced.
            if (Replaced > 0) msg += string.Format(Lang.T("、古いもの {0} 個を削除", ", {0} old removed"), Replaced);
            RhinoApp.WriteLine(msg);
        }
    }
}
