/*
 * Declares a cancellable job delegate that yields Rhino geometry, and a mutable hit record struct.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using K = Obvitix.Kit;

namespace Obvitix.Tools.Rhino;

public delegate IEnumerable<GeometryBase> LiveJob(CancellationToken ct);

/// <summary>
/// Copies of this struct share one Rgb array.
/// </summary>
public struct LvHit { public double D; public Guid G; public LvRef R; public Point3d Pt; public int[] Rgb; }
