/*
 * Scans a document and reports problems without changing any geometry. RunCommand shows the stored
 * ScanSettings as command-line options until Enter, then walks every normal, locked, hidden and
 * reference object that is not on the dot layer. Each object's geometry goes through every check,
 * and the results are counted by layer index and problem. The Duplicate buckets are shared across
 * the whole walk, so of two equal objects only the later one is flagged. Print then writes the
 * table, and dots and selection follow the settings. ScanPage edits the same ScanSettings.Current
 * and saves on every change.
 */
namespace Obvitix.Tools.Rhino
{
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime.InteropServices;
  using System.Text;
  using Obvitix.Kit;
  using global::Rhino;
  using global::Rhino.Commands;
  using global::Rhino.DocObjects;
  using global::Rhino.Geometry;
  using global::Rhino.Input;
  using global::Rhino.Input.Custom;
  using CheckBox = Eto.Forms.CheckBox;
  using Color = System.Drawing.Color;
  using Control = Eto.Forms.Control;
  using TableRow = Eto.Forms.TableRow;

  // Reports what is wrong with a document: invalid objects, open breps whose naked edges lie
  // right next to each other, pieces too small to matter, curves with no length, the same
  // object twice, stacked control points and faulty meshes. The geometry is not changed. The
  // problem objects can be selected, and marked with a dot on a layer of their own.
  [Guid("4e9d7a13-c2b8-4f65-9a01-b6e3d58f2c79")]
  public sealed class ScanCommand : Command
  {
    // the layer with the dots we put down—cleared again whenever dots are placed
    private const string LayerName = "○Scan";
    /// <summary>
    /// Colour passed with LayerName when the dot layer is looked up for the dots.
    /// </summary>
    private static readonly Color LayerColor = Color.FromArgb(220, 50, 140);

    /// <summary>
    /// TypeOf returns an index into this array, and each layer's count array is this long, so order
    /// and length must stay in step with TypeOf.
    /// </summary>
    private static readonly string[] Types =
      {
        "Point",
        "Curve",
        "Surface",
        "Polysrf",
        "Extrusion",
        "Mesh",
        "SubD",
        "Block",
        "Annot",
        "Other"
      };

    /// <summary>
    /// Column names, dot text and the keys mapped back by Array.IndexOf; the checks add them by
    /// index, so entries must not be reordered.
    /// </summary>
    private static readonly string[] Problems =
      {
        "Invalid",
        "NearlyClosed",
        "Tiny",
        "ZeroLength",
        "Duplicate",
        "StackedCVs",
        "BadMesh"
      };

    /// <summary>
    /// Normalized-length samples for NearlyClosed; 0 and 1 are left out, as an edge's ends meet the
    /// next naked edge at a shared vertex.
    /// </summary>
    private static readonly double[] Quarters = { 0.25, 0.5, 0.75 };

    public override string EnglishName => "Scan";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      if (!Trial.Allow(doc)) {
        return Result.Cancel;
    }
      var s = ScanSettings.Current;
      GetOption go;
      // GetOption is rebuilt each pass so the toggles start from the current saved values,
      // including ones just changed on the settings page.
      while (true) {
        go = new GetOption();
        go.SetCommandPrompt(Lang.T(
          "ドキュメントを調べる (Enter = 実行)",
          "Scan the document (Enter = scan)"));
        go.AcceptNothing(true);

        var selOpt = new OptionToggle(s.Select, "No", "Yes");
        var markOpt = new OptionToggle(s.Mark, "No", "Yes");
        var tinyOpt = new OptionDouble(s.Tiny, 1, 1e6);
        go.AddOptionToggle("Select", ref selOpt);
        go.AddOptionToggle("Mark", ref markOpt);
        go.AddOptionDouble(
          "Tiny",
          ref tinyOpt,
          Lang.T("微小・ほぼ閉じの判定距離 (許容差の倍数)", "tiny / nearly-closed reach, x tolerance"));
        SettingsOption.Add(go);

        var r0 = go.Get();
        if (r0 == GetResult.Option) {
          // Going round again before the toggles are read keeps their stale values from
          // overwriting what the settings page just saved.
          if (SettingsOption.Picked(go, EnglishName, mode)) {
            continue;
          }
        }

        // Reached for any other option, for Enter and for Escape alike, so the toggle values are
        // cleaned and saved even when the command is then cancelled.
        s.Select = selOpt.CurrentValue;
        s.Mark = markOpt.CurrentValue;
        s.Tiny = tinyOpt.CurrentValue;
        s.Clean();
        s.Save();
        if (r0 != GetResult.Option) {
          break;
        }
      }

      // Only Enter (nothing picked) runs the scan; Escape or any other result of the last Get
      // cancels.
      if (go.Result() != GetResult.Nothing) {
        return Result.Cancel;
      }

      double tol = doc.ModelAbsoluteTolerance;
      // One distance serves both the Tiny and NearlyClosed tests: Tiny 10 at tolerance 0.01 gives
      // a reach of 0.1.
      double reach = s.Tiny * tol;
      // VisibleFilter off, together with hidden and locked on, means objects are scanned whatever
      // their display state; lights and grips are left out.
      var settings = new ObjectEnumeratorSettings
      {
        NormalObjects = true,
        LockedObjects = true,
        HiddenObjects = true,
        ReferenceObjects = true,
        IncludeLights = false,
        IncludeGrips = false,
        DeletedObjects = false,
        VisibleFilter = false
      };

      // the dots of an earlier scan are not part of the document—leave them out of the count
      int scanLayer = doc.Layers.FindByFullPath(LayerName, -1);
      // When no dot layer exists, FindByFullPath gives -1 and the second test keeps every object.
      var objs = doc.Objects.GetObjectList(settings).Where(o => o.Attributes.LayerIndex != scanLayer || scanLayer < 0).ToList();
      if (objs.Count == 0) {
        RhinoApp.WriteLine(Lang.T("Scan: ドキュメントが空", "Scan: the document is empty"));
        return Result.Nothing;
      }

      // Both maps are keyed by layer index and filled together at a layer's first object, so probs
      // has an entry wherever counts does.
      var counts = new Dictionary<int, int[]>();
      var probs = new Dictionary<int, int[]>();
      // Each problem object with the names of its problems, in walk order; used for the dots and
      // the selection.
      var bad = new List<(RhinoObject Obj, List<string> Problem)>();

      // one set of buckets for the whole document, so doubles on different layers are found too
      var seen = new Dictionary<string, List<GeometryBase>>();
      bool cancelled = false;
      using (var prog = Progress.Start("Scan", objs.Count, true)) {
        foreach (var obj in objs) {
          // Stepping before the cancel test lets a cancel take effect on the next object.
          prog.Step(1);
          if (prog.Cancelled) {
            cancelled = true;
            break;
          }

          var g = obj.Geometry;
          int li = obj.Attributes.LayerIndex;
          if (!counts.ContainsKey(li)) {
            counts[li] = new int[Types.Length];
            probs[li] = new int[Problems.Length];
          }

          // Null geometry falls through TypeOf to Other, so it is still counted.
          counts[li][TypeOf(g)]++;
          var found = new List<string>();

          // Null geometry is only ever reported as Invalid; every other check needs geometry.
          if (g == null || !g.IsValid) {
            found.Add(Problems[0]);
          }

          if (g != null) {
            if (NearlyClosed(g, reach, tol, prog)) {
              found.Add(Problems[1]);
            }

            // NearlyClosed returns false when cancelled midway, so this keeps that result from
            // being treated as a real answer.
            if (prog.Cancelled) {
              cancelled = true;
              break;
            }

            // points, dots, notes and blocks are not measured for size
            if (!(g is Point) && !(g is TextDot) && !(g is AnnotationBase) && !(g is InstanceReferenceGeometry)) {
              var bb = g.GetBoundingBox(false);
              // With reach 0.1, a box diagonal of 0.05 is Tiny; an unset box is never flagged.
              if (bb.IsValid && bb.Diagonal.Length < reach) {
                found.Add(Problems[2]);
              }
            }

            // A curve at or under the tolerance is ZeroLength and, being small, often Tiny as
            // well.
            if (g is Curve c && c.GetLength() <= tol) {
              found.Add(Problems[3]);
            }

            // Also records g in the shared buckets when no match is found.
            if (Duplicate(g, tol, seen)) {
              found.Add(Problems[4]);
            }

            // Any exception from DoublesCommand.Find is dropped, so one object cannot stop the
            // scan; it just goes without StackedCVs.
            try {
              if (DoublesCommand.Find(g, tol).Count > 0) {
                found.Add(Problems[5]);
              }
            }
            catch {
            }

            if (g is Mesh m && BadMesh(m)) {
              found.Add(Problems[6]);
            }
          }

          // Clean objects add only to the type counts.
          if (found.Count == 0) {
            continue;
          }

          foreach (var p in found) {
            // found holds only names taken from Problems, so the index always matches a column.
            probs[li][System.Array.IndexOf(Problems, p)]++;
          }

          bad.Add((obj, found));
        }
      }

      if (cancelled) {
        return Progress.CancelResult("Scan");
      }

      Print(doc, counts, probs, objs.Count, bad.Count);

      // the dots from an earlier scan are deleted even when nothing is found
      if (s.Mark) {
        AnalysisKit.Clear(doc, LayerName);
        if (bad.Count > 0) {
          // Dot attributes on the scan layer, with LayerColor.
          var attr = QuickOut.Attr(doc, QuickOut.LayerIndex(doc, LayerName, LayerColor));
          foreach (var b in bad) {
            // Null geometry gets an unset box and so no dot.
            var bb = b.Obj.Geometry?.GetBoundingBox(false) ?? BoundingBox.Unset;
            if (!bb.IsValid) {
              continue;
            }

            // One problem per line, for example "Tiny" over "ZeroLength", at the box centre.
            doc.Objects.AddTextDot(string.Join("\n", b.Problem), bb.Center, attr);
          }
        }
      }

      // hidden and locked objects cannot be selected—only the ones that were are counted
      if (s.Select) {
        // Clearing first leaves only problem objects selected.
        doc.Objects.UnselectAll();
        int n = 0;
        foreach (var b in bad) {
          if (b.Obj.IsSelectable() && b.Obj.Select(true) > 0) {
            n++;
          }
        }

        if (bad.Count > 0) {
          RhinoApp.WriteLine(
            Lang.T(
              "Scan: 問題のあるオブジェクト {1} 個のうち {0} 個を選択 (非表示・ロック中は選べない)",
              "Scan: {0} of {1} problem object(s) selected (hidden or locked ones cannot be)"),
            n,
            bad.Count);
        }
      }

      doc.Views.Redraw();
      return Result.Success;
    }

    /// <summary>
    /// Extrusion is tested before Surface because it is itself a Surface; a one-face Brep counts as
    /// Surface; null or any unlisted type gives 9, Other.
    /// </summary>
    private static int TypeOf(GeometryBase g)
    {
      if (g is Point || g is PointCloud) {
        return 0;
      }

      if (g is Curve) {
        return 1;
      }

      if (g is Extrusion) {
        return 4;
      }

      if (g is Surface) {
        return 2;
      }

      if (g is Brep b) {
        return b.Faces.Count == 1 ? 2 : 3;
      }

      if (g is Mesh) {
        return 5;
      }

      if (g is SubD) {
        return 6;
      }

      if (g is InstanceReferenceGeometry) {
        return 7;
      }

      if (g is AnnotationBase || g is TextDot) {
        return 8;
      }

      return 9;
    }

    // an open brep or extrusion whose naked edges each lie right next to another naked edge
    // of the same object—a gap between surfaces that should have joined
    private static bool NearlyClosed(GeometryBase g, double reach, double tol, Progress prog)
    {
      // A solid extrusion stays null here and returns false below, so it is never converted.
      Brep b = g as Brep;
      if (b == null && g is Extrusion e && !e.IsSolid) {
        b = e.ToBrep();
      }

      if (b == null || b.IsSolid) {
        return false;
      }

      // Outer naked edges only; edges around holes are not compared. Fewer than two edges cannot
      // pair up.
      var edges = b.DuplicateNakedEdgeCurves(true, false);
      if (edges == null || edges.Length < 2) {
        return false;
      }

      var boxes = new BoundingBox[edges.Length];
      for (int i = 0; i < edges.Length; i++) {
        var bb = edges[i].GetBoundingBox(false);
        // Growing each box by reach + tol (0.1 + 0.01 = 0.11 per side) rejects far edges before
        // the costlier ClosestPoint.
        bb.Inflate(reach + tol);
        boxes[i] = bb;
      }

      for (int k = 0; k < edges.Length; k++) {
        // Step(0) checks for a cancel without moving the count on.
        prog.Step(0);
        if (prog.Cancelled) {
          return false;
        }

        var edge = edges[k];

        // three points along the edge must each lie near another naked edge
        foreach (double t in Quarters) {
          var pt = edge.PointAtNormalizedLength(t);
          bool near = false;
          for (int j = 0; j < edges.Length && !near; j++) {
            if (j == k || !boxes[j].Contains(pt)) {
              continue;
            }

            // With a maximum distance of reach, this succeeds only when edge j passes within reach
            // of the sample.
            if (edges[j].ClosestPoint(pt, out _, reach)) {
              near = true;
            }
          }

          // One sample with no naked edge nearby rules the whole object out; true needs every
          // sample of every edge to pass.
          if (!near) {
            return false;
          }
        }
      }

      return true;
    }

    // bucket by type and box, then ask the geometry itself—a far cheaper test than holding
    // every curve of a large document against every other one
    private static bool Duplicate(GeometryBase g, double tol, Dictionary<string, List<GeometryBase>> buckets)
    {
      // Blocks are never reported as duplicates.
      if (g is InstanceReferenceGeometry) {
        return false;
      }

      var bb = g.GetBoundingBox(false);
      if (!bb.IsValid) {
        return false;
      }

      // The cell is 100 tolerances, with a floor so a zero tolerance cannot divide by zero: at
      // 0.01 the cell is 1, so a box corner at (3.4, 0, 0) keys as 3,0,0.
      double grid = System.Math.Max(tol, 1e-9) * 100;
      // The object type is part of the key, so different kinds never share a bucket.
      string key = g.ObjectType + ":" + K(bb.Min, grid) + ":" + K(bb.Max, grid);
      if (!buckets.TryGetValue(key, out var list)) {
        buckets[key] = list = new List<GeometryBase>();
      }

      foreach (var other in list) {
        if (GeometryBase.GeometryEquals(other, g)) {
          return true;
        }
      }

      // Only geometry with no match enters the bucket, so each bucket holds one of each distinct
      // shape.
      list.Add(g);
      return false;
    }

    private static string K(Point3d p, double grid)
    {
      return System.Math.Round(p.X / grid) + "," + System.Math.Round(p.Y / grid) + "," + System.Math.Round(p.Z / grid);
    }

    private static bool BadMesh(Mesh m)
    {
      // Five checks on, four off; Check writes the counts back into prm, and the log text is
      // thrown away.
      var prm = MeshCheckParameters.Defaults();
      prm.CheckForDegenerateFaces = true;
      prm.CheckForDuplicateFaces = true;
      prm.CheckForNonManifoldEdges = true;
      prm.CheckForRandomFaceNormals = true;
      prm.CheckForUnusedVertices = true;
      prm.CheckForSelfIntersection = false;
      prm.CheckForDisjointMeshes = false;
      prm.CheckForNakedEdges = false;
      prm.CheckForExtremelyShortEdges = false;
      using (var log = new global::Rhino.FileIO.TextLog()) {
        m.Check(log, ref prm);
      }

      return prm.DegenerateFaceCount > 0
             || prm.DuplicateFaceCount > 0
             || prm.NonManifoldEdgeCount > 0
             || prm.RandomFaceNormalCount > 0
             || prm.UnusedVertexCount > 0;
    }

    private static void Print(
      RhinoDoc doc,
      Dictionary<int, int[]> counts,
      Dictionary<int, int[]> probs,
      int total,
      int bad)
    {
      // only the columns that have something in them on this document
      int[] ct = Enumerable.Range(0, Types.Length).Where(k => counts.Values.Any(a => a[k] > 0)).ToArray();
      // rows cannot be empty here: the walk finished and every object added its layer to counts.
      int[] pr = Enumerable.Range(0, Problems.Length).Where(k => probs.Values.Any(a => a[k] > 0)).ToArray();
      var rows = counts.Keys
                       .Select(li =>
                                 (Id: li, Name: li >= 0 && li < doc.Layers.Count ? doc.Layers[li].FullPath : "?"))
                       .OrderBy(x => x.Name, System.StringComparer.OrdinalIgnoreCase)
                       .ToList();
      // Width is at least 5 so the "Layer" heading fits.
      int w = System.Math.Max(5, rows.Max(x => x.Name.Length));

      var sb = new StringBuilder();
      sb.Append("Layer".PadRight(w));
      foreach (int k in ct) {
        // Type columns are right-aligned to the wider of 5 and the name.
        sb.Append("  ").Append(Types[k].PadLeft(System.Math.Max(5, Types[k].Length)));
      }

      // The divider appears only when some problem column is printed.
      if (pr.Length > 0) {
        sb.Append("  |");
      }

      foreach (int k in pr) {
        sb.Append("  ").Append(Problems[k]);
      }

      RhinoApp.WriteLine(sb.ToString());

      foreach (var (Id, Name) in rows) {
        sb.Clear();
        sb.Append(Name.PadRight(w));
        foreach (int k in ct) {
          sb.Append("  ").Append(counts[Id][k].ToString().PadLeft(System.Math.Max(5, Types[k].Length)));
        }

        if (pr.Length > 0) {
          sb.Append("  |");
        }

        foreach (int k in pr) {
          int n = probs[Id][k];
          // Problem columns are as wide as their name, with zero shown as "-".
          sb.Append("  ").Append((n > 0 ? n.ToString() : "-").PadLeft(Problems[k].Length));
        }

        RhinoApp.WriteLine(sb.ToString());
      }

      // bad counts objects, not problems; an object with three problems adds one.
      RhinoApp.WriteLine(
        Lang.T(
          "Scan: {1} レイヤに {0} 個、問題あり {2} 個",
          "Scan: {0} object(s) on {1} layer(s), {2} with problems"),
        total,
        rows.Count,
        bad);
    }
  }

  /// <summary>
  /// The dialog page for the same settings as the command options: Fill loads them, and every
  /// change is written back and saved at once.
  /// </summary>
  public sealed class ScanPage : SettingsPage
  {
    public override string Title => T("Scan 設定", "Scan Settings");

    private CheckBox select;
    private CheckBox mark;
    private NumberPick tiny;

    protected override Control Create()
    {
      select = new CheckBox();
      mark = new CheckBox();
      // Same 1 to 1e6 range as the Tiny option in RunCommand.
      tiny = Number(new[] { 10.0 }, new[] { "10" }, 1, 1e6, false, 70);

      var t = Body();
      t.Rows.Add(new TableRow(null, Check(select, T("問題のあるオブジェクトを選択", "Select the problem objects"))));
      t.Rows.Add(new TableRow(null, Check(mark, T("問題名のドット (○Scan)", "Dot naming the problems (○Scan)"))));
      t.Rows.Add(new TableRow(Caption(T("微小とみなす (許容差の倍数)", "Tiny (x tolerance)")), tiny));
      t.Rows.Add(new TableRow(
                   null,
                   Note(T("形は一切変えない。結果はコマンド行に表で出る", "nothing is changed; the table goes to the command line"))));
      return t;
    }

    protected override void Fill()
    {
      var s = ScanSettings.Current;
      select.Checked = s.Select;
      mark.Checked = s.Mark;
      tiny.Value = s.Tiny;
    }

    protected override void Changed()
    {
      var s = ScanSettings.Current;
      // Checked is a nullable bool; null counts as unchecked.
      s.Select = select.Checked == true;
      s.Mark = mark.Checked == true;
      s.Tiny = tiny.Value;
      s.Clean();
      s.Save();
    }

    protected override void Reset()
    {
      ScanSettings.Current.Reset();
    }
  }
}
