/*
 * Holds MarkFrame's settings as one shared instance, which Current loads from its file on first
 * use, cleans and then caches for every later call.
 */
using Obvitix.Tools.Rhino;

namespace Obvitix.Tools.Rhino
{
    /// MarkFrame's settings: the shape, the offset, and whether each object gets its own.
    public sealed class MarkFrameSettings : MarkSettings
    {
        public static readonly string[] Shapes = { "Box", "Ring", "Corner" };

        public int    Shape    { get; set; } = 1;
        public double Offset   { get; set; }
        public bool   Each     { get; set; }

        private static readonly string File = MarkKit.File("MarkFrame");
        private static MarkFrameSettings current;

        public static MarkFrameSettings Current
        {
            get
            {
                if (current != null) return current;
                MarkFrameSettings set = Store.Load<MarkFrameSettings>(File);
                set.Clean();
                return current = set;
            }
        }

        public override void Clean()
        {
            base.Clean();
            // Clamps Shape into the range of Shapes, so 5 becomes 2 and -1 becomes 0, and Offset
            // always ends non-negative.
            Shape  = System.Math.Max(0, System.Math.Min(Shapes.Length - 1, Shape));
            Offset = System.Math.Abs(Store.Finite(Offset));
        }

        public override void Save() => Store.Save(File, this);

        public override void Reset()
        {
            // A fresh instance supplies the defaults, with Shape 1 among them, and Reset saves at
            // once so the file holds the defaults too.
            var def = new MarkFrameSettings();
            CopyShared(def);
            Shape = def.Shape;
            Offset = def.Offset;
            Each = def.Each;
            Save();
        }
    }
}
