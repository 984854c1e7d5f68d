using System;
using Kit = Obvitix.Kit.Lang;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;

namespace Obvitix.Tools.Rhino
{
    /// <summary>The Shadow command's settings: the ground, the sun's altitude and its
    /// bearing.</summary>
    public sealed class ShadowSettings
    {
        const string File = "shadow";
        public const double MinAltitude = 5;
        static ShadowSettings current;

        /// <summary>The ground the shadow falls on. 0=bottom of the mass, 1=0m plane.</summary>
        public int Ground { get; set; }

        /// <summary>The sun's altitude in degrees, kept between 5 and 90.</summary>
        public double Altitude { get; set; } = 90;

        /// <summary>The sun's bearing in degrees, kept between 0 and 360.</summary>
        public double Azimuth { get; set; } = 135;

        /// <summary>True hatches the shadow instead of filling it.</summary>
        public bool Hatch { get; set; }

        /// <summary>The north bearing the azimuth is measured against.</summary>
        public double North { get; set; }

        /// <summary>The bearing relative to north, wrapped to the compass range.</summary>
        public static double World(double azimuth, double north)
        {
            return CompassDial.Wrap(azimuth - north);
        }

        /// <summary>The document's north as a compass bearing, or null when the document
        /// cannot say.</summary>
        public static double? DocNorth(RhinoDoc doc)
        {
            try
            {
                if (doc == null) return null;
                var n = doc.EarthAnchorPoint.ModelNorth;
                n.Z = 0;   // north is a direction on the ground; azimuth has no elevation
                // A north with no ground component cannot be unitized and gives no bearing.
                if (!n.Unitize()) return null;
                // Atan2(-X, Y) gives 0 for north along +Y and 90 when it points along -X, rounded
                // to 6 places so small float noise does not spread.
                return Math.Round(CompassDial.Wrap(Math.Atan2(-n.X, n.Y) * 180 / Math.PI), 6);
            }
            catch (Exception) { return null; }
        }

        public static ShadowSettings Current
        {
            get
            {
                if (current != null) return current;
                // Clean runs before caching, so loaded values are in range from the first use.
                var s = Store.Load<ShadowSettings>(File);
                s.Clean();
                current = s;
                return s;
            }
        }

        /// <summary>Pulls imported values into the settings' working ranges, wrapping
        /// the compass direction and clamping the rest.</summary>
        public void Clean()
        {
            // Ground is clamped to an index of Grounds, so adding or removing an entry changes the
            // range.
            Ground = Math.Max(0, Math.Min(Grounds.Length - 1, Ground));
            // Altitude stays between MinAltitude and 90, after Store.Finite has handled non-finite
            // values.
            Altitude = Math.Max(MinAltitude, Math.Min(90, Store.Finite(Altitude)));
            // The remainder keeps the sign, so -30 gives -30 and the next line turns it into 330;
            // 360 becomes 0.
            Azimuth = Store.Finite(Azimuth) % 360;
            if (Azimuth < 0) Azimuth += 360;
            North = CompassDial.Wrap(Store.Finite(North));
        }

        /// <summary>Saves the settings so the next run reuses them until edited.</summary>
        public void Save() { Store.Save(File, this); }

        /// <summary>Returns every setting to its default and saves it.</summary>
        public void Reset()
        {
            var d = new ShadowSettings();
            Ground = d.Ground;
            Altitude = d.Altitude;
            Azimuth = d.Azimuth;
            North = d.North;
            Hatch = d.Hatch;
            Save();
        }

        public static readonly string[] Grounds =
        {
            "Bottom",     // lowest point of the mass
            "Zero", // the 0 m plane
        };
    }
}
