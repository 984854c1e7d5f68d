/*
 * Lays out the Sprinkle settings page and keeps its controls in step with the shared
 * SprinkleSettings.Current object. Create builds the controls and table rows, and Fill copies the
 * stored values into the controls. Changed reads the controls back, clamps them with Clean and
 * saves at once. Reset hands the reset to the settings object itself.
 */
using System;
using System.Linq;
using Obvitix.Kit;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Sprinkle ページ (Obvitix / Quick)。
    ///
    /// <para>分布は <c>Bias</c> でクラスターに偏らせたランダムと、ノイズの値で残す配置。</para>
    /// </summary>
    public sealed class SprinklePage : SettingsPage
    {
        public override string Title => T("Sprinkle 設定", "Sprinkle Settings");

        private readonly CheckBox copy = new CheckBox();
        private NumberPick count, dist, rot, sv, bias;
        private RadioGrid distribution;
        private NoiseRows noise;

        protected override Control Create()
        {
            // Count is the only picker here given true as the last argument, and it is the only
            // one read back through IntValue in Changed; its upper bound comes from
            // SprinkleSettings.MaxCount.
            count = Number(new double[] { 10, 50, 100, 500 }, null, 1, SprinkleSettings.MaxCount, true);
            // The single preset 0 is shown with the label Auto, so a stored distance of 0 stands
            // for the automatic distance the note below describes; 1e12 serves as the upper bound.
            dist = Number(new double[] { 0 }, new[] { "Auto" }, 0, 1e12, false);
            rot = Number(new double[] { 0, 90, 180, 360 }, null, 0, 360, false);
            sv = Number(new double[] { 0, 0.1, 0.3, 0.5 }, null, 0, SprinkleSettings.MaxScaleVariation, false);
            distribution = Pick(new[] { "Cluster", "Noise" }, new[]
            {
                T("ランダムな種のまわりに塊をつくる (Bias)", "clumps around random seeds (Bias)"),
                T("下のノイズの値で残す。Poisson は Scale 間隔の配置", "kept by the noise value below; Poisson spaces them Scale apart"),
            }, 0);
            distribution.Pictures(Thumbs.SprinkleLive);
            bias = Number(new double[] { 0, 0.25, 0.5, 0.75, 1 }, null, 0, 1, false);
            // NoiseRows receives Edited as its callback and adds its own rows to the table through
            // AddTo, so its fields are filled and read through Fill and Read rather than here.
            noise = new NoiseRows(Edited);

            var t = Body();
            t.Rows.Add(new TableRow(null, Check(copy, T("コピーを置く (元は残す)", "place copies (originals stay)"))));
            t.Rows.Add(new TableRow(null, Note(T("オフなら選んだものそのものを動かす",
                "off: the picked objects themselves are moved"))));
            t.Rows.Add(new TableRow(Caption(T("個数", "Count")), count));
            t.Rows.Add(new TableRow(null, Note(T("コピーのときだけ", "copies only"))));
            t.Rows.Add(new TableRow(Caption(T("最小距離", "Min distance"), true), dist));
            t.Rows.Add(new TableRow(null, Note(T("自動は面積と個数から決まる。境界ぜんぶで守られる",
                "Auto is derived from the area and the count; held across all boundaries"))));
            t.Rows.Add(new TableRow(Caption(T("回転の幅 (度)", "Rotation range (deg)")), rot));
            t.Rows.Add(new TableRow(Caption(T("スケールのばらつき", "Scale variation")), sv));
            t.Rows.Add(new TableRow(null, Note(T("0.3 なら 0.7 ～ 1.3 倍", "0.3 gives 0.7 to 1.3 times"))));
            t.Rows.Add(new TableRow(Caption(T("分布", "Distribution")), distribution));
            t.Rows.Add(new TableRow(Caption(T("偏り", "Bias")), bias));
            t.Rows.Add(new TableRow(null, Note(T("クラスターのみ。0 は均一、1 は強い塊",
                "Cluster only: 0 uniform, 1 tight clusters"))));
            noise.AddTo(t);
            t.Rows.Add(new TableRow(null, Note(T("シードはどの分布でも使う。同じ設定なら同じ配置",
                "the seed drives every distribution: the same settings give the same result"))));
            t.Rows.Add(new TableRow(null, Note(T("グループの扱いは Move ページ", "groups: see the Move page"))));
            return t;
        }

        protected override void Fill()
        {
            // Each control takes its value from the one shared settings object, so the page shows
            // the values last stored in it.
            var s = SprinkleSettings.Current;
            copy.Checked = s.Copy;
            count.Value = s.Count; dist.Value = s.MinDistance;
            rot.Value = s.RotationRange; sv.Value = s.ScaleVariation;
            distribution.SelectedIndex = s.Distribution; bias.Value = s.Bias;
            noise.Fill(s.Noise);
        }

        protected override void Changed()
        {
            var s = SprinkleSettings.Current;
            // Checked is a nullable bool in Eto, so comparing it with true turns an indeterminate
            // state into false.
            s.Copy = copy.Checked == true;
            s.Count = count.IntValue; s.MinDistance = dist.Value;
            s.RotationRange = rot.Value; s.ScaleVariation = sv.Value;
            // Math.Max keeps a negative SelectedIndex, as when no choice is marked, from being
            // stored; Clean then limits the values before Save writes them, so every edit is
            // persisted right away.
            s.Distribution = Math.Max(0, distribution.SelectedIndex); s.Bias = bias.Value;
            noise.Read(s.Noise);
            s.Clean(); s.Save();
        }

        protected override void Reset() => SprinkleSettings.Current.Reset();
    }
}
