/*
 * Puts point objects at a center of the picked objects and leaves only the new points selected.
 * RunCommand loops over the object prompt, rebuilding its options from CenterPointSettings.Current
 * and saving after every answer. Once objects are picked, Where turns each object, or the whole
 * selection, into one point; those points are added, selected and counted in the report.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Obvitix.Kit;
using System;
using System.Runtime.InteropServices;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Drop a point at the center of objects: the bounding box center, its bottom
    /// center, or a block's insertion point. Every selected object gets its own point,
    /// or one is shared by the whole selection.
    /// </summary>
    [Guid("fc8bb9b1-f068-42e8-9603-6185d5a05142")]
    public sealed class CenterPointCommand : Command
    {
        public override string EnglishName { get { return "CenterPoint"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;
            var cur = CenterPointSettings.Current;

            var go = new GetObject();
            go.SetCommandPrompt(Lang.T("中心に点を置くオブジェクトを選択", "Objects to put a center point on"));
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.DeselectAllBeforePostSelect = false;
            Picks.Keep(go);

            GetResult res;
            while (true)
            {
                // The toggle is rebuilt from the saved value on each pass, so the prompt always
                // shows the setting that was last saved.
                var each = new OptionToggle(cur.Each, "No", "Yes");
                go.ClearCommandOptions();
                int at = go.AddOptionList("At", CenterPointSettings.Ats, cur.At);
                go.AddOptionToggle("Each", ref each);
                SettingsOption.Add(go);

                res = go.GetMultiple(1, 0);
                cur.Each = each.CurrentValue;
                if (res == GetResult.Option && go.OptionIndex() == at) cur.At = go.Option().CurrentListOptionIndex;
                // The settings are saved after every answer, cancel included, so option changes
                // persist even when no point is made.
                cur.Clean(); cur.Save();

                if (res != GetResult.Option) break;
                SettingsOption.Picked(go, EnglishName, mode);
                Picks.Option(go);
            }

            if (res != GetResult.Object) { Picks.Release(go); return Result.Cancel; }
            Picks.Release(go);
            var objs = go.Objects().Select(r => r.Object()).Where(o => o != null).ToArray();
            var pts = new List<Point3d>();
            // With Each on, three objects give up to three points. Any object whose point comes
            // back unset is dropped, so the count can be lower.
            if (cur.Each) foreach (var o in objs) { var p = Where(new[] { o }, cur.At); if (p.IsValid) pts.Add(p); }
            else { var p = Where(objs, cur.At); if (p.IsValid) pts.Add(p); }

            var made = new List<Guid>();
            doc.Objects.UnselectAll();
            foreach (var p in pts)
            {
                Guid id = doc.Objects.AddPoint(p);
                if (id != Guid.Empty) made.Add(id);
            }
            doc.Objects.Select(made);
            doc.Views.Redraw();
            RhinoApp.WriteLine(Lang.T("CenterPoint: {2} に点 {0} 個", "CenterPoint: {0} point{1} at {2}"), made.Count, made.Count == 1 ? "" : "s", CenterPointSettings.Ats[cur.At].ToLowerInvariant());
            // Failure when no point was added, for example when every bounding box was invalid.
            return made.Count > 0 ? Result.Success : Result.Failure;
        }

        static Point3d Where(RhinoObject[] objs, int at)
        {
            // The insertion point is used only for a single block. With Base and several objects,
            // or a non-block, the code falls through to the box center.
            if (at == 2 && objs.Length == 1 && objs[0] is InstanceObject i) return i.InsertionPoint;
            var box = Mover.Box(objs);
            if (!box.IsValid) return Point3d.Unset;
            // For a box from (0,0,0) to (4,2,6), Bottom (1) gives (2,1,0) and any other value
            // gives (2,1,3).
            return at == 1 ? new Point3d(box.Center.X, box.Center.Y, box.Min.Z) : box.Center;
        }
    }
}
