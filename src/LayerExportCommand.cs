/*
 * Writes chosen objects of the model to separate files of the picked format, either one file per
 * layer or one per object, in a new folder created beside the model. A looping prompt edits and
 * saves the shared LayerExportSettings until Enter is pressed. The command then gathers the
 * objects (visible, all or picked) and builds named groups. For each group it selects just those
 * objects and writes a selected-only file. Afterwards it restores the earlier selection and
 * redraw, reports counts and failures, and either opens the folder or removes it when nothing was
 * written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Write each layer, or each object, to its own file. The folder is named
    /// after the model and made next to it. The format is picked in the
    /// command options or on the settings page.
    /// </summary>
    [System.Runtime.InteropServices.Guid("ecf59987-d30c-4bf2-9ff2-68b6d90a48d1")]
    public sealed class LayerExportCommand : Command
    {
        public override string EnglishName => "LayerExport";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // When Trial.Allow refuses, the command ends as cancelled before any prompt is shown.
            if (!Trial.Allow(doc)) return Result.Cancel;
            LayerExportSettings settings = LayerExportSettings.Current;

            // Whether to open the folder afterwards, kept in the settings.
            OptionToggle open = new OptionToggle(settings.Open, "No", "Yes");

            // The objects to export.
            List<RhinoObject> toExport = null;

            GetResult result;
            // Each option click rebuilds the prompt, so its text and list defaults follow the
            // settings just changed; any result other than an option click leaves the loop.
            while (true)
            {
                GetOption go = new GetOption();
                go.SetCommandPrompt(string.Format(settings.Split == 1
                    ? Kit.Lang.T("オブジェクトごとに .{0} ファイルへ書き出す (Enter = 実行)", "Write each object to its own .{0} file (Enter = go)")
                    : Kit.Lang.T("レイヤごとに .{0} ファイルへ書き出す (Enter = 実行)", "Write each layer to its own .{0} file (Enter = go)"),
                    LayerExportSettings.Formats[settings.Format]));
                go.AcceptNothing(true);
                // The returned indices identify which list was clicked once Get returns.
                int fi = go.AddOptionList("Format", LayerExportSettings.FormatNames, settings.Format);
                int wi = go.AddOptionList("Which", LayerExportSettings.Whiches, settings.Which);
                int si = go.AddOptionList("Split", LayerExportSettings.Splits, settings.Split);
                go.AddOptionToggle("Open", ref open);
                SettingsOption.Add(go);

                result = go.Get();
                // Enter gives Nothing and Escape gives Cancel; both end the loop and are told
                // apart below.
                if (result != GetResult.Option) break;
                int idx = go.OptionIndex();
                if (idx == fi) settings.Format = go.Option().CurrentListOptionIndex;
                else if (idx == wi) settings.Which = go.Option().CurrentListOptionIndex;
                else if (idx == si) settings.Split = go.Option().CurrentListOptionIndex;
                // The toggle changes in place during Get, so its value is copied back on every
                // round, and the settings are saved so a choice outlasts a later cancel.
                settings.Open = open.CurrentValue;
                settings.Clean();
                settings.Save();
                // When the settings page was used, the toggle is refreshed from the settings;
                // otherwise the next round's copy at the top would overwrite Open with the stale
                // toggle value.
                if (SettingsOption.Picked(go, EnglishName, mode))
                {
                    open.CurrentValue = settings.Open;
                }
            }
            // Only Enter continues; Escape or any other result cancels without touching the
            // document.
            if (result != GetResult.Nothing) return Result.Cancel;
            settings.Open = open.CurrentValue;
            settings.Save();

            // The selection to put back when done.
            List<Guid> before = doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).ToList();

            // What is written. "Visible" is what is on screen.
            if (settings.Which == 2)
            {
                GetObject get = new GetObject();
                get.SetCommandPrompt(settings.Split == 1
                    ? Kit.Lang.T("1 個ずつ書き出すオブジェクトを選択", "Objects to export one per file")
                    : Kit.Lang.T("レイヤごとに書き出すオブジェクトを選択", "Objects to export by layer"));
                // Objects already selected are accepted, and postselection adds to them instead of
                // clearing them.
                get.EnablePreSelect(true, true);
                get.SubObjectSelect = false;
                get.DeselectAllBeforePostSelect = false;
                // At least one object is required, with no upper limit.
                if (get.GetMultiple(1, 0) != GetResult.Object) return Result.Cancel;
                // Distinct drops an object listed twice, so it cannot be written or counted twice.
                toExport = get.Objects().Select(x => x.Object()).Where(o => o != null).Distinct().ToList();
                // What gets selected when it is done is what was selected.
                before = toExport.Select(o => o.Id).ToList();
            }
            else
            {
                // Which is 0 for Visible and 1 for All here; locked objects are gathered too,
                // though later selecting them can fail and they are then counted as skipped.
                ObjectEnumeratorSettings e = new ObjectEnumeratorSettings
                {
                    NormalObjects = true,
                    LockedObjects = true,
                    // Hidden objects only count for "All".
                    HiddenObjects = settings.Which == 1,
                    IncludeLights = false,
                    IncludeGrips = false,
                    ReferenceObjects = true,
                    ActiveObjects = true
                };
                // Layout-space objects are dropped. For Visible, an object whose layer is off or
                // missing (null) is dropped too.
                toExport = doc.Objects.GetObjectList(e).Where(o => o.Attributes.Space == ActiveSpace.ModelSpace)
                    .Where(o => settings.Which == 1 || (doc.Layers[o.Attributes.LayerIndex]?.IsVisible ?? false))
                    .ToList();
            }

            // One group per object, in the order they were read, so the file
            // names work out the same on every run.
            //
            // What an object is named after: its own name, else the block it is
            // an instance of, else its layer and a number along it.
            List<(string Name, List<RhinoObject> Objects)> layers;
            if (settings.Split == 1)
            {
                // Counters are kept per layer path, ignoring case; three unnamed objects on "A::B"
                // become "A::B 001", "A::B 002" and "A::B 003".
                Dictionary<string, int> numbers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var groups = new List<(string Name, List<RhinoObject> Objects)>();
                // Objects whose layer cannot be found are left out, since the fallback name needs
                // the layer path.
                foreach (RhinoObject obj in toExport.Where(o => doc.Layers[o.Attributes.LayerIndex] != null))
                {
                    string label = obj.Attributes.Name;
                    if (string.IsNullOrWhiteSpace(label) && obj is InstanceObject inst)
                        label = inst.InstanceDefinition?.Name;
                    if (string.IsNullOrWhiteSpace(label))
                    {
                        string path = doc.Layers[obj.Attributes.LayerIndex].FullPath;
                        numbers.TryGetValue(path, out int n);
                        numbers[path] = ++n;
                        label = path + " " + n.ToString("000");
                    }
                    // Labels may repeat here; they are made unique when file names are given out.
                    groups.Add((label, new List<RhinoObject> { obj }));
                }
                layers = groups;
            }
            else
            {
                // Only the layers with objects in the export.
                var grouped = toExport.GroupBy(o => o.Attributes.LayerIndex)
                    .Where(g => doc.Layers[g.Key] != null && !doc.Layers[g.Key].IsDeleted)
                    .OrderBy(g => doc.Layers[g.Key].FullPath, StringComparer.OrdinalIgnoreCase);
                // Each group is named by the layer's full path, such as "Parent::Child", and is
                // sorted by that path ignoring case.
                layers = grouped.Select(g => (Name: doc.Layers[g.Key].FullPath, Objects: g.ToList())).ToList();
            }
            // With nothing to write, no folder is made and the selection is untouched.
            if (layers.Count == 0)
            {
                RhinoApp.WriteLine(Kit.Lang.T("LayerExport: 書き出すオブジェクトがない", "LayerExport: no objects to write"));
                return Result.Nothing;
            }

            // The format index picks both the extension and, through it, the file type WriteFile
            // produces.
            string ext = LayerExportSettings.Formats[settings.Format];

            // Next to the model, not among its files.
            string name = string.IsNullOrEmpty(doc.Name) ? "Untitled" : Path.GetFileNameWithoutExtension(doc.Name);
            // An unsaved model has no path, so its folder goes into the user's Documents folder.
            string parent = !string.IsNullOrEmpty(doc.Path)
                ? Path.GetDirectoryName(doc.Path)
                : System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            string suffix = settings.Split == 1 ? "_objects" : "_layers";
            // A folder already there gets a number after the name.
            string dir = Path.Combine(parent, name + suffix);
            // If "Model_layers" exists, "Model_layers 2", then "Model_layers 3" and so on are
            // tried, so an earlier export is never written into.
            for (int n = 2; Directory.Exists(dir); n++)
                dir = Path.Combine(parent, name + suffix + " " + n);
            try
            {
                // On failure the command returns before redraw or selection have been changed.
                Directory.CreateDirectory(dir);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine(Kit.Lang.T("LayerExport: {0} を作れない ({1})", "LayerExport: cannot make {0} ({1})"), dir, ex.Message);
                return Result.Failure;
            }

            int written = 0, objects = 0, skipped = 0;
            var failed = new List<string>();
            // File names are compared ignoring case, so "Wall" and "wall" cannot end up writing
            // the same file.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Hold redraw while the selection switches layer by layer, and restore
            // the selection the user had in the finally.
            doc.Views.RedrawEnabled = false;
            bool cancelled = false;
            try
            {
                using (Progress bar = Progress.Start("LayerExport", layers.Count, true))
                {
                    foreach (var layer in layers)
                    {
                        bar.Step(1);
                        // Cancel is checked before each write, so pressing it stops before the
                        // next file is started.
                        if (bar.Cancelled) { cancelled = true; break; }

                        string fileName = FileName(layer.Name);
                        string key = fileName;
                        // Every name handed out is remembered; two groups that both give "Door"
                        // become "Door" and "Door 2".
                        for (int n = 2; !used.Add(key); n++) key = fileName + " " + n;

                        string path = Path.Combine(dir, key + "." + ext);

                        // Select the group's objects and write only those.
                        doc.Objects.UnselectAll(false);
                        // Select returns more than zero when the object became selected; objects
                        // it refuses are counted as skipped instead of written.
                        int picked = 0;
                        foreach (RhinoObject obj in layer.Objects)
                            if (obj.Select(true, false, true, true, true, true) > 0) picked++;

                        skipped += layer.Objects.Count - picked;
                        // A group with nothing selected writes no file and is not listed as
                        // failed.
                        if (picked == 0) continue;

                        // WriteSelectedObjectsOnly limits each file to the group just selected;
                        // UpdateDocumentPath false leaves the model's own name and path as they
                        // were.
                        FileWriteOptions options = new FileWriteOptions
                        {
                            WriteSelectedObjectsOnly = true,
                            SuppressDialogBoxes = true,
                            SuppressAllInput = true,
                            UpdateDocumentPath = false
                        };
                        bool ok;
                        // An exception from the writer is counted the same as a false result.
                        try { ok = doc.WriteFile(path, options); }
                        catch (Exception) { ok = false; }

                        // A true result whose file is not on disk is still counted as a failure.
                        if (ok && File.Exists(path))
                        {
                            written++;
                            objects += picked;
                        }
                        else
                        {
                            failed.Add(layer.Name);
                            // Whatever partial file was left is removed, and errors while removing
                            // it are ignored.
                            try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
                        }
                        // Step(0) checks for cancel after the write without advancing the bar.
                        bar.Step(0);
                        if (bar.Cancelled) { cancelled = true; break; }
                    }
                }
            }
            finally
            {
                // Runs on finish, cancel or exception; in Picked mode the restored selection is
                // the picked objects.
                doc.Objects.UnselectAll(false);
                doc.Objects.Select(before);
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }

            RhinoApp.WriteLine(string.Format(
                Kit.Lang.T("LayerExport: .{1} ファイル {0} 個、{2} 個を {3} に{4}{5}", "LayerExport: {0} .{1} file(s), {2} object(s) in {3}{4}{5}"),
                written,
                ext,
                objects,
                dir,
                skipped > 0 ? string.Format(Kit.Lang.T("、{0} 個は選択できない (ロック/非表示)", ", {0} could not be selected (locked/hidden)"), skipped) : "",
                failed.Count > 0 ? Kit.Lang.T("、失敗: ", ", failed: ") + string.Join(", ", failed) : ""));

            // Cancelled: the files already written are kept.
            if (cancelled) return Result.Cancel;
            // On cancel the files already written stay and the folder is neither opened nor
            // removed.
            if (settings.Open && written > 0)
            {
                // The path is quoted so folder names with spaces reach explorer whole; a failure
                // to start it is ignored.
                try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true }); }
                catch (Exception) { }
            }
            else if (written == 0)
            {
                // When nothing was written the folder is removed, but only if it is empty.
                try { if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
                catch (Exception) { }
            }

            // Failure covers every group being skipped or failing to write.
            if (written == 0) return Result.Failure;
            return Result.Success;
        }

        /// <summary>
        /// The file name for a layer: the "::" between layer names becomes
        /// " - ", and any character the file system will not accept is replaced.
        /// </summary>
        static string FileName(string fullPath)
        {
            // A null path gives "layer", and "Parent::Child" becomes "Parent - Child".
            string name = (fullPath ?? "layer").Replace("::", " - ");
            char[] bad = Path.GetInvalidFileNameChars();
            // Invalid characters become '_', then trailing dots are trimmed, so "a/b." gives
            // "a_b"; a name left empty falls back to "layer".
            name = new string(name.Select(ch => bad.Contains(ch) ? '_' : ch).ToArray()).Trim().TrimEnd('.');
            return name.Length > 0 ? name : "layer";
        }
    }
}
