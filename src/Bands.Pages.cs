/*
 * Holds the lookup data for a set of small drawings, each tagged with a page id. The three tables
 * pair each id with a callback that draws into a Graphics within a RectangleF using a Palette. The
 * swatch arrays and the point list are fixed inputs for drawing code. ConnectorLine draws one line
 * between two coordinate pairs resolved through its context, and WavyHeight is a smooth height
 * function.
 */
using System;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Rhino.UI;

namespace Obvitix.Tools.Rhino
{
  internal static partial class Bands
  {
    /// <summary>
    /// Each entry ties a page id string to the method that draws it, so adding a page means adding
    /// one pair here and writing a method with the matching signature.
    /// </summary>
    private static readonly (string Id, Action<Graphics, RectangleF, Palette> Draw)[] PartA =
    {
      ("LiftPage", Lift), ("MovePage", Move), ("ClonePage", Clone), ("FitPage", Fit),
      ("ShufflePage", Shuffle), ("SprinklePage", Sprinkle), ("RootPage", Root),
      ("FaceToPage", FaceTo), ("SpinPage", Spin), ("RandomSpinPage", RandomSpin),
      ("RandomScalePage", RandomScale), ("RandomOffsetPage", RandomZ),
      ("SiftPage", Sift), ("BowPage", Bow), ("SlicePage", Slice), ("SlopePage", Slope),
      ("GradePage", Grade), ("LayerSortPage", LayerSort), ("SightPage", Sight),
      ("LeakPage", Leak), ("HullPage", Hull), ("ThreadPage", Thread),
      ("RipplePage", Ripple),
      ("ChipPage", Chip), ("PressPage", Press), ("ErasePage", Erase),
      ("SelSameNamePage", Kin), ("SelLengthPage", Alike),
      ("ChopPage", Chop), ("StringPage", StringA), ("LadderPage", Ladder),
      ("CascadePage", Cascade), ("VoxelPage", Voxel)
    };

    /// <summary>
    /// Second id-to-drawer table, built the same way as PartA; these drawer names carry a B prefix.
    /// </summary>
    private static readonly (string Id, Action<Graphics, RectangleF, Palette> Draw)[] PartB =
    {
      ("StripPage", BStrip), ("BarPage", BBar), ("TransectPage", BTransect), ("BristlePage", BBristle),
      ("PlotPage", BPlot), ("DyePage", BDye), ("OutwardPage", BOutward), ("ClumpPage", BClump), ("TracePage", BTrace),
      ("PixelPage", BPixel), ("CenterPointPage", BPin), ("DoublesPage", BDoubles),
      ("SelInViewPage", BOnscreen), ("SelPrintColorPage", BSelInk), ("SelFaceSidesPage", BSides),
      ("SelInvertOnLayerPage", BOthers), ("SeamPage", BSeam),
      ("FlarePage", BFlare), ("GatherPage", BGather), ("PuffPage", BPuff),
      ("HomePage", BHome), ("NumberPage", BNumber), ("DotBoxPage", BDotBox),
      ("DotLengthPage", BDotLength), ("DotDistancePage", BDotDistance), ("DotAnglePage", BDotAngle),
      ("DotAreaPage", BDotArea), ("DotVolumePage", BDotVolume),
      ("MarkFramePage", BMarkFrame), ("MarkCloudPage", BMarkCloud), ("MarkArrowPage", BMarkArrow),
      ("MarkAxisPage", BMarkAxis), ("MarkSymbolPage", BMarkSymbol),
      ("RoundPage", BRound), ("LinkPage", BLink), ("BlobPage", BBlobMelt), ("FadePage", BFade)
    };

    /// <summary>
    /// Seven fully opaque colours, as every entry passes 0xff as the fourth argument to FromArgb.
    /// </summary>
    private static readonly Color[] SwB =
    {
      Color.FromArgb(0xE7, 0x6F, 0x51, 0xff), Color.FromArgb(0x2A, 0x9D, 0x8F, 0xff), Color.FromArgb(0xE9, 0xC4, 0x6A, 0xff),
      Color.FromArgb(0x7C, 0x62, 0xC8, 0xff), Color.FromArgb(0xF4, 0xA2, 0x61, 0xff), Color.FromArgb(0x50, 0xA0, 0xDC, 0xff),
      Color.FromArgb(0xC8, 0x50, 0x8C, 0xff)
    };

    /// <summary>
    /// Eleven fixed (x, y) pairs, each coordinate between 0.05 and 0.95, so they read as fractions
    /// rather than absolute positions.
    /// </summary>
    private static readonly (float x, float y)[] LinkPtsB =
    {
      (0.05f,0.20f),(0.20f,0.55f),(0.12f,0.90f),(0.33f,0.15f),(0.40f,0.75f),
      (0.52f,0.40f),(0.62f,0.90f),(0.70f,0.12f),(0.78f,0.55f),(0.95f,0.30f),(0.92f,0.85f)
    };

    /// <summary>
    /// Third id-to-drawer table, whose drawer names carry a C prefix.
    /// </summary>
    private static readonly (string Id, Action<Graphics, RectangleF, Palette> Draw)[] PartC =
    {
      ("TilePage", CTile), ("ReachPage", CReach), ("ClingPage", CCling), ("ReliefPage", CRelief),
      ("PairPage", CPair), ("DraftPage", CDraft), ("ScrubPage", CScrub), ("FocusPage", CFocus),
      ("TwinPage", CTwin), ("RibPage", CRib), ("CastPage", CCast), ("VoidPage", CVoid),
      ("HollowPage", CHollow), ("ShadowPage", CShadow), ("PunchPage", CPunch), ("ShatterPage", CShatter),
      ("FacetPage", CFacet), ("StackPage", CStack), ("HangPage", CHang), ("PackPage", CPack),
      ("RankPage", CRank), ("WavePage", CWave), ("ShavePage", CShave), ("SpinePage", CSpine), ("FoldPage", CFold),
      ("SelNearPage", CSelNear), ("WeavePage", CWeave), ("LegendPage", CLegend), ("ScaleBarPage", CScaleBar),
      ("ProbePage", CProbe), ("GapPage", CGap), ("WeighPage", CWeigh), ("KinkPage", CKink), ("BalancePage", CBalance), ("VeilPage", CVeil),
      ("TopplePage", CTopple), ("SnugPage", CSnug), ("ReskinPage", CReskin), ("InscribePage", CInscribe), ("KnitPage", CKnit),
      ("FingerPage", CFinger), ("OverkillPage", COverkill), ("SelSimilarPage", CSelSimilar)
    };

    /// <summary>
    /// Four fully opaque colours, all with 0xff in the alpha position.
    /// </summary>
    private static readonly Color[] CSwatch =
    {
      Color.FromArgb(0xD6, 0x54, 0x40, 0xff), Color.FromArgb(0x48, 0x9E, 0x5C, 0xff), Color.FromArgb(0x40, 0x78, 0xD6, 0xff), Color.FromArgb(0xE2, 0xA8, 0x30, 0xff)
    };

    /// <summary>
    /// The dy parameter gets its default of 0 through attributes because C# does not allow an
    /// ordinary default value on a parameter that comes before the required ref parameter ctx.
    /// </summary>
    private static void ConnectorLine(float u0, float v0, float u1, float v1, [Optional, DefaultParameterValue(0f)] float dy, ref LineContext ctx)
    {
      // Each coordinate pair is resolved with the same ctx.A, so both ends are placed in the same
      // frame.
      PointF p0 = Pt(ctx.A, u0, v0), p1 = Pt(ctx.A, u1, v1);
      // Adding dy to both Y values shifts the whole line up or down by the same amount without
      // changing its slope or length.
      L(ctx.g, ctx.p, new PointF(p0.X, p0.Y + dy), new PointF(p1.X, p1.Y + dy));
    }

    /// <summary>
    /// The output lies between -0.4 and 0.4; for example, at (0, 0) it gives 0.25·0 + 0.15·1 =
    /// 0.15. The wave along x repeats about every 4.83 units and the wave along y about every 2.51
    /// units.
    /// </summary>
    internal static double WavyHeight(double x, double y) => 0.25 * Math.Sin(x * 1.3) + 0.15 * Math.Cos(y * 2.5);
  }
}
