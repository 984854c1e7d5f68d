using System;
using System.Linq;
using Obvitix.Kit;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using FitScaleSettings = Obvitix.Tools.Rhino.FitSettings;

namespace Obvitix.Tools.Rhino
{
	// 設定の器は Mover / FitToZ と同形に保つ (1 ファイル = SettingsPage + Store + シリアライズ体
	// + Current)。コマンドは 4 軸あるが設定は共有なので、クラスを分けず Mode/ 軸別の最終値をここに持つ

#if FITSCALE_SETTINGS_COPY // one settings with FitSettings (FitScale.cs), same file "fitscale"
	// FitScale の設定 (対象 / 固定する位置 / 前回値)。寸法 0 は「未設定」
	public sealed class FitScaleSettings
	{
		/// <summary>
		/// Values are stored lowercase and must match an entry in Modes or Anchors.
		/// </summary>
		public string Mode { get; set; } = "each"; // each / group
		public string Anchor { get; set; } = "bottom"; // bottom / top / center / world0
		/// <summary>
		/// The settings page lays presets out as a 3×3 grid, so this count is tied to that layout.
		/// </summary>
		public const int PresetCount = 9;

		// ZScale のプリセット高さ ZSC1..9。選択の高さ (Z) をそのまま合わせます
		public double[] Presets { get; set; } = DefaultPresets();

		public static readonly string[] Modes = { "each", "group" };
		public static readonly string[] Anchors = { "bottom", "top", "center", "world0" };

		public double LastZ { get; set; }
		public double LastX { get; set; }
		public double LastY { get; set; }
		public double LastXYZ { get; set; }

		const string File = "fitscale";

		public static double[] DefaultPresets() => new double[]
			{ 1000, 2000, 3000, 4000, 5000, 6000, 7000, 8000, 9000 };

		/// <summary>
		/// Any axis string not listed reads LastZ, matching Factors' default.
		/// </summary>
		public double LastOf ( string axis ) => axis == "x" ? LastX : axis == "y" ? LastY :
			axis == "xyz" ? LastXYZ : LastZ;

		public void SetLast ( string axis, double v )
		{
			if ( axis == "x" ) LastX = v;
			else if ( axis == "y" ) LastY = v;
			else if ( axis == "xyz" ) LastXYZ = v;
			else LastZ = v;
		}

		// 固定する原点 (寸法計算は軸平行箱なので、これは拡縮の基準点を決めるだけ。
		// center は平面の中心を取るので、XY にはこの点も動きません)
		public static Point3d AnchorOf ( BoundingBox bb, string anchor )
		{
			var c = bb.Center;
			// With Min.Z 0 and Max.Z 10, top gives 10 and center gives 5. world0 ignores the box
			// height. X and Y are always the box center.
			double z = anchor == "top" ? bb.Max.Z : anchor == "center" ? c.Z :
				anchor == "world0" ? 0 : bb.Min.Z;
			return new Point3d(c.X, c.Y, z);
		}

		public static FitScaleSettings Current
		{
			get
			{
				// The settings are loaded once and cached, so all four commands and the page share
				// this one instance.
				if ( current != null ) return current;
				var s = Store.Load<FitScaleSettings>(File);
				// Values read from file are normalised so the lookups by index elsewhere find a
				// match.
				s.Mode = Store.OneOf(s.Mode, Modes);
				s.Anchor = Store.OneOf(s.Anchor, Anchors);
				var d = DefaultPresets();
				var arr = new double[PresetCount];
				for ( int i = 0; i < PresetCount; i++ )
					arr[i] = s.Presets != null && i < s.Presets.Length && Pos(s.Presets[i]) > 0 ? s.Presets[i] : d[i];
				s.Presets = arr;
				// Values that are not finite or not positive become 0, which means "unset", so no
				// bad default reaches GetNumber.
				s.LastZ = Pos(s.LastZ);
				s.LastX = Pos(s.LastX);
				s.LastY = Pos(s.LastY);
				s.LastXYZ = Pos(s.LastXYZ);
				return current = s;
			}
		}

		static FitScaleSettings current;
		static double Pos ( double v ) => Store.Finite(v) > 0 ? v : 0;

		public void Save() => Store.Save(File, this);

		/// <summary>
		/// Reset restores mode, anchor and presets but keeps the last sizes per axis.
		/// </summary>
		public void Reset()
		{
			var d = new FitScaleSettings();
			Mode = d.Mode;
			Anchor = d.Anchor;
			// The presets come from a fresh instance, so no array is shared with an earlier state.
			Presets = d.Presets;
			Save();
		}
	}
#endif

	[System.Runtime.InteropServices.GuidAttribute("5b0c3f7e-2d44-4a8e-9c61-8f0e2a7d4b13")]
	public sealed class FitScaleSettingsCommand : global::Rhino.Commands.Command
	{
		public override string EnglishName => "FitScaleSettings";

		protected override Result RunCommand ( RhinoDoc doc, RunMode mode )
		{
			// In interactive mode the window opens. Scripted runs use command-line options so
			// macros can set values.
			if ( mode == RunMode.Interactive )
			{
				QuickSettingsWindow.Open("Fit");
				return Result.Success;
			}
			var set = FitScaleSettings.Current;
			for ( ;; )
			{
				var opt = new GetOption();
				opt.SetCommandPrompt(Lang.T("FitScale 設定", "FitScale settings"));
				opt.AcceptNothing(true);
				int iMode = opt.AddOptionList("Mode", FitScaleCommand.ModeNames, Array.IndexOf(FitScaleSettings.Modes, set.Mode));
				int iAnchor = opt.AddOptionList("Anchor", FitScaleCommand.AnchorNames, Array.IndexOf(FitScaleSettings.Anchors, set.Anchor));
				var result = opt.Get();
				// Enter ends with Success and Esc ends with Cancel. Every accepted option is saved
				// at once.
				if ( result != GetResult.Option ) return result == GetResult.Nothing ? Result.Success : Result.Cancel;
				var o = opt.Option();
				if ( o.Index == iMode ) set.Mode = FitScaleSettings.Modes[o.CurrentListOptionIndex];
				if ( o.Index == iAnchor ) set.Anchor = FitScaleSettings.Anchors[o.CurrentListOptionIndex];
				set.Save();
			}
		}
	}

	// Quick Setting の FitScale ペイン
	public sealed class FitScalePage : SettingsPage
	{
		public override string Title => T("FitScale 設定", "FitScale Settings");

		readonly NumberPick[] presets = new NumberPick[FitScaleSettings.PresetCount];
		RadioGrid modeGrid, anchorGrid;

		protected override Control Create ()
		{
			modeGrid = Pick(new[] { "Each", "Group" },
				new[] { T("1個ずつその寸法に", "every object to the size"), T("選択全体をひとつの寸法に", "the whole selection as one") });
			anchorGrid = Pick(new[] { "Bottom", "Top", "Center", "Z=0" },
				new[] { T("下端を固定", "the bottom stays put"), T("上端を固定", "the top stays put"),
					T("中心を固定", "the middle stays put"), T("Z=0 を基準に拡縮", "scale from Z = 0") });
			// 図はスロット順 (0=下端/1=上端/2=中心/3=Z=0)。拾い画面と同じ絵にしておく
			anchorGrid.Pictures(Thumbs.Draft.Pivots(
				new[] { Ck.Anchor.Bottom, Ck.Anchor.Top, Ck.Anchor.Center, Ck.Anchor.Z0 }));
			var layout = new TableLayout { Spacing = new Size(10, 8) };
			layout.Rows.Add(new TableRow(Caption(T("対象", "Scale")), modeGrid));
			layout.Rows.Add(new TableRow(Caption(T("固定する位置", "Anchor")), anchorGrid));
			// プリセット高さは 3×3 の表。1 行に並べると枠からはみ出すので、Mover と同じ格子にします
			var grid = new TableLayout { Spacing = new Size(10, 6) };
			for ( int row = 0 ; row < 3 ; row++ )
			{
				var r = new TableRow();
				for ( int i = 0 ; i < 3 ; i++ )
				{
					// Slots are numbered row by row: row 1, column 2 gives k=5, which is ZSC6.
					int k = row * 3 + i;
					// Entry is limited to 0.001..1e9.
					presets[k] = Number(new double[0], null, 0.001, 1e9, false, 64);
					r.Cells.Add(new TableCell(Caption("ZSC" + (k + 1)), false));
					r.Cells.Add(new TableCell(presets[k], false));
				}
				grid.Rows.Add(r);
			}
			layout.Rows.Add(new TableRow(Caption(T("プリセット高さ", "Preset heights"), true), grid));
			layout.Rows.Add(new TableRow(null, Note(T(
				"ZSC1〜ZSC9 は選択オブジェクトの高さ (Z) をその番号の値に合わせます。固定する位置と対象は上の設定どおり",
				"ZSC1..ZSC9 fit the selection's height (Z) to the slot's value, with the Anchor and Scale set above"
			))));
			layout.Rows.Add(new TableRow(null, Note(T(
				"FitScaleX / Y / Z / XYZ の4つで共通。寸法はモデル単位。平面上は常に箱の中心が固定。コマンド中の Mode / Anchor でも切り替えられます",
				"shared by FitScaleX / Y / Z / XYZ. the size is in model units; in plan the box center stays put. Mode / Anchor on the command line flip it too"
			))));
			return layout;
		}

		protected override void Fill ()
		{
			var set = FitScaleSettings.Current;
			modeGrid.SelectedIndex = Math.Max(0, Array.IndexOf(FitScaleSettings.Modes, set.Mode));
			anchorGrid.SelectedIndex = Math.Max(0, Array.IndexOf(FitScaleSettings.Anchors, set.Anchor));
			for ( int i = 0 ; i < presets.Length ; i++ ) presets[i].Value = set.Presets[i];
		}

		protected override void Changed ()
		{
			var set = FitScaleSettings.Current;
			// SelectedIndex may be -1 when nothing is chosen. Clamping keeps the index within the
			// array.
			set.Mode = FitScaleSettings.Modes[Math.Max(0, modeGrid.SelectedIndex)];
			set.Anchor = FitScaleSettings.Anchors[Math.Max(0, anchorGrid.SelectedIndex)];
			for ( int i = 0 ; i < presets.Length ; i++ )
			{
				double v = presets[i].Value;
				// Empty or non-positive entries leave the stored preset unchanged.
				if ( v > 0 ) set.Presets[i] = v;
			}
			set.Save();
		}

		protected override void Reset () => FitScaleSettings.Current.Reset();
	}
}
