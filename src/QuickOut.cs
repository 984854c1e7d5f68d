using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Obvitix.Tools.Rhino;

/// <summary>Shared helpers for where generated geometry goes and how input curves are read.</summary>
static class QuickOut
{
    /// <summary>Host's order: look the layer up, create it only when missing, take its index.</summary>
    public static int LayerIndex(RhinoDoc doc, string name, Color color)
    {
        // The -1 means no layer is skipped in the search. A nested name must be given as its full
        // path. A miss returns a negative index, which sends the code on to create the layer.
        int found = doc.Layers.FindByFullPath(name, -1);
        if (found >= 0) return found;
        var layer = new Layer { Name = name, Color = color };
        // Add returns a negative index if the layer cannot be made. Attr accepts that and leaves
        // the default layer in place.
        return doc.Layers.Add(layer);
    }

    /// <summary>Attributes aimed at a layer, colour taken from it — not baked per object.</summary>
    public static ObjectAttributes Attr(RhinoDoc doc, int layer)
    {
        var a = doc.CreateDefaultAttributes();
        // A negative index keeps the layer from the default attributes, so a failed LayerIndex
        // still gives usable attributes.
        if (layer >= 0) a.LayerIndex = layer;
        a.ColorSource = ObjectColorSource.ColorFromLayer;
        return a;
    }

    /// <summary>Every visible object of a type, locked and reference objects included.</summary>
    public static RhinoObject[] AllVisible(RhinoDoc doc, ObjectType type)
    {
        var settings = new ObjectEnumeratorSettings
        {
            ObjectTypeFilter = type,
            VisibleFilter = true,
            HiddenObjects = false,
            LockedObjects = true,
            NormalObjects = true,
            IncludeLights = false,
            IncludeGrips = false,
            ReferenceObjects = true,
        };
        return doc.Objects.GetObjectList(settings).ToArray();
    }

    /// <summary>Polyline / polygon points of a curve, or null if it cannot be read.</summary>
    public static Polyline Points(Curve c, RhinoDoc doc)
    {
        if (c == null) return null;
        if (c.TryGetPolyline(out var poly)) return poly;
        // Ten times the model tolerance, so 0.001 becomes 0.01. This is looser than the model,
        // which keeps the flattened point count down.
        double tol = 10 * doc.ModelAbsoluteTolerance;
        // The zero minimum and maximum segment lengths place no limit on segment size.
        var flat = c.ToPolyline(tol, doc.ModelAngleToleranceRadians, 0, 0);
        if (flat != null && flat.TryGetPolyline(out poly)) return poly;
        return null;
    }

    /// <summary>A closed polyline curve through the given corners at one height, closed in the curve sense.</summary>
    public static PolylineCurve Ring(IList<double[]> ring, double z)
    {
        // One extra slot holds the repeated first point that closes the ring.
        var pl = new Polyline(ring.Count + 1);
        foreach (var p in ring) pl.Add(p[0], p[1], z);
        // Closing repeats the first point rather than setting a flag. An empty ring stays empty
        // and gives an empty curve.
        if (ring.Count > 0) pl.Add(pl[0]);
        return new PolylineCurve(pl);
    }
}
