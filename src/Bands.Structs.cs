/*
 * Holds small data carriers and sampling helpers for the Bands drawing code. The plain structs
 * bundle a graphics target, colours, palettes and geometry so they can be passed between drawing
 * routines. The relief and dome classes compute surface heights and project them through a view's
 * P method into screen points. ShufflePicture.Draw renders a before/after diagram of five marks
 * reordered by a seeded shuffle.
 */
using System;
using System.Linq;
using System.Text.Json;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using RGeo = Rhino.Geometry;
namespace Obvitix.Tools.Rhino
{
	internal static partial class Bands {
		struct ew {
			public Graphics g;
		}
		struct et {
			public float s;
			public PointF b;
			public PointF a;
		}
		struct ViewPen {
			public Ck.View v;
			public Graphics g;
			public Color c;
			public bool dashed;
		}
		struct ArrowFrame {
			public PointF t0;
			public float ux;
			public float nx;
			public float uy;
			public float ny;
		}
		struct SliceCut {
			public float cx;
			public float gap;
		}
		struct FootprintShape {
			public bool sq;
		}
		sealed class ReliefGrid {
			public double[] t;
			public double Hm;
			/// <summary>
			/// The grid is row-major with 25 samples per row, so i=3, j=2 reads t[53]. NaN samples
			/// yield 0; other samples are scaled by Hm.
			/// </summary>
			internal double HeightAt(int i, int j) {
				double h = t[j * 25 + i];
				if (!double.IsNaN(h)) {
					return h * Hm;
				}
				return 0d;
			}
		}
		sealed class ReliefGridView {
			public Ck.View v;
			public ReliefGrid grid;
		}
		sealed class ReliefRow {
			public int j;
			public ReliefGridView outer;
			internal PointF RowPoint(int i) {
				// Column index 0..24 maps onto x 0..10, so i=24 gives x=10. Row j advances y by
				// 6/14 per step.
				return outer.v.P(i * 10d / 24d, j * 6d / 14d, outer.grid.HeightAt(i, j));
			}
		}
		sealed class ReliefColumn {
			public int i;
			public ReliefGridView outer;
			internal PointF ColumnPoint(int j) {
				return outer.v.P(i * 10d / 24d, j * 6d / 14d, outer.grid.HeightAt(i, j));
			}
		}
		sealed class DomeSection {
			public double xm;
			public double y;
			public double ym;
			public double x2;
			public DomeView surface;
			internal PointF AlongX(int i) {
				// i=0 gives -xm, i=12 gives 0 and i=24 gives +xm.
				double x = -xm + 2d * xm * i / 24d;
				return surface.v.P(x, y, surface.dome.Height(x, y));
			}
			internal PointF AlongY(int i) {
				double yy = -ym + 2d * ym * i / 24d;
				return surface.v.P(x2, yy, surface.dome.Height(x2, yy));
			}
		}
		sealed class DomeView {
			public Ck.View v;
			public Dome dome;
		}
		sealed class Dome {
			public double ra;
			public double rb;
			public double H;
			internal double Height(double x, double y) {
				// q is positive inside the ellipse with semi-axes ra and rb. On or outside the rim
				// the height is 0, while the centre gives exactly H.
				double q = 1d - x * x / (ra * ra) - y * y / (rb * rb);
				if (!(q <= 0d)) {
					return H * Math.Pow(q, 0.6);
				}
				return 0d;
			}
			internal RGeo.Point3d RimPoint(int i) {
				// The angle is i·π/24, so i from 0 to 24 sweeps half the rim, from (ra,0) to
				// (-ra,0).
				return new RGeo.Point3d(ra * Math.Cos(i * Math.PI / 24d), rb * Math.Sin(i * Math.PI / 24d), 0d);
			}
		}
		struct MarkAxisState {
			public int dash;
		}
		struct MarkArrowState {
			public MarkArrowSettings s;
		}
		struct SelLengthState {
			public SelLengthSettings s;
			public double z;
			public double tol;
		}
		struct LineContext {
			public RectangleF A;
			public Graphics g;
			public Palette p;
		}
		struct fa {
			public double t;
		}
		struct fv {
			public Graphics g;
			public Palette p;
		}
		sealed partial class ShufflePicture {
			internal void Draw() {
				int seed = ShuffleSettings.Current.FixedSeed;
				RectangleF before, after;
				Ck.Halves(g, r, p, T("N 個のオブジェクト", "N objects"), T("場所をランダムに入れ替え", "places traded at random"), out before, out after);
				int[] order = Enumerable.Range(0, 5).ToArray();
				// A seed of 0 falls back to a constant seed, so the picture stays stable; the "?"
				// caption below flags this case.
				Random rng = new Random(seed == 0 ? 20261005 : seed);
				// This is a Fisher–Yates pass from the last index down, with m in 0..k, so order
				// stays a permutation of 0..4.
				for (int k = 4; k > 0; k--) {
					int m = rng.Next(k + 1);
					int tmp = order[k];
					order[k] = order[m];
					order[m] = tmp;
				}
				for (int k = 0; k < 5; k++) {
					float x = 0.1f + 0.2f * k;
					float y = k % 2 == 0 ? 0.35f : 0.65f;
					DrawMark(Pt(before, x, y), k, Ink(p), 1.3f);
					// Marks whose kind changed slot are drawn in the accent colour.
					DrawMark(Pt(after, x, y), order[k], order[k] == k ? Ink(p) : Ac, 1.3f);
				}
				if (seed == 0) {
					Ck.Caption(g, Fa(p), "?", Pt(after, 0.97f, 0.05f), 1f, null);
				}
			}
			internal void DrawMark(PointF c, int kind, Color col, float w) {
				// Kind 4 is a ring. Kinds 0..3 pass kind+3, that is 3..6, to ZNgon.
				if (kind == 4) {
					Ck.Ring(g, col, w, c, 7f, -1f, false);
					return;
				}
				Ck.Poly(g, col, w, ZNgon(c, 8f, kind + 3, -Math.PI / 2), true, false);
			}
		}
		struct RippleState {
			public double gr;
			public double wsum;
			public PointF cb;
			public float hw;
			public float hh;
			public RippleSettings s;
			public int n;
		}
	}
}
