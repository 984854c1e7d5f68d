// Stand-in for RhinoCommon (Rhino 8): Rhino.DocObjects.TextObject. Plain, in-memory; only the members the plug-in calls.
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public partial class TextObject : AnnotationObjectBase
    {
        /// <summary>Corners of the text's box on its plane (counter-clockwise from the lower left); the viewport is not used.</summary>
        public Rhino.Geometry.Point3d[] GetTextCorners(Rhino.Display.RhinoViewport viewport)
        {
            if (!(Geometry is TextEntity t)) return null;
            var plane = t.Plane;
            var box = BoundingBox.Empty;
            foreach (var c in t.CreateCurves(null, false)) box.Union(c.GetBoundingBox(Transform.PlaneToPlane(plane, Plane.WorldXY)));
            if (!box.IsValid) return null;
            return new[]
            {
                plane.PointAt(box.Min.X, box.Min.Y), plane.PointAt(box.Max.X, box.Min.Y),
                plane.PointAt(box.Max.X, box.Max.Y), plane.PointAt(box.Min.X, box.Max.Y),
            };
        }
    }
}
