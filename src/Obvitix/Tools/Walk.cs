namespace Obvitix.Tools
{
    using System;
    using System.Collections.Generic;

    // One vertical ray hit: height, normal Z, the part it belongs to and whether
    // that part is a closed solid.
    public struct WalkHit
    {
        public double Z;
        public double Nz;
        public int Part;
        public bool Closed;

        public WalkHit(double z, double nz, int part, bool closed)
        {
            Z = z;
            Nz = nz;
            Part = part;
            Closed = closed;
        }
    }

    // Step, body and slope limits of the walker, in model units.
    public sealed class WalkRules
    {
        public double StepUp;
        public double StepDown;
        public double Body;
        public double Radius;
        public double Foot;
        public double MinNz = 0.5;

        // Height tolerance: a thousandth of the step.
        public double Tol
        {
            // The floor keeps the tolerance above zero when StepUp is zero.
            get { return 0.001 * Math.Max(StepUp, 1e-9); }
        }

        // Proportions for an eye height.
        public static WalkRules ForEye(double eye)
        {
            // With eye 1.7 this gives a step of about 0.39, a radius of 0.20 and a foot offset of
            // 0.085.
            return new WalkRules { StepUp = 0.23 * eye, StepDown = 0.23 * eye, Body = eye, Radius = 0.12 * eye, Foot = 0.05 * eye };
        }
    }

    // WALK KERNEL - pure C#, never reaches into RhinoCommon. Every query goes
    // through an IWalkWorld for its ray casts.
    public static class WalkMove
    {
        // MinNz 0.5 is a 60 degree slope limit.
        public enum Stand
        {
            Ok,
            NoGround,
            Blocked,
        }

        public static bool Walkable(WalkHit h, double minNz)
        {
            // An open contact counts by slope magnitude, so a single-sided floor
            // seen from below still walks. A closed contact stays oriented so the
            // inside of a hollow mass can never walk.
            if (!h.Closed) return Math.Abs(h.Nz) >= minNz;
            return h.Nz >= minNz;
        }

        // Highest walkable hit at or below `top`. NaN when none, so callers
        // say what they mean.
        public static double Highest(List<WalkHit> hits, double top, double minNz)
        {
            double best = double.NaN;
            foreach (var h in hits)
                if (!double.IsNaN(h.Z) && h.Z <= top && Walkable(h, minNz) && !(h.Z <= best))
                    best = h.Z;
            return best;
        }
        // One ground read with the step rules: the highest walkable hit up to one
        // step above g, NaN when none or when it lies more than one step below g.
        public static double GroundAt(List<WalkHit> hits, double g, WalkRules r)
        {
            double pick = Highest(hits, g + r.StepUp + r.Tol, r.MinNz);
            // The negated comparison also turns a NaN pick into NaN.
            return double.IsNaN(pick) || !(pick >= g - r.StepDown - r.Tol) ? double.NaN : pick;
        }

        // Clear when no hit lies in the body band above G and the point is not
        // inside a closed part (an odd count of that part's hits at or below G).
        public static bool ColumnClear(List<WalkHit> hits, double G, WalkRules r)
        {
            // Hits within Tol of the ground are the floor itself and do not block.
            double lo = G + r.Tol, hi = G + r.Body;
            Dictionary<int, int> inside = null;
            foreach (var h in hits)
            {
                if (h.Z > lo && h.Z <= hi) return false;
                // Counting crossings per closed part tells whether G lies inside that solid: an
                // odd count means inside.
                if (h.Closed && h.Z <= lo) { inside = inside ?? new Dictionary<int, int>(); int k; inside.TryGetValue(h.Part, out k); inside[h.Part] = k + 1; }
            }
            if (inside != null)
                foreach (int c in inside.Values)
                    if ((c & 1) == 1) return false;
            return true;
        }

        // Eight unit directions, 45 degrees apart, as x,y pairs.
        static double[] BuildRing()
        {
            var ring = new double[16];
            for (int i = 0; i < 8; i++)
            {
                ring[2 * i] = Math.Cos(i * Math.PI / 4.0);
                ring[2 * i + 1] = Math.Sin(i * Math.PI / 4.0);
            }
            return ring;
        }

        static readonly double[] Ring = BuildRing();

        // Side turns tried when the straight step fails, in degrees, both sides.
        static readonly double[] Turns = { 30, 50, 70 };

        // Ground and headroom at a point. When the centre finds no ground, the
        // highest ground under a ring of foot samples counts instead.
        public static Stand StandAt(IWalkWorld w, WalkRules r, double x, double y, double g, List<WalkHit> buf, out double G)
        {
            buf.Clear();
            w.Vertical(x, y, buf);
            G = GroundAt(buf, g, r);
            // A point over a gap or an edge can still stand if any foot sample finds ground. buf
            // keeps the centre hits, so headroom is still checked at the centre.
            if (double.IsNaN(G) && r.Foot > 0)
            {
                List<WalkHit> feet = new List<WalkHit>();
                for (int i = 0; i < 8; i++)
                {
                    feet.Clear();
                    w.Vertical(x + r.Foot * Ring[2 * i], y + r.Foot * Ring[2 * i + 1], feet);
                    double rg = GroundAt(feet, g, r);
                    if (!double.IsNaN(rg) && (double.IsNaN(G) || rg > G)) G = rg;
                }
            }
            if (double.IsNaN(G)) return Stand.NoGround;
            return ColumnClear(buf, G, r) ? Stand.Ok : Stand.Blocked;
        }

        // True when nothing is crossed on the way: a centre ray reaching one
        // radius past the target and two side rays from the target at +-60
        // degrees, cast at step height and, when the body is taller, again at
        // body height.
        public static bool Free(IWalkWorld w, WalkRules r, double x0, double y0, double x1, double y1, double baseZ)
        {
            double dx = x1 - x0, dy = y1 - y0, len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-12) return true;
            double tx = dx / len, ty = dy / len, R = r.Radius;
            // These rotate the heading by ±60 degrees, with 0.866… being sin 60°; the side rays
            // end one radius from the target.
            double lx1 = x1 + (tx * 0.5 - ty * 0.8660254037844386) * R, ly1 = y1 + (tx * 0.8660254037844386 + ty * 0.5) * R;
            double rx1 = x1 + (tx * 0.5 + ty * 0.8660254037844386) * R, ry1 = y1 + (-tx * 0.8660254037844386 + ty * 0.5) * R;
            double stepUp = r.StepUp + r.Tol;
            double bodyUp = r.Body;
            for (int bandPass = 0; bandPass < 2; bandPass++)
            {
                // The first band uses step height so a kerb you can step onto is not counted as a
                // wall.
                double h = baseZ + (bandPass == 0 ? Math.Min(stepUp, bodyUp) : bodyUp);
                if (w.Crosses(x0, y0, x1 + tx * R, y1 + ty * R, h) || w.Crosses(x1, y1, lx1, ly1, h) || w.Crosses(x1, y1, rx1, ry1, h))
                    return false;
                // When the body is no taller than a step, the second band would repeat the first.
                if (bodyUp <= stepUp) break;
            }
            return true;
        }

        // One candidate move: stand on it, and keep it only if the way there is
        // free. buf lets Step reuse one allocation across its candidates.
        static bool Try(IWalkWorld w, WalkRules r, double x, double y, double g, double nx, double ny, bool stuck, List<WalkHit> buf, out double G)
        {
            Stand s = StandAt(w, r, nx, ny, g, buf, out G);
            if (s == Stand.NoGround) return false;
            // When stuck, a target with ground is accepted without checking headroom or the path,
            // so the walker can leave a spot where it cannot stand.
            if (stuck) return true;
            // The path is cast from the higher of the old and new ground so a step up is not read
            // as a wall.
            return s == Stand.Ok && Free(w, r, x, y, nx, ny, Math.Max(g, G));
        }

        // Move one step by (dx,dy). Returns 0 for the straight step, 1 for a
        // turned step, -1 when no move was made.
        public static int Step(IWalkWorld w, WalkRules r, ref double x, ref double y, ref double g, double dx, double dy)
        {
            if (dx * dx + dy * dy < 1e-24) return -1;
            List<WalkHit> buf = new List<WalkHit>();
            double G;
            if (Try(w, r, x, y, g, x + dx, y + dy, false, buf, out G)) { x += dx; y += dy; g = G; return 0; }
            // Slide along whatever is ahead: turn by each angle, both sides. When
            // both sides are open the obstacle is met head-on and no move is made.
            foreach (double deg in Turns)
            {
                double a = deg * Math.PI / 180.0, ca = Math.Cos(a), sa = Math.Sin(a);
                // Each turned step is the move rotated by deg and scaled by cos(deg), its
                // projection along a wall, so a 70° slide covers only about a third of the
                // distance.
                double lx = (dx * ca - dy * sa) * ca, ly = (dx * sa + dy * ca) * ca;
                double rx = (dx * ca + dy * sa) * ca, ry = (-dx * sa + dy * ca) * ca;
                bool left = Try(w, r, x, y, g, x + lx, y + ly, false, buf, out double gl);
                bool right = Try(w, r, x, y, g, x + rx, y + ry, false, buf, out double gr);
                // Both sides open means nothing deflects the move sideways, so neither side is
                // picked over the other.
                if (left && right) return -1;
                if (left) { x += lx; y += ly; g = gl; return 1; }
                if (right) { x += rx; y += ry; g = gr; return 1; }
            }
            // When the current spot is not standable itself, the straight step is
            // taken on ground alone so the walker can get out.
            if (StandAt(w, r, x, y, g, buf, out G) != Stand.Ok && Try(w, r, x, y, g, x + dx, y + dy, true, buf, out G)) { x += dx; y += dy; g = G; return 0; }
            return -1;
        }
    }
}
