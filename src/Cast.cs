using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Obvitix.Kit;
using Command = Rhino.Commands.Command;

namespace Obvitix.Tools.Rhino
{
    // Settings for Cast.
    //   Margin is the wall round the solids, i.e. how far the block's face is from the solids:
    //   0 = 10 % of the selection's longest side; bigger leaves room to pour the material.
    //   Split cuts the block and the mould at mid-height into two halves, so the casting can be
    //   taken out.
    public sealed class CastSettings
    {
        private const string File = "cast";
        private static CastSettings current;
        public double Margin { get; set; }
        public bool Split { get; set; }
        public static CastSettings Current
        {
            get
            {
                if (current != null) return current;
                var s = Store.Load<CastSettings>(File);
                // A non-finite or negative stored margin becomes 0, which means the automatic
                // margin.
                s.Margin = Math.Max(0, Store.Finite(s.Margin));
                return current = s;
            }
        }
        public void Save() => Store.Save(File, this);
        public void Reset()
        {
            var f = new CastSettings();
            Margin = f.Margin; Split = f.Split;
            Save();
        }
    }

    // Cast: the master for a mould. A block is built round the picked solids (SolidKit.Box) and
    // the solids are carved out of it, leaving a case whose inside is the shape of the parts - the
    // negative one pours plaster or silicone into. The block is one unit, or two halves when split;
    // where the boolean difference fails, SolidKit.Complement is tried instead. The solids are kept,
    // and the cases go on the current layer.
    [System.Runtime.InteropServices.Guid("7dd8e855-53d4-434a-9ea9-0b9dd17b85a0")]
    public sealed class CastCommand : Command
    {
        public override string EnglishName { get { return "Cast"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;
            var set = CastSettings.Current;
            double tol = doc.ModelAbsoluteTolerance;

            var parts = SolidKit.Pick("Cast", Lang.T("型を作るソリッドを選択 (それを包む箱からその形をくり抜く。元は残る)", "Solids to make a mould of (a block round them with their shape carved out; they stay)"), EnglishName, mode);
            if (parts == null) return Result.Cancel;
            if (parts.Count == 0) return Result.Nothing;

            var marginO = new OptionDouble(set.Margin, 0, 1e12);
            var splitO = new OptionToggle(set.Split, "No", "Yes");
            GetResult res;
            while (true)
            {
                var gm = new GetOption();
                gm.SetCommandPrompt(Lang.T("型のオプション: Margin = ソリッドから箱の外面までの厚さ (0 = 自動)、Split = 上下二つ割り。Enter = 作る", "Mould options: Margin = block wall round the solids (0 = Auto), Split = cut into top and bottom halves. Enter = make it"));
                gm.AcceptNothing(true);
                gm.AddOptionDouble("Margin", ref marginO);
                gm.AddOptionToggle("Split", ref splitO);
                Obvitix.Tools.Rhino.SettingsOption.Add(gm);
                res = gm.Get();
                // After the settings page is used, the options are reloaded from the saved
                // settings so that page edits are not overwritten by the stale option values.
                if (res == GetResult.Option && Obvitix.Tools.Rhino.SettingsOption.Picked(gm, EnglishName, mode)) { marginO.CurrentValue = set.Margin; splitO.CurrentValue = set.Split; continue; }
                if (res != GetResult.Option) break;
            }
            // Only Enter makes the mould. Esc and any other result cancel without saving the
            // options.
            if (res != GetResult.Nothing) return Result.Cancel;
            set.Margin = marginO.CurrentValue; set.Split = splitO.CurrentValue; set.Save();

            var breps = parts.Select(s => s.Item2).ToList();
            var box = SolidKit.Box(breps);
            var d = box.Diagonal;
            // The automatic wall is 10 % of the longest side. For a box 40 × 20 × 10, the wall is
            // 4 and the block is 48 × 28 × 18.
            double margin = set.Margin > 0 ? set.Margin : 0.1 * Math.Max(d.X, Math.Max(d.Y, d.Z));
            var b = SolidKit.Grow(box, margin);
            var units = new List<BoundingBox>();
            if (set.Split)
            {
                // The cut is at the middle of the solids' box, not of the grown block. The grown
                // block is even about it, so the two halves are the same height.
                double mid = 0.5 * (box.Min.Z + box.Max.Z);
                units.Add(new BoundingBox(b.Min, new Point3d(b.Max.X, b.Max.Y, mid)));
                units.Add(new BoundingBox(new Point3d(b.Min.X, b.Min.Y, mid), b.Max));
            }
            else
                units.Add(b);

            // Carve the solids out of each unit through Progress.Await (Esc cancels); the pieces
            // are added afterwards.
            var ids = new List<Guid>();
            int spoiled = 0;
            var results = new List<Brep[]>();
            using (var prog = Progress.Start("Cast", units.Count))
            {
                foreach (var unit in units)
                {
                    prog.Step();
                    // Complement is tried only when Difference returns null. A null from both
                    // counts as a failed unit, not as a cancel.
                    if (!prog.Await(ct => SolidKit.Difference(new[] { Brep.CreateFromBox(unit) }, breps, tol)
                        ?? SolidKit.Complement(unit, breps, tol), out var r))
                        return Progress.CancelResult("Cast");
                    results.Add(r);
                }
            }
            doc.Objects.UnselectAll();
            // Pieces are only added after every unit is done, so a cancel partway through never
            // leaves a half-made mould.
            foreach (var r in results)
            {
                // Spoiled counts failed units, meaning halves or the whole block, not individual
                // solids, although the message calls them parts.
                if (r == null) spoiled++;
                else foreach (var piece in r) ids.Add(doc.Objects.AddBrep(piece));
            }
            RhinoApp.WriteLine(string.Format(Lang.T("Cast: ソリッド {0} 個の型、余白 {1:0.###}{2}{3}", "Cast: mould of {0} solid(s), margin {1:0.###}{2}{3}"),
                parts.Count, margin, set.Split ? Lang.T("、二つに分割", ", split in two") : "", spoiled > 0 ? string.Format(Lang.T("、{0} 個はブーリアンに失敗", ", {0} part(s) failed (the boolean)"), spoiled) : ""));
            return SolidKit.Done(doc, ids);
        }
    }

    // Settings page behind the Settings dialog's Cast pill.
    public sealed class CastPage : SettingsPage
    {
        private NumberPick margin;

        public override string Title { get { return T("Cast 設定", "Cast Settings"); } }

        protected override Control Create()
        {
            margin = Number(new double[] { 0 }, new[] { "Auto" }, 0, 1e12, false, 70);
            var layout = Body();
            layout.Rows.Add(new TableRow(null, Note(T("型取り: 選んだソリッドを包む箱を作り、その形をくり抜く (石膏型・シリコン型の元)。元のソリッドは残り、型は現在のレイヤに出る", "Mould making: a block is built round the picked solids and their shape is carved out of it (the master for a plaster or silicone mould). The solids stay; the mould goes on the current layer"))));
            layout.Rows.Add(new TableRow(Caption(T("箱の余白", "Margin"), true), margin));
            layout.Rows.Add(new TableRow(null, Note(T("ソリッドから箱の外面までの厚さ。0 (自動) は選択の箱のいちばん長い辺の 10 %", "How thick the block is round the solids. 0 (Auto) is 10 % of the selection's longest box side"))));
            layout.Rows.Add(new TableRow(null, Check(split, T("高さの中央で上下二つに割る (中身を取り出せる二つ割りの型)", "split in two at mid-height (a two-part mould the cast can come out of)"))));
            return layout;
        }

        protected override void Fill()
        {
            var s = CastSettings.Current;
            margin.Value = s.Margin;
            split.Checked = s.Split;
        }

        protected override void Changed()
        {
            var s = CastSettings.Current;
            s.Margin = margin.Value;
            // Checked is a nullable bool, so an indeterminate state reads as false.
            s.Split = split.Checked == true;
            s.Save();
        }

        protected override void Reset() => CastSettings.Current.Reset();

        readonly CheckBox split = new CheckBox();
    }
}
