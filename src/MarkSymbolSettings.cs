using System;

using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    /// <summary>The MarkSymbol settings, saved in a file of their own: <see cref="Shape"/> (an index into <see cref="Shapes"/>), <see cref="Size"/>,
    /// the shape's own <see cref="Scale"/>, <see cref="Fill"/>, where marks go (<see cref="At"/>) and how they face (<see cref="Face"/>);
    /// the cross-tool values live on <see cref="MarkSettings"/>.</summary>
    public sealed class MarkSymbolSettings : MarkSettings
    {
        public int Shape { get; set; }
        /// <summary>The shape's own scale, beside Size: 1 by default, kept within <see cref="ScaleMin"/>..<see cref="ScaleMax"/>.</summary>
        public double Scale { get; set; } = 1;
        public double Size { get; set; }
        public bool Fill { get; set; } = true;
        public int At { get; set; }
        public int Face { get; set; }

        public static MarkSymbolSettings Current
        {
            get
            {
                if (current != null)
                    return current;
                // The settings load from the file once and are cleaned before first use. Later
                // calls return the same cached object.
                var cur = Store.Load<MarkSymbolSettings>(File);
                cur.Clean();
                return current = cur;
            }
        }

        /// <summary>Keeps the indices real and every value sane.</summary>
        public override void Clean()
        {
            base.Clean();
            // A stored index is clamped into the Shapes list, so a saved value past the end
            // becomes the last shape.
            Shape = Math.Max(0, Math.Min(Shapes.Length - 1, Shape));
            // NaN and infinity are replaced through Store.Finite, and a negative size is flipped
            // to positive. A size of 0 is kept as it is.
            Size = Math.Abs(Store.Finite(Size));
            double sc = Store.Finite(Scale);
            // A scale of zero or below goes back to 1 instead of being clamped up to ScaleMin. For
            // example, -2 becomes 1, 0.1 becomes 0.25 and 9 becomes 4.
            Scale = sc <= 0 ? 1 : Math.Max(ScaleMin, Math.Min(ScaleMax, sc));
            At = Math.Max(0, Math.Min(Ats.Length - 1, At));
            Face = Math.Max(0, Math.Min(Faces.Length - 1, Face));
        }

        public override void Save() => Store.Save(File, this);

        public override void Reset()
        {
            var f = new MarkSymbolSettings();
            CopyShared(f);
            // Reset copies the default values into this instance instead of replacing it, so the
            // cached Current stays the object everyone holds.
            Shape = f.Shape; Size = f.Size; Scale = f.Scale; Fill = f.Fill; At = f.At; Face = f.Face;
            Save();
        }

        /// <summary>The built-in shapes.</summary>
        public static readonly string[] Shapes = { "Circle", "Square", "Diamond", "Triangle", "Play", "Star", "Cross", "X" };
        public static readonly string[] Ats = { "Center", "Ends" };
        public static readonly string[] Faces = { "Flat", "View" };
        /// <summary>The bounds of the shape's own scale.</summary>
        public const double ScaleMin = 0.25, ScaleMax = 4.0;
        private static readonly string File = MarkKit.File("MarkSymbol");
        private static MarkSymbolSettings current;
    }
}
