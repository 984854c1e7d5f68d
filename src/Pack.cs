/*
 * Holds two settings pieces: a page that edits the shared PackSettings.Current, and PairSettings,
 * which keeps an axis index and a centring index stored under the "pair" key. Create builds the
 * controls that Fill and Changed later use, so it has to run before either of them. Fill copies
 * the current settings into the controls. Changed copies them back, clamps them with Clean and
 * then saves.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino {
    /// <summary>The Pack page: sheet size, gap, the strip flag, turns and keeping the originals.</summary>
    public sealed class PackPage : SettingsPage {

        NumberPick width, height, gap;
        CheckBox strip, turn, keep;

        public override string Title => T("Pack 設定", "Pack Settings");

        protected override Control Create() {
            width = Number(new double[1], new[] { "1820 mm" }, 0d, 1e12, false, 70);
            height = Number(new double[1], new[] { "910 mm" }, 0d, 1e12, false, 70);
            gap = Number(new double[1], null, 0d, 1e12, false, 70);
            strip = new CheckBox();
            turn = new CheckBox();
            keep = new CheckBox();

            var body = Body();
            body.Rows.Add(new TableRow(Caption(T("板の幅", "Sheet width"), true), width));
            body.Rows.Add(new TableRow(Caption(T("板の高さ", "Sheet height"), true), height));
            body.Rows.Add(new TableRow(null, Check(strip, T("1 本の長い帯にする (高さは無視)", "One long strip, Width wide (Height ignored)"))));
            body.Rows.Add(new TableRow(Caption(T("部品の隙間", "Gap"), true), gap));
            body.Rows.Add(new TableRow(null, Check(turn, T("90° 回転を許す", "Allow 90° turns"))));
            body.Rows.Add(new TableRow(null, Check(keep, T("元の部材を残す", "Keep the originals"))));
            body.Rows.Add(new TableRow(null, Note(T("閉じた平面曲線 (中の曲線ごと) と板の最大平面を、外接長方形で板に並べる",
                "Closed planar curves (with the curves inside) and plates' largest flat face, packed by their bounding rectangles"))));
            return body;
        }

        protected override void Fill() {
            var s = PackSettings.Current;
            width.Value = s.Width;
            height.Value = s.Height;
            gap.Value = s.Gap;
            strip.Checked = s.Strip;
            turn.Checked = s.Turn;
            keep.Checked = s.Keep;
        }

        protected override void Changed() {
            var s = PackSettings.Current;
            s.Width = width.Value;
            s.Height = height.Value;
            s.Gap = gap.Value;
            // Checked is a nullable bool, so comparing with true turns an undecided box into
            // false.
            s.Strip = strip.Checked == true;
            s.Turn = turn.Checked == true;
            s.Keep = keep.Checked == true;
            // Clean runs before Save, so the stored file only ever holds clamped values.
            s.Clean();
            s.Save();
        }

        /// <summary>
        /// Only the stored settings are reset here; the controls are not refilled by this method.
        /// </summary>
        protected override void Reset() => PackSettings.Current.Reset();
    }

    /// <summary>The Pair page's own choices: the axis and where the two are centred.</summary>
    public sealed class PairSettings {

        const string File = "pair";

        public static readonly string[] Axes = { "X", "Y", "Z" };
        /// <summary>Where the two halves are centred.</summary>
        public static readonly string[] Ats = { "Min", "Max", "Origin" };

        static PairSettings current;

        /// <summary>
        /// Loads on first access, then returns the same cached instance every time after that.
        /// </summary>
        public static PairSettings Current => current ?? (current = Load());

        /// <summary>The axis to pair along: 0 = X, 1 = Y, 2 = Z.</summary>
        public int Axis { get; set; }

        /// <summary>
        /// Index into Ats: 0 = Min, 1 = Max, 2 = Origin.
        /// </summary>
        public int At { get; set; }

        static PairSettings Load() {
            var s = Store.Load<PairSettings>(File);
            // Clamps whatever the store returned, so a stored Axis of 5 comes back as 2.
            s.Clean();
            return s;
        }

        public void Clean() {
            // Limits the value to 0..2: -1 becomes 0, 3 becomes 2, and 1 stays 1.
            Axis = Math.Max(0, Math.Min(2, Axis));
            At = Math.Max(0, Math.Min(2, At));
        }

        public void Save() => Store.Save(File, this);

        public void Reset() {
            // A fresh instance holds int defaults of 0, so Reset sets X and Min and saves them at
            // once.
            var d = new PairSettings();
            Axis = d.Axis;
            At = d.At;
            Save();
        }
    }
}
