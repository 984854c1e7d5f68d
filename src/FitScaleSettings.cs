/*
 * Scales picked objects so that their bounding-box size along X, Y, Z, or each of the three axes,
 * matches a typed number. The abstract command runs the prompt loop and reads and writes the
 * shared settings. It then passes the objects, settings and target to Scale, which groups them,
 * gets per-axis factors from Factors and applies one transform per group about the anchor point.
 * The four sealed subclasses only supply the axis key and its display name.
 */
using System;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using FitScaleSettings = Obvitix.Tools.Rhino.FitSettings;

namespace Obvitix.Tools.Rhino
{
	// FitScale は 4 軸のコマンド。それぞれをコマンドにしておくと、ユーザーは自分で選んだ
	// 軸に固定でき、またどの軸も「前回の値」で EnterEnter になります。設定は共有です
	public abstract class FitScaleCommand : Command
	{
		public static readonly string[] ModeNames = { "Each", "Group" };
		public static readonly string[] AnchorNames = { "Bottom", "Top", "Center", "World0" };

		protected abstract string Axis { get; }
		protected abstract string AxisName { get; }

		protected override Result RunCommand ( RhinoDoc doc, RunMode mode )
		{
			if ( !Trial.Allow(doc) ) return Result.Cancel;
			var set = FitScaleSettings.Current;
			var picked = Mover.Pick(Lang.T("拡縮するオブジェクトを選択", "Objects to scale"), false, out _, "Fit", mode);
			if ( picked == null ) return Result.Cancel;
			// Mode and anchor are kept as indices into Modes and Anchors while prompting. An
			// unknown stored value clamps to index 0.
			var mode2 = Math.Max(0, Array.IndexOf(FitScaleSettings.Modes, set.Mode));
			var anch = Math.Max(0, Array.IndexOf(FitScaleSettings.Anchors, set.Anchor));
			string unit = doc.GetUnitSystemName(true, false, false, true);
			var gn = new GetNumber();
			gn.SetLowerLimit(0, true);
			gn.SetCommandPrompt(string.Format(Lang.T("{0} の寸法 ({1})", "{0} size ({1})"), AxisName, unit));
			var last = set.LastOf(Axis);
			// Only a positive remembered size becomes the default, so Enter repeats it. A value of
			// 0 means unset and clears any default.
			if ( last > 0 ) gn.SetDefaultNumber(last);
			else gn.ClearDefault();
			GetResult opt;
			for ( ;; )
			{
				// Options are cleared and added again each round so the lists show the current
				// indices.
				gn.ClearCommandOptions();
				var iMode = gn.AddOptionList("Mode", ModeNames, mode2);
				var iAnchor = gn.AddOptionList("Anchor", AnchorNames, anch);
				var iSettings = SettingsOption.Add(gn);
				opt = gn.Get();
				if ( opt != GetResult.Option ) break;
				// The settings option first saves the mode and anchor chosen so far, so the
				// settings UI sees them. Afterwards it reloads them and the last size, because the
				// UI may have changed them.
				if ( gn.Option().Index == iSettings )
				{
					set.Mode = FitScaleSettings.Modes[mode2];
					set.Anchor = FitScaleSettings.Anchors[anch];
					set.Save();
					SettingsOption.Picked(gn, "Fit", mode);
					mode2 = Math.Max(0, Array.IndexOf(FitScaleSettings.Modes, set.Mode));
					anch = Math.Max(0, Array.IndexOf(FitScaleSettings.Anchors, set.Anchor));
					last = set.LastOf(Axis);
					if ( last > 0 ) gn.SetDefaultNumber(last);
					else gn.ClearDefault();
					continue;
				}
				var option = gn.Option();
				var id = option.Index;
				var i = option.CurrentListOptionIndex;
				if ( id == iMode ) mode2 = i;
				if ( id == iAnchor ) anch = i;
			}
			set.Mode = FitScaleSettings.Modes[mode2];
			set.Anchor = FitScaleSettings.Anchors[anch];
			// Any other result, such as Esc, gives 0. The chosen mode and anchor are still saved
			// before the command cancels.
			double v = opt == GetResult.Number ? gn.Number() : 0;
			if ( v <= 0 )
			{
				set.Save();
				return Result.Cancel;
			}
			set.SetLast(Axis, v);
			set.Save();
			return Scale(doc, picked, set, Axis, v, AxisName, unit);
		}

		internal static Result Scale ( RhinoDoc doc, RhinoObject[] picked, FitScaleSettings set, string axis,
			double target, string axisName, string unit )
		{
			// Each puts every object in its own group. Group sizes the whole selection by one
			// union box and applies one shared factor to all of it.
			var groups = set.Mode == "each"
				? picked.Select(p => new[] { p }).ToArray()
				: new[] { picked };
			int done = 0, skipped = 0;
			var ids = new System.Collections.Generic.List<Guid>();
			doc.Views.RedrawEnabled = false;
			try
			{
				foreach ( var group in groups )
				{
					var bb = BoundingBox.Empty;
					foreach ( var p in group ) bb.Union(p.Geometry.GetBoundingBox(true));
					// An empty union box skips the group without counting it as skipped.
					if ( !bb.IsValid ) continue;
					var f = Factors(axis, bb, target);
					if ( f == null )
					{
						skipped += group.Length;
						continue;
					}
					// The anchor point stays fixed while the box scales by the factors.
					var xform = Transform.Scale(new Plane(FitScaleSettings.AnchorOf(bb, set.Anchor), Vector3d.ZAxis),
						f.Value.X, f.Value.Y, f.Value.Z);
					foreach ( var p in group )
					{
						// The object is replaced by its transformed copy. Guid.Empty means the
						// transform failed, so the object is neither reselected nor counted.
						var id = doc.Objects.Transform(p.Id, xform, true);
						if ( id == Guid.Empty ) continue;
						ids.Add(id);
						done++;
					}
				}
			}
			finally
			{
				// Running this in finally restores selection and redraw even if a transform
				// throws.
				doc.Objects.UnselectAll();
				doc.Objects.Select(ids);
				doc.Views.RedrawEnabled = true;
				doc.Views.Redraw();
			}
			RhinoApp.WriteLine(string.Format("FitScale{0} ({1:0.###} {2}, {3}, {4}): {5}/{6}{7}", axisName,
				target, unit, set.Mode, set.Anchor, done, picked.Length,
				skipped > 0 ? string.Format(Lang.T("、寸法のない {0} 個をスキップ", ", {0} without size skipped"), skipped) : ""));
			// Nothing is returned when no object was scaled, for example when all were skipped.
			return done > 0 ? Result.Success : Result.Nothing;
		}

		internal static Vector3d? Factors ( string axis, BoundingBox bb, double target )
		{
			// An axis with no extent keeps factor 1 instead of dividing by zero.
			double F ( double len ) => len > RhinoMath.SqrtEpsilon ? target / len : 1;
			var d = bb.Diagonal;
			switch ( axis )
			{
				// With a box width of 200 and a target of 500, the factors are (2.5, 1, 1).
				case "x": return d.X > RhinoMath.SqrtEpsilon ? new Vector3d(target / d.X, 1, 1) : (Vector3d?)null;
				case "y": return d.Y > RhinoMath.SqrtEpsilon ? new Vector3d(1, target / d.Y, 1) : (Vector3d?)null;
				case "xyz":
					// Each axis is scaled to the target on its own. A flat 100×50×0 box with
					// target 10 gives (0.1, 0.2, 1). Null is returned only if all three extents
					// are near zero.
					return d.X > RhinoMath.SqrtEpsilon || d.Y > RhinoMath.SqrtEpsilon || d.Z > RhinoMath.SqrtEpsilon
						? new Vector3d(F(d.X), F(d.Y), F(d.Z)) : (Vector3d?)null;
				// "z" and any unlisted axis string fall here.
				default: return d.Z > RhinoMath.SqrtEpsilon ? new Vector3d(1, 1, target / d.Z) : (Vector3d?)null;
			}
		}
	}

#pragma warning disable CS0618 // GuidAttribute はクラスの正体 (GUID) を保つためのもの
	[System.Runtime.InteropServices.GuidAttribute("c4a1e9d2-6f38-4b75-a0d3-1e7b9f52c8a6")]
	public sealed class FitScaleZCommand : FitScaleCommand
	{
		public override string EnglishName => "FitScaleZ";
		protected override string Axis => "z";
		protected override string AxisName => "Z";
	}

	[System.Runtime.InteropServices.GuidAttribute("3c0f5a8e-6b21-4d7a-9e44-81b2c6d09a15")]
	public sealed class FitScaleXCommand : FitScaleCommand
	{
		public override string EnglishName => "FitScaleX";
		protected override string Axis => "x";
		protected override string AxisName => "X";
	}

	[System.Runtime.InteropServices.GuidAttribute("a47e2d19-0c5b-4f83-b6a2-5d9e13f7c204")]
	public sealed class FitScaleYCommand : FitScaleCommand
	{
		public override string EnglishName => "FitScaleY";
		protected override string Axis => "y";
		protected override string AxisName => "Y";
	}

	[System.Runtime.InteropServices.GuidAttribute("e6b3917c-28d4-4a0e-8f15-c27a40d9e86b")]
	public sealed class FitScaleXYZCommand : FitScaleCommand
	{
		public override string EnglishName => "FitScaleXYZ";
		protected override string Axis => "xyz";
		protected override string AxisName => "XYZ";
	}
#pragma warning restore CS0618
}
