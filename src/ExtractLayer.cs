/*
 * Moves picked objects under one parent layer while keeping the layer tree each object came from.
 * The command asks for a parent path, with the stored one as the default, then tidies it, checks
 * it and saves it. Ensure creates that path level by level. For each source layer, Mirror then
 * rebuilds the whole parent chain beneath the path, and the object's layer is switched to the
 * copy. For example, an object on "A::B" with the parent "◇Extract" ends up on "◇Extract::A::B".
 * ExtractLayerSettings keeps the parent between runs, and ExtractLayerPage edits that same value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

using Eto.Forms;
using Obvitix.Kit;

using L = Obvitix.Kit.Lang;

namespace Obvitix.Tools.Rhino
{
	public sealed class ExtractLayerSettings
	{
		public const string DefaultParent = "◇Extract";
		const string File = "extractlayer";

		static ExtractLayerSettings current;

		public static ExtractLayerSettings Current
		{
			// The settings are loaded on first use and then cached, so the command and the page
			// share one instance.
			get { return current ?? (current = Load()); }
		}

		static ExtractLayerSettings Load()
		{
			var s = Store.Load<ExtractLayerSettings>(File);
			// A blank stored parent is replaced, so the prompt always has a non-empty default.
			if(string.IsNullOrWhiteSpace(s.Parent)) s.Parent = DefaultParent;
			return s;
		}

		public string Parent { get; set; } = DefaultParent;

		public void Save() { Store.Save(File, this); }

		public void Reset()
		{
			var d = new ExtractLayerSettings();
			Parent = d.Parent;
			Save();
		}
	}

	[Guid("568a7d69-af1a-49f0-8d53-e2acfaa6f4c3")]

	public sealed class ExtractLayerCommand : global::Rhino.Commands.Command
	{
		const string Sep = "::";

		public override string EnglishName { get { return "ExtractLayer"; } }

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			if(!Trial.Allow(doc)) return Result.Cancel;

			ExtractLayerSettings opt = ExtractLayerSettings.Current;

			RhinoObject[] objs = Mover.Pick(L.T("抜き出すオブジェクトを選択", "Objects to extract"), false, out GetResult rpick, EnglishName, mode);
			if(objs == null) return Result.Cancel;

			GetString path = new GetString();
			path.SetCommandPrompt(L.T("新しい親レイヤ", "New parent layer"));
			path.AcceptNothing(true);

			GetResult r;

			// The loop repeats while settings options are picked, and the default is read again
			// from opt.Parent on each pass.
			while(true)
			{
				path.SetDefaultString(opt.Parent);

				path.ClearCommandOptions();
				SettingsOption.Add(path);

				r = path.Get();

				if(r != GetResult.Option) break;

				SettingsOption.Picked(path, EnglishName, mode);
			}

			// Enter alone gives Nothing, which means the stored parent is kept; any other result
			// cancels.
			if(r != GetResult.String && r != GetResult.Nothing) return Result.Cancel;

			string p = r == GetResult.String ? path.StringResult().Trim() : opt.Parent;
			// Levels are split on "::", empty ones are dropped, and each one is trimmed: "A ::::B
			// " becomes "A::B".
			p = string.Join(Sep, Array.ConvertAll(p.Split(new []{Sep}, StringSplitOptions.RemoveEmptyEntries), s => s.Trim()));

			// A path made only of separators, such as "::", is left empty at this point.
			if(p.Length == 0) return Result.Cancel;

			if(!AllValid(p))
			{
				RhinoApp.WriteLine(L.T("ExtractLayer: \"{0}\" はレイヤ名に使えない", "ExtractLayer: \"{0}\" is not a valid layer name"), p);
				return Result.Failure;
			}

			// The parent is saved only once it has passed validation, even if the layer cannot be
			// made later.
			opt.Parent = p;
			opt.Save();

			int root = Ensure(doc, p);
			if(root < 0)
			{
				RhinoApp.WriteLine(L.T("ExtractLayer: \"{0}\" を作れない", "ExtractLayer: could not make \"{0}\""), p);
				return Result.Failure;
			}

			string under = doc.Layers[root].FullPath;
			// Maps a source layer index to its mirrored index, so each chain is built only once; a
			// failure is cached as -1 and skipped.
			var counterpart = new Dictionary<int, int>();

			int moved = 0, already = 0;

			// Redraw stays off during the moves, and the finally block turns it back on even if an
			// exception is thrown.
			doc.Views.RedrawEnabled = false;

			try
			{
				foreach(RhinoObject ro in objs)
				{
					Layer src = doc.Layers[ro.Attributes.LayerIndex];

					if(src == null) continue;

					// The separator is appended to the prefix, so a layer named "◇Extract2" is not
					// taken as being under "◇Extract". The comparison ignores case.
					if(src.Index == root || src.FullPath.StartsWith(under + Sep, StringComparison.OrdinalIgnoreCase))
					{
						already++;
						continue;
					}

					if(!counterpart.TryGetValue(src.Index, out int dst))
						counterpart[src.Index] = dst = Mirror(doc, root, src);
					if(dst < 0) continue;

					var a = ro.Attributes.Duplicate();
					a.LayerIndex = dst;

					// Only successful changes are counted; objects whose mirrored layer failed are
					// counted neither as moved nor as already there.
					if(doc.Objects.ModifyAttributes(ro, a, quiet:true)) moved++;
				}
			}
			finally
			{
				doc.Views.RedrawEnabled = true;
				doc.Views.Redraw();
			}

			RhinoApp.WriteLine(L.T("ExtractLayer: {0} 個を \"{1}\" の下へ移動{2}",
				"ExtractLayer: {0} moved under \"{1}\"{2}"),
				moved, under, already > 0 ? string.Format(L.T(" (既にその下にある {0} 個はそのまま)", " ({0} already under it, left)"), already) : "");

			return Result.Success;
		}

		// "◇1::1R" : every level has to be a name Rhino will keep.
		static bool AllValid(string path)
		{
			// The split keeps empty entries, so every level is checked, including blank ones.
			foreach(string level in path.Split(new []{Sep}, StringSplitOptions.None))
				if(!Layer.IsValidName(level)) return false;

			return true;
		}

		// The chain of parents, outermost first, copied down one level at a time.
		static int Mirror(RhinoDoc doc, int root, Layer src)
		{
			var chain = new List<Layer>();

			// The walk climbs through the ParentLayerId links; inserting at the front puts the
			// outermost layer first, which gives "A::B" the chain [A, B].
			for(Layer l = src; l != null; l = l.ParentLayerId == Guid.Empty ? null : doc.Layers.FindId(l.ParentLayerId))
				chain.Insert(0, l);

			int at = root;

			foreach(Layer layer in chain)
			{
				at = Child(doc, at, layer.Name, layer);
				if(at < 0) return -1;
			}

			return at;
		}

		// The layer at that full path, made level by level where missing. -1 on failure.
		static int Ensure(RhinoDoc doc, string path)
		{
			// Starting at -1 makes the first name a top-level layer.
			int at = -1;

			foreach(string name in path.Split(new []{Sep}, StringSplitOptions.None))
			{
				at = Child(doc, at, name, null);
				if(at < 0) return -1;
			}

			return at;
		}

		// Under the parent (-1 : at the top), the layer of that name - made if it is not
		// there, taking colour, print colour and width, linetype and material from like.
		static int Child(RhinoDoc doc, int parent, string name, Layer like)
		{
			Guid under = parent < 0 ? Guid.Empty : doc.Layers[parent].Id;

			// A matching layer that already exists is reused, with names compared ignoring case,
			// and like's properties are not copied onto it.
			foreach(Layer l in doc.Layers)
				if(!l.IsDeleted && l.ParentLayerId == under && string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase))
					return l.Index;

			var layer = new Layer { Name = name, ParentLayerId = under };

			if(like != null)
			{
				layer.Color               = like.Color;
				layer.PlotColor           = like.PlotColor;
				layer.PlotWeight          = like.PlotWeight;
				layer.LinetypeIndex       = like.LinetypeIndex;
				layer.RenderMaterialIndex = like.RenderMaterialIndex;
			}

			// Callers treat a negative index as failure.
			return doc.Layers.Add(layer);
		}
	}

	public sealed class ExtractLayerPage : SettingsPage
	{
		TextBox parent;
		Label example;

		public override string Title { get { return T("ExtractLayer 設定", "ExtractLayer Settings"); } }

		protected override Control Create()
		{
			parent  = Text(200);
			example = Note("");

			TableLayout t = Body();

			t.Rows.Add(new TableRow(Caption(T("親レイヤ", "Parent")), parent));
			t.Rows.Add(new TableRow(null, example));

			return t;
		}

		protected override void Fill()
		{
			parent.Text = ExtractLayerSettings.Current.Parent;
			Show();
		}

		protected override void Changed()
		{
			string p = (parent.Text ?? "").Trim();

			// Empty text is not saved, so the previous parent is kept.
			if(p.Length > 0)
			{
				ExtractLayerSettings s = ExtractLayerSettings.Current;
				s.Parent = p;
				s.Save();
			}

			Show();
		}

		void Show()
		{
			// The example reads the stored parent, not the box, so while the box is empty it still
			// shows the parent that is kept.
			example.Text = T("移動先: ", "objects go to ") + ExtractLayerSettings.Current.Parent + T("::<元のレイヤ>  (空欄なら変えません)", "::<their layer>  (left as it is while empty)");
		}

		protected override void Reset() { ExtractLayerSettings.Current.Reset(); }
	}
}
