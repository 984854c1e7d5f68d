namespace Obvitix.Tools
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    // --- Walk: pure camera math, never reaches into RhinoCommon ---
    // Single home for the angle/lens/turn conversions the first-person walk
    // leans on. Right-handed, Z-up, fwd=(cos p cos y, cos p sin y, sin p).
    // Pitch is clamped to [-89, 89] degrees.
    public static class WalkCore
    {
        // Pitch limit in degrees, both up and down.
        public const double MaxPitch = 89.0;

        // Field of view in degrees for a lens in mm on a 36 mm frame.
        public static double Fov(double lensMm)
        {
            // Half of the 36 mm frame width is 18 mm; a 36 mm lens gives 2*atan(0.5), about 53.1
            // degrees. The floor keeps a lens of zero or less from dividing by zero.
            return 2.0 * Math.Atan(18.0 / Math.Max(1e-6, lensMm)) * 180.0 / Math.PI;
        }
        // Inverse of Fov. The FOV is clamped first, so a degenerate value cannot
        // divide by zero.
        public static double Lens(double fovDeg)
        {
            // Clamping below 180 keeps tan finite and positive; a 90 degree FOV gives 18 / tan(45)
            // = 18 mm.
            double f = Math.Max(1e-6, Math.Min(179.9, fovDeg)) * Math.PI / 360.0;
            return 18.0 / Math.Tan(f);
        }

        // Clamp a pitch to +-MaxPitch.
        public static double ClampPitch(double pitchDeg)
        {
            return Math.Max(-MaxPitch, Math.Min(MaxPitch, pitchDeg));
        }

        // Camera azimuth in degrees for a direction; 0 for a zero vector.
        public static double Yaw(double dx, double dy)
        {
            if (dx == 0 && dy == 0) return 0; // atan2(0,0)=0
            return Math.Atan2(dy, dx) * 180.0 / Math.PI;
        }
        public static double Pitch(double dx, double dy, double dz)
        {
            double h = Math.Sqrt(dx * dx + dy * dy);
            // Straight up or down gives h = 0 but still yields ±90 before clamping to ±89.
            if (h == 0 && dz == 0) return 0; // atan2(0,0)=0
            return ClampPitch(Math.Atan2(dz, h) * 180.0 / Math.PI);
        }

        // Unclamped forward direction for a yaw/pitch.
        public static (double X, double Y, double Z) Dir(double yawDeg, double pitchDeg)
        {
            double y = yawDeg * Math.PI / 180.0, p = pitchDeg * Math.PI / 180.0;
            return (Math.Cos(p) * Math.Cos(y), Math.Cos(p) * Math.Sin(y), Math.Sin(p));
        }

        // Camera up for a yaw/pitch: x=-sin(p)cos(y), y=-sin(p)sin(y), z=cos(p),
        // orthonormal to the forward direction f=(cp cy, cp sy, sp).
        public static (double X, double Y, double Z) Up(double yawDeg, double pitchDeg)
        {
            double y = yawDeg * Math.PI / 180.0, p = pitchDeg * Math.PI / 180.0;
            return (-Math.Sin(p) * Math.Cos(y), -Math.Sin(p) * Math.Sin(y), Math.Cos(p));
        }

        // One move off a gaze. With fly the forward part follows the full gaze and
        // `up` is added; without it the move stays level. Strafe goes to the right.
        // The sum is scaled to `dist` once its length exceeds 1.
        public static (double X, double Y, double Z) Step(double yawDeg, double pitchDeg,
            double forward, double strafe, double up, bool fly, double dist)
        {
            double y = yawDeg * Math.PI / 180.0;
            double tx, ty, tz;
            if (fly) { var d = Dir(yawDeg, pitchDeg); tx = d.X; ty = d.Y; tz = d.Z; }
            else { tx = Math.Cos(y); ty = Math.Sin(y); tz = 0; }
            // Right is the level gaze turned by -90 degrees: at yaw 0 it is (0, -1).
            double rx = Math.Sin(y), ry = -Math.Cos(y); // strafe = cross(level-gaze, z-up)
            double sx = forward * tx + strafe * rx, sy = forward * ty + strafe * ry;
            double sz = forward * tz + (fly ? up : 0);
            double m = Math.Sqrt(sx * sx + sy * sy + sz * sz);
            if (m < 1e-12) return (0, 0, 0);
            // A move shorter than 1 scales to dist times its length, so analogue input keeps
            // partial speed. Forward plus strafe together reach length √2 and are scaled back to
            // dist.
            double s = dist / Math.Max(1, m);
            return (sx * s, sy * s, sz * s);
        }

        // --- walk underfoot: the topmost hit within the step window ---
        // Takes the topmost hit up to ground+stepUp, so an eye under a deck's
        // soffit stands on the deck rather than dropping through it. NaN hits are
        // ignored; baseZ when no hit qualifies.
        public static double Ground(double ground, IEnumerable<double> hits, double baseZ, double stepUp)
        {
            double ceil = ground + Math.Max(0, stepUp);
            double best = double.NegativeInfinity;
            if (hits != null)
                foreach (double z in hits)
                    if (!double.IsNaN(z) && z <= ceil + 1e-9 && z > best)
                        best = z;
            return double.IsNegativeInfinity(best) ? baseZ : best;
        }

        // Prime focal lengths in mm, ascending. LensStep moves `notches` primes up
        // or down from `lens`, clamped to the list.
        public static readonly double[] Primes = { 12, 14, 16, 18, 20, 24, 28, 35, 40, 50, 60, 70, 85, 100, 120, 135, 150, 200 };
        public static double LensStep(double lens, int notches)
        {
            if (notches == 0) return lens;
            int n = Primes.Length; int i;
            if (notches > 0)
            {
                // i ends on the first prime strictly above lens, so a lens between primes steps to
                // the next one up; at 50 one notch gives 60.
                for (i = 0; i < n && Primes[i] <= lens + 1e-6; i++) { }
                i += notches - 1; // notches==1 is the very next prime
            }
            else
            {
                // Going down, i ends on the first prime strictly below lens; at 50, -1 gives 40.
                for (i = n - 1; i >= 0 && Primes[i] >= lens - 1e-6; i--) { }
                i += notches + 1; // notches==-1 is the very next prime down
            }
            // Going past either end stops at 12 or 200.
            return Primes[Math.Max(0, Math.Min(n - 1, i))];
        }

        // Next unused "{stem} NN" number, two digits, invariant.
        public static string NextViewName(IEnumerable<string> names, string stem)
        {
            int max = 0;
            if (names != null)
            {
                foreach (string nm in names)
                {
                    // A name must hold at least one character after "stem ". stem must not be
                    // null.
                    if (nm == null || nm.Length <= stem.Length + 1) continue;
                    if (!nm.StartsWith(stem + " ", StringComparison.OrdinalIgnoreCase)) continue;
                    int n;
                    // NumberStyles.None rejects signs and spaces, so "View -3" or "View  4" never
                    // counts.
                    if (int.TryParse(nm.Substring(stem.Length + 1), NumberStyles.None, CultureInfo.InvariantCulture, out n) && n > max) max = n;
                }
            }
            // Numbers above 99 print with more digits: 100 stays "100".
            return stem + " " + (max + 1).ToString("00", CultureInfo.InvariantCulture);
        }
    }
}
