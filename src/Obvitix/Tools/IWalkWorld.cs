/*
 * Vertical fills a caller-supplied hit list at (x, y); Crosses tests a segment at z.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace Obvitix.Tools;

public interface IWalkWorld
{
    void Vertical(double x, double y, List<WalkHit> into);
    bool Crosses(double x0, double y0, double x1, double y1, double z);
}
