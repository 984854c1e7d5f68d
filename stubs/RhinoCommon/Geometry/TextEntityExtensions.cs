// Stand-in for RhinoCommon (Rhino 8): members of Rhino.Geometry.TextEntity that Rhino3dm lacks. Plain, in-memory; only the members the plug-in calls.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public static class TextEntityExtensions
    {
        extension(TextEntity textEntity)
        {
            // The text's outlines at its height on its plane, moved by its justification (so its box follows from the height).
            public Rhino.Geometry.Curve[] CreateCurves(Rhino.DocObjects.DimensionStyle dimStyle, bool allowOpen, double smallCapsScale = 1.0, double spacing = 0)
            {
                var cs = Curve.CreateTextOutlines(textEntity.PlainText, textEntity.Font?.QuartetName, textEntity.TextHeight, 0, !allowOpen, Plane.WorldXY, smallCapsScale, 0);
                var bb = BoundingBox.Empty;
                foreach (var c in cs) bb.Union(c.GetBoundingBox(true));
                var j = textEntity.Justification;
                double dx = j.HasFlag(TextJustification.Center) ? -bb.Center.X : j.HasFlag(TextJustification.Right) ? -bb.Max.X : 0;
                double dy = j.HasFlag(TextJustification.Middle) ? -bb.Center.Y : j.HasFlag(TextJustification.Top) ? -bb.Max.Y : 0;
                var xf = Transform.PlaneToPlane(Plane.WorldXY, textEntity.Plane) * Transform.Translation(dx, dy, 0);
                foreach (var c in cs) c.Transform(xf);
                return cs;
            }
        }
    }
}
