/*
 * Lists four measurement kinds: length, area, volume and angle.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Obvitix.Tools.Rhino;

public enum DotKind { Length, Area, Volume, Angle }
