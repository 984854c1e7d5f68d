/*
 * Builds a grid of bent copies of one module over a single surface face. Each module object is
 * mapped from the module's bounding box into one cell of a U × V split of the face's parameter
 * domain. The face comes from PreselectedFace or from a prompt. The counts and height come from
 * command-line options and then from live sliders, and both write into the shared
 * TileSettings.Current. Every cell whose parametric centre lies inside the trim gets a CellMorph,
 * which bends the prepared geometry for that cell. All results are gathered first and added to the
 * document only if the run was not cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

using Obvitix.Kit;

namespace Obvitix.Tools.Rhino;

/// <summary>Tile — 1 モジュールのオブジェクトを、面に沿ってグリッドを敷いたように曲
/// げた数だけ作る。モジュールは箱に置かれ、その箱 → グリッドの地図（FieldCore.
/// Local / FieldCore.Cell）で面の上に運ばれる。X はグリッドの u 方向、Y は v 方向、
/// Z は高さ（法線）。ライブ: U、V、高さをスライダーで動かす。
///
/// ブロックとアノテーションは曲がらない。プレビューではカーブは曲線で出て、
/// 曲線以外があれば箱のワイヤフレームが足される。</summary>
[System.Runtime.InteropServices.Guid("bc9fcfd0-2c63-43fb-8ede-3a7f80e7aeec")]
public sealed class TileCommand : Command
{
	public override string EnglishName => "Tile";

	/// <summary>
	/// Returns a duplicated one-face Brep, or null. A single selected Brep sub-face is taken first.
	/// Without any sub-face selection, and with at least two objects selected, the only selected
	/// object whose geometry is a single-face surface or Brep is taken instead. The source is then
	/// deselected.
	/// </summary>
	static Brep PreselectedFace(RhinoDoc doc)
	{
		var objs = doc.Objects.GetSelectedObjects(false, false).ToArray();
		if (objs.Length == 0)
			return null;
		var comps = new List<(RhinoObject o, ComponentIndex ix)>();
		foreach (var o in objs)
			foreach (var ix in o.GetSelectedSubObjects() ?? new ComponentIndex[0])
				if (ix.ComponentIndexType == ComponentIndexType.BrepFace)
					comps.Add((o, ix));
		// The index is checked against the face count before it is used.
		if (comps.Count == 1 && comps[0].o.Geometry is Brep solid &&
			comps[0].ix.Index < solid.Faces.Count)
		{
			var face = solid.Faces[comps[0].ix.Index].DuplicateFace(false);
			comps[0].o.SelectSubObject(comps[0].ix, false, true);
			return face;
		}
		// Any other sub-face selection, such as two faces, gives no face at all, and there is no
		// fallback to whole objects.
		if (comps.Count > 0)
			return null;
		// A lone selected object never counts as the face here.
		if (objs.Length < 2)
			return null;
		RhinoObject host = null;
		Brep face2 = null;
		foreach (var o in objs)
		{
			if (o.IsSelected(false) == 0)
				continue;
			// Surfaces are turned into Breps so that both kinds reduce to the one-face test below.
			var b = (o.Geometry as Surface)?.ToBrep() ?? o.Geometry as Brep;
			if (b is not { Faces.Count: 1 })
				continue;
			// A second single-face candidate makes the choice ambiguous, so no face is returned.
			if (host != null)
				return null;
			host = o;
			face2 = b.Faces[0].DuplicateFace(false);
		}
		if (host == null)
			return null;
		host.Select(false);
		return face2;
	}

	protected override Result RunCommand(RhinoDoc doc, RunMode mode)
	{
		if (!Trial.Allow(doc))
			return Result.Cancel;
		var set = TileSettings.Current;
		var preselected = PreselectedFace(doc);
		var objs = Mover.Pick(
			Lang.T("1モジュール分のオブジェクトを選択", "Objects of one module"), false, out var got, EnglishName, mode);
		if (objs == null)
			return Result.Cancel;
		// The surface is prompted for only when nothing suitable was preselected. SubObjectSelect
		// lets the user pick one face of a polysurface.
		if (preselected == null)
		{
			var go = new GetObject();
			go.SetCommandPrompt(Lang.T("タイルを貼るサーフェス", "Surface to tile"));
			go.GeometryFilter = ObjectType.Surface;
			go.SubObjectSelect = true;
			go.EnablePreSelect(false, true);
			go.DeselectAllBeforePostSelect = false;
			if (go.Get() != GetResult.Object)
				return Result.Cancel;
			var comp = go.Object(0).Face();
			if (comp == null)
				return Result.Cancel;
			preselected = comp.DuplicateFace(false);
		}
		if (preselected == null || preselected.Faces.Count == 0)
			return Result.Cancel;
		var face = preselected.Faces[0];
		GetResult res;
		// The options are rebuilt from the settings on every pass. The settings are clamped and
		// saved after every Get, including on Enter or cancel. The loop ends on any result that is
		// not an option click.
		while (true)
		{
			var go = new GetOption();
			go.SetCommandPrompt(Lang.T("Tile (Enter で適用)", "Tile (Enter applies)"));
			go.AcceptNothing(true);
			var oU = new OptionInteger(set.U, 1, 200);
			var oV = new OptionInteger(set.V, 1, 200);
			var oH = new OptionDouble(set.Height, -1e12, 1e12);
			go.AddOptionInteger("U", ref oU);
			go.AddOptionInteger("V", ref oV);
			go.AddOptionDouble("Height", ref oH, Lang.T("高さ (0 = モジュールのまま)", "Height (0 = the module's own)"));
			SettingsOption.Add(go);
			res = go.Get();
			set.U = oU.CurrentValue;
			set.V = oV.CurrentValue;
			set.Height = oH.CurrentValue;
			set.Clean();
			set.Save();
			if (res != GetResult.Option)
				break;
			SettingsOption.Picked(go, EnglishName, mode);
		}
		// Only Enter (Nothing) continues; Escape or any other result cancels.
		if (res != GetResult.Nothing)
			return Result.Cancel;

		// ブロックと注釈は**曲げない**。どちらも「固定寸で置かれたオブジェクト」だ
		// から、曲線やメッシュのように面に沿って変形させるものではない。セル数
		// ぶん重複参照が指されるのは欲しい結果ではないし、テキストを膨らませて
		// モジュールに焼き込むのも望まない。
		var objects = objs.Where(o => o is not InstanceObject && o.Geometry is not AnnotationBase &&
			o.Geometry is not TextDot).ToArray();
		// This count feeds the "skipped" note in the final summary.
		int skipped = objs.Length - objects.Length;
		if (objects.Length == 0)
		{
			RhinoApp.WriteLine(Lang.T(
				"Tile: モジュールに曲げられるものがない (ブロックと注釈はスキップ)",
				"Tile: nothing in the module can be bent (blocks and annotations are skipped)"));
			return Result.Nothing;
		}
		var box = Mover.Box(objects);
		if (!box.IsValid)
			return Result.Nothing;
		// Example: a box 2 units tall with Height 5 gives zScale 2.5. Height 0 or a flat box keeps
		// the scale at 1.
		double h0 = box.Max.Z - box.Min.Z;
		double zScale = set.Height != 0 && h0 > 0 ? set.Height / h0 : 1;
		// Example: a box diagonal of 64 gives a densify step of 1.
		double step = box.Diagonal.Length / 64;
		var geoms = new List<GeometryBase>();
		var geomAttr = new List<ObjectAttributes>();
		foreach (var o in objects)
		{
			GeometryBase gb = o.Geometry;
			if (gb is Curve cur)
			{
				var p = QuickOut.Points(cur, doc);
				// Curves that yield fewer than two points are dropped silently and are not counted
				// as failures.
				if (p == null || p.Count < 2)
					continue;
				// 長い区間はそのままだとセル内で曲がらないので、箱の対角 / 64 の
				// 刻みに細かくしてから変形させる。
				gb = new PolylineCurve(Densify(p, step));
			}
			else if (gb is Extrusion e)
				gb = e.ToBrep(true);
			if (gb != null)
			{
				geoms.Add(gb);
				geomAttr.Add(o.Attributes.Duplicate());
			}
		}
		// The preview works on its own duplicate of the face.
		var f0 = face.DuplicateFace(false).Faces[0];
		var lines = new List<Polyline>();
		foreach (var g in geoms)
			if (g is PolylineCurve pc && pc.TryGetPolyline(out var pl))
				lines.Add(pl);
		// Geometry other than polylines and points is shown in the preview only as the densified
		// edges of the module box.
		if (geoms.Any(g => g is not PolylineCurve && g is not Point))
			foreach (var e in box.GetEdges())
				lines.Add(Densify(new Polyline(new[] { e.From, e.To }), step));

		(double Lo, double Hi) hR = LiveTune.Fit(set.Height != 0 ? set.Height : h0, h0 / 20, Math.Max(h0 * 5, box.Diagonal.Length));
		if (!LiveTune.Run<TileSettings>(doc, mode, "Tile", set,
			kn => kn
				.Slider(Lang.T("U 方向の数", "U count"), 1, 100, true,
					() => set.U, x => set.U = (int)Math.Round(x), x => ((int)Math.Round(x)).ToString())
				.Slider(Lang.T("V 方向の数", "V count"), 1, 100, true,
					() => set.V, x => set.V = (int)Math.Round(x), x => ((int)Math.Round(x)).ToString())
				.Slider(Lang.T("高さ", "Height"), hR.Lo, hR.Hi, true,
					() => set.Height != 0 ? set.Height : h0, x => set.Height = x, x => x.ToString("0.###")),
			() =>
			{
				// The counts and the scale are read when the job is built, so each preview
				// reflects the slider values at that moment.
				int nu = set.U, nv = set.V;
				double zs = set.Height != 0 && h0 > 0 ? set.Height / h0 : 1;
				return new LiveJob(ct =>
				{
					var preview = new List<GeometryBase>();
					var du = f0.Domain(0);
					var dv = f0.Domain(1);
					for (int cu = 0; cu < nu && !ct.IsCancellationRequested; cu++)
						for (int cv = 0; cv < nv; cv++)
						{
							// The preview stops adding cells once it holds more than 40000 curves.
							if (preview.Count > 40000)
								return preview;
							double[] cd = FieldCore.Cell(cu, cv, nu, nv, du.T0, du.T1, dv.T0, dv.T1);
							// A cell is skipped when its parametric centre lies outside the
							// trimmed face. The final pass uses the same test.
							if (f0.IsPointOnFace(0.5 * (cd[0] + cd[1]), 0.5 * (cd[2] + cd[3])) == PointFaceRelation.Exterior)
								continue;
							var m = new CellMorph(f0, box, cd, zs);
							foreach (var line in lines)
							{
								var moved = new Polyline(line.Count);
								foreach (var pt in line)
									moved.Add(m.MorphPoint(pt));
								preview.Add(new PolylineCurve(moved));
							}
						}
					return preview;
				});
			},
			null))
			return Result.Cancel;
		set.Clean();
		set.Save();
		// zScale is recomputed because the sliders may have changed Height.
		zScale = set.Height != 0 && h0 > 0 ? set.Height / h0 : 1;

		var rIv = new[] { face.Domain(0), face.Domain(1) };
		double tolR = doc.ModelAbsoluteTolerance;
		var added = new List<Guid>();
		int done = 0, offSurf = 0, failed = 0;

		var scene = new List<object>();
		var sceneAttr = new List<ObjectAttributes>();
		bool cancelled;
		using (var prog = Progress.Start("Tile", set.U * set.V, true))
		{
			for (int cu = 0; cu < set.U && !prog.Cancelled; cu++)
				for (int cv = 0; cv < set.V && !prog.Cancelled; cv++)
				{
					prog.Step(1);
					double[] cd = FieldCore.Cell(cu, cv, set.U, set.V,
						rIv[0].T0, rIv[0].T1, rIv[1].T0, rIv[1].T1);
					// Skipped cells are counted here for the summary, separately from done.
					if (face.IsPointOnFace(0.5 * (cd[0] + cd[1]), 0.5 * (cd[2] + cd[3])) == PointFaceRelation.Exterior)
					{
						offSurf++;
						continue;
					}
					done++;
					var m = new CellMorph(face, box, cd, zScale) { Tolerance = tolR, QuickPreview = false, PreserveStructure = false };
					for (int i = 0; i < geoms.Count; i++)
					{
						var g = geoms[i];
						object morphed;
						// Polylines are mapped vertex by vertex, so curves come out as polylines,
						// not as smooth curves.
						if (g is PolylineCurve pc)
						{
							var poly = new Polyline(pc.PointCount);
							for (int j = 0; j < pc.PointCount; j++)
								poly.Add(m.MorphPoint(pc.Point(j)));
							morphed = poly;
						}
						else if (g is Point bp)
							morphed = m.MorphPoint(bp.Location);
						else
						{
							var d = g.Duplicate();
							// A failed Morph stores null. That entry adds no object and is counted
							// as failed below.
							morphed = m.Morph(d) ? d : null;
						}
						// scene and sceneAttr stay parallel, one entry per object per cell.
						scene.Add(morphed);
						sceneAttr.Add(geomAttr[i]);
					}
				}
			cancelled = prog.Cancelled;
		}
		if (cancelled)
			return Progress.CancelResult("Tile");
		// Redraw is off during the adds. The finally block always turns it back on and leaves
		// exactly the new objects selected.
		doc.Views.RedrawEnabled = false;
		try
		{
			for (int i = 0; i < scene.Count; i++)
			{
				var attr = sceneAttr[i];
				Guid id = Guid.Empty;
				if (scene[i] is Polyline pl)
					id = doc.Objects.AddPolyline(pl, attr);
				else if (scene[i] is Point3d pt)
					id = doc.Objects.AddPoint(pt, attr);
				else if (scene[i] is GeometryBase g)
					id = doc.Objects.Add(g, attr);
				if (id != Guid.Empty)
					added.Add(id);
				else
					failed++;
			}
		}
		finally
		{
			doc.Objects.UnselectAll();
			doc.Objects.Select(added);
			doc.Views.RedrawEnabled = true;
			doc.Views.Redraw();
		}
		RhinoApp.WriteLine(string.Format(Lang.T("Tile: {2} x {3} のセル {1} 個にオブジェクト {0} 個{4}{5}{6}",
			"Tile: {0} object(s) in {1} cell(s) of {2} x {3}{4}{5}{6}"),
			added.Count, done, set.U, set.V,
			offSurf > 0 ? string.Format(Lang.T("、トリム外のセル {0} 個をスキップ", ", {0} cell(s) outside the trim skipped"), offSurf) : "",
			skipped > 0 ? string.Format(Lang.T("、ブロック・注釈 {0} 個をスキップ", ", {0} block / annotation(s) skipped"), skipped) : "",
			failed > 0 ? string.Format(Lang.T("、{0} 個は曲げられない", ", {0} piece(s) failed to bend"), failed) : ""));
		// The command reports Success only when at least one object was added.
		return added.Count > 0 ? Result.Success : Result.Nothing;
	}

	/// <summary>折れ線の各区間を step 以下の長さに刻む（1 区間あたり最大 4096）。</summary>
	static Polyline Densify(Polyline pl, double step)
	{
		var o = new Polyline(pl.Count * 2) { pl[0] };
		for (int i = 1; i < pl.Count; i++)
		{
			// Example: a segment of length 10 with step 3 gives n = 4, placing points at 2.5, 5
			// and 7.5. The last point reuses pl[i] exactly. A step of 0 or less keeps the segment
			// whole.
			int n = step > 0 ? Math.Max(1, Math.Min(4096, (int)Math.Ceiling(pl[i - 1].DistanceTo(pl[i]) / step))) : 1;
			for (int j = 1; j <= n; j++)
				o.Add(j == n ? pl[i] : pl[i - 1] + (pl[i] - pl[i - 1]) * j / (double)n);
		}
		return o;
	}

	/// <summary>1 セル分の変形。MorphPoint はモジュールの箱 → セル → 面で、Z は面の
	/// 法線方向へ zScale 倍して出す。</summary>
	sealed class CellMorph : SpaceMorph
	{
		readonly BrepFace face;
		/// <summary>
		/// lo is the box minimum and size is the box extent on each axis. cell holds the u range in
		/// its first two values and the v range in its last two.
		/// </summary>
		readonly double[] lo, size, cell;
		readonly double zScale;
		public CellMorph(BrepFace face, BoundingBox box, double[] cell, double zScale)
		{
			this.face = face;
			this.cell = cell;
			this.zScale = zScale;
			lo = new[] { box.Min.X, box.Min.Y, box.Min.Z };
			size = new[] { box.Max.X - box.Min.X, box.Max.Y - box.Min.Y, box.Max.Z - box.Min.Z };
		}
		public override Point3d MorphPoint(Point3d p)
		{
			// The point's local box coordinates from FieldCore.Local pick u and v inside the
			// cell's bounds. The height above the box bottom, times zScale, is laid along the face
			// normal at that spot. Example: with the box bottom at Z 0, a point at Z 2 and zScale
			// 1.5 lands 3 units off the face.
			double[] uvw = FieldCore.Local(new[] { p.X, p.Y, p.Z }, lo, size);
			double u = FieldCore.Lerp(cell[0], cell[1], uvw[0]);
			double v = FieldCore.Lerp(cell[2], cell[3], uvw[1]);
			var n = face.NormalAt(u, v);
			return face.PointAt(u, v) + n * ((p.Z - lo[2]) * zScale);
		}
	}
}
