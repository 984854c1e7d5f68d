using System;
using System.Linq;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

using Obvitix.Kit;

using L = Obvitix.Kit.Lang;

namespace Obvitix.Tools.Rhino
{
	// Facet : its settings, kept between runs.
	public sealed class FacetSettings
	{
		public const int    DefaultFaces = 60;
		public static readonly string[] Outputs = { "Polysurface", "Mesh" };

		const  string File = "facet";

		static FacetSettings current;

		public static FacetSettings Current
		{
			get
			{
				if(current != null) return current;

				FacetSettings s = Store.Load<FacetSettings>(File);
				// Stored values are clamped on load, so a hand-edited file cannot put an
				// out-of-range count or output in use.
				s.Clean();

				current = s;
				return s;
			}
		}

		// The number of panels : 4 at the least, 100000 at the most.
		public int Faces { get; set; } = DefaultFaces;

		// Index into Outputs : what the result is made of.
		public int Output { get; set; } = 0;

		public bool Keep { get; set; } = false;

		public void Clean()
		{
			// 0 becomes 4 and 250000 becomes 100000.
			Faces  = Math.Max(4, Math.Min(100000, Faces));
			// An index outside Outputs is clamped to the nearest end, so Outputs[Output] is always
			// in range.
			Output = Math.Max(0, Math.Min(Outputs.Length - 1, Output));
		}

		public void Save() { Store.Save(File, this); }

		// Back to the values built into the program, written down.
		public void Reset()
		{
			FacetSettings d = new FacetSettings();

			Faces  = d.Faces;
			Output = d.Output;
			Keep   = d.Keep;

			Save();
		}
	}
}
