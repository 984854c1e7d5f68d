/*
 * Records where a level value came from and the points it is bound to. LvRef stores a kind string
 * with a list of numbers and builds a text key from them. It writes itself as a list with integer
 * slots as whole numbers and reads back from a JSON array of the same shape. LvPoint pairs a point
 * with every object id and reference bound to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Obvitix.Tools.Rhino;

/// <summary>値の由来。種類 Kind と番号 N[] で記録する。</summary>
public sealed class LvRef
{
    public string Kind;
    public double[] N;

    /// <summary>
    /// A null number list becomes empty, so Key and ToList never see null.
    /// </summary>
    public LvRef(string kind, params double[] n) { Kind = kind; N = n ?? new double[0]; }

    /// <summary>k 番目の番号を整数で返す。</summary>
    public int I(int k) => (int)N[k];

    /// <summary>値の重複排除と記録のキー。</summary>
    public string Key => Kind + "|" + string.Join(",", N.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));

    /// <summary>
    /// Example: kind "srf" with N {2, 0.5, 0.25} gives ["srf", 2L, 0.5, 0.25]; an unknown kind
    /// keeps every number as a double.
    /// </summary>
    public List<object> ToList()
    {
        var l = new List<object> { Kind };
        var ints = Ints(Kind);
        for (int i = 0; i < N.Length; i++) l.Add(i < ints.Length && ints[i] ? (object)((long)N[i]) : N[i]);
        return l;
    }

    /// <summary>種類ごとに、整数として扱う番号。</summary>
    private static bool[] Ints(string kind)
    {
        // Each array lists, by position, which numbers are whole indexes; its length is also how
        // many numbers FromJson reads.
        switch (kind)
        {
            case "vtx":  return new[] { true };
            case "srf":  return new[] { true, false, false };   // u と v は連続値なので丸めない
            case "edge": return new[] { true, false };          // t は連続値なので丸めない
            case "crv": return new[] { false };
            case "mesh": return new[] { true, false, false, false, false };   // 番号以外は連続値
            default: return new bool[0];
        }
    }

    /// <summary>保存した配列 [kind, 番号...] から読み戻す。</summary>
    public static LvRef FromJson(JsonElement r)
    {
        // A kind stored as anything other than a string is taken as its raw JSON text.
        var kind = r[0].ValueKind == JsonValueKind.String ? r[0].GetString() : r[0].GetRawText();
        int k = Ints(kind).Length;
        var n = new double[k];
        // Only as many numbers as the kind lists are read, so the array must hold at least that
        // many after the kind. Extra entries are ignored, and integer slots are truncated: 3.9
        // reads back as 3.
        for (int i = 0; i < k; i++) { var d = r[i + 1].GetDouble(); n[i] = Ints(kind)[i] ? Math.Truncate(d) : d; }
        return new LvRef(kind, n);
    }
}

/// <summary>記録された指示点。位置と、結びつけられた対象。</summary>
public sealed class LvPoint
{
    public Point3d Pt;
    /// <summary>結びつけられた対象の全部。</summary>
    public List<(Guid Id, LvRef Ref)> Bind = new List<(Guid, LvRef)>();
}
