/*
 * Holds the stored values for cloud marks, following the same pattern as the other settings
 * classes. The values load once from their file into a shared Current instance. Clean clamps Shape
 * to an index into Shapes and makes Bump and Offset non-negative. Reset restores the defaults and
 * saves them.
 */
using Rhino.Geometry;

namespace Obvitix.Tools.Rhino
{
    /// <summary>雲マーク用の保存値</summary>
    public sealed class MarkCloudSettings : MarkSettings
    {
        private static MarkCloudSettings current;

        public int Shape { get; set; }
        public double Bump { get; set; }
        public double Offset { get; set; }

        public static readonly string[] Shapes = { "Box", "Ring" };
        private static readonly string File = MarkKit.File("MarkCloud");
        public static MarkCloudSettings Current
        {
            get
            {
                // Returns the cached instance, so every caller shares one object and edits persist
                // only through Save.
                if (current != null) return current;
                var loaded = Store.Load<MarkCloudSettings>(File);
                loaded.Clean();
                current = loaded;
                return loaded;
            }
        }

        public override void Clean()
        {
            base.Clean();
            // Example: a Shape of 5 becomes 1 (Ring), and a Shape of -1 becomes 0 (Box).
            Shape = System.Math.Max(0, System.Math.Min(Shapes.Length - 1, Shape));
            Bump = System.Math.Abs(Store.Finite(Bump));
            Offset = System.Math.Abs(Store.Finite(Offset));
        }

        public override void Save() { Store.Save(File, this); }

        public override void Reset()
        {
            var init = new MarkCloudSettings();
            CopyShared(init);
            // The defaults are all zero: Shape Box, Bump 0, Offset 0.
            Shape = init.Shape; Bump = init.Bump; Offset = init.Offset;
            Save();
        }
    }
}
