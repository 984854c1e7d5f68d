// Stand-in for RhinoCommon (Rhino 8): members of Rhino.Geometry.SubDCreationOptions that Rhino3dm lacks. Plain, in-memory; only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Rhino.Geometry
{
    public static class SubDCreationOptionsExtensions
    {
        static readonly ConditionalWeakTable<SubDCreationOptions, StrongBox<bool>> interpolate = new();

        extension(SubDCreationOptions subDCreationOptions)
        {
            // Kept beside the options (Rhino3dm's options have no such field); read by SubD.CreateFromMesh.
            public bool InterpolateMeshVertices
            {
                get => interpolate.TryGetValue(subDCreationOptions, out var b) && b.Value;
                set => interpolate.AddOrUpdate(subDCreationOptions, new StrongBox<bool>(value));
            }
        }
    }
}
