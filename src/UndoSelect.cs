/*
 * Re-selects the objects that an undo or redo of a tracked command brought back or changed.
 * OnUndoRedo records the undo serials of recordings made by one plugin's commands, which IsQuick
 * resolves. When an undo or redo of one of these begins, the code marks the operation active and
 * pending, and the object add, undelete, replace and attribute events feed ids into touched
 * through Take. At the end of the undo, active is cleared and the Idle event is hooked. Flush then
 * runs from EndCommand or Idle, unhooks Idle and selects the surviving ids. All state is static
 * and keyed to a single document through its runtime serial number.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.PlugIns;

namespace Obvitix.Tools.Rhino
{
    /// After an undo or redo of one of this plugin's recordings, re-selects the objects the undo or redo
    /// added, restored, replaced or changed. The selection is applied once the undo has finished, at the
    /// next command end or idle tick.
    internal static class UndoSelect
    {
        /// <summary>
        /// Checked at the start of each undo or redo together with the command id.
        /// </summary>
        static readonly HashSet<uint> quickSerials = new HashSet<uint>();
        static readonly HashSet<Guid> touched = new HashSet<Guid>();

        static bool installed;
        /// <summary>
        /// Null until the first lookup; it is rebuilt while it stays empty.
        /// </summary>
        static HashSet<Guid> quickIds;

        /// <summary>
        /// When this cap is reached the whole set is cleared before the new serial is added,
        /// dropping serials whose purge was never seen.
        /// </summary>
        const int MaxSerials = 4096;

        /// <summary>
        /// Stays true from the start to the end of a tracked undo or redo; only during that time
        /// does Take collect ids.
        /// </summary>
        static bool active;
        static uint activeDoc;
        /// <summary>
        /// Set at the start of a tracked undo and cleared only by Flush.
        /// </summary>
        static bool pending;
        /// <summary>
        /// Records whether OnIdle is subscribed, so that it is added at most once.
        /// </summary>
        static bool idleHooked;

        static bool IsQuick(Guid commandId)
        {
            // An empty id never matches, and it does not trigger the command lookup.
            if (commandId == Guid.Empty) return false;

            // Re-resolved while the id set is empty, so commands registered after the first lookup are still found.
            if (quickIds == null || quickIds.Count == 0) {
                var ids = new HashSet<Guid>();
                var cmds = PlugIn.Find(new Guid("9d1f809c-c913-47a6-ac05-19744cf8badc"))?.GetCommands();
                if (cmds != null) foreach (var c in cmds) if (c != null) ids.Add(c.Id);
                quickIds = ids;
            }
            return quickIds.Contains(commandId);
        }

        public static void Install()
        {
            // Further calls do nothing, so each handler is subscribed only once.
            if (installed) return;
            installed = true;
            Command.UndoRedo += OnUndoRedo;
            Command.EndCommand += OnEndCommand;
            RhinoDoc.AddRhinoObject += OnObject;
            RhinoDoc.UndeleteRhinoObject += OnObject;
            RhinoDoc.ReplaceRhinoObject += OnReplace;
            RhinoDoc.ModifyObjectAttributes += OnAttributes;
        }

        static void OnUndoRedo(object sender, UndoRedoEventArgs e)
        {
            try
            {
                // Both the begin and the end of a recording add the same serial; because it is a
                // set, the second add has no effect.
                if (e.IsBeginRecording || e.IsEndRecording)
                {
                    if (IsQuick(e.CommandId))
                    {
                        if (quickSerials.Count >= MaxSerials) quickSerials.Clear(); // sweep orphans
                        quickSerials.Add(e.UndoSerialNumber);
                    }
                }
                else if (e.IsPurgeRecord)
                {
                    quickSerials.Remove(e.UndoSerialNumber);
                }
                else if (e.IsBeginUndo || e.IsBeginRedo)
                {
                    if (quickSerials.Contains(e.UndoSerialNumber) || IsQuick(e.CommandId))
                    {
                        var doc = RhinoDoc.ActiveDoc;
                        if (doc == null) return;
                        // If another tracked undo begins in the same document before a flush,
                        // touched is kept, so the ids from consecutive undos build up; otherwise
                        // it starts empty.
                        if (!pending || activeDoc != doc.RuntimeSerialNumber) touched.Clear();
                        active = true;
                        activeDoc = doc.RuntimeSerialNumber;
                        pending = true;
                    }
                }
                else if (e.IsEndUndo || e.IsEndRedo)
                {
                    active = false;
                    // Idle is hooked only after a tracked undo has begun, and only once.
                    if (pending && !idleHooked)
                    {
                        idleHooked = true;
                        RhinoApp.Idle += OnIdle;
                    }
                }
            }
            catch (Exception) { }
        }

        static void Take(RhinoDoc doc, Guid id)
        {
            // Ignores events outside the active window, events from other documents, and empty
            // ids.
            if (!active || id == Guid.Empty || doc == null || doc.RuntimeSerialNumber != activeDoc) return;
            if (!doc.UndoActive && !doc.RedoActive) return;
            touched.Add(id);
        }

        static void OnObject(object sender, RhinoObjectEventArgs e)
        {
            try { Take(e.TheObject?.Document, e.ObjectId); }
            catch (Exception) { }
        }

        static void OnReplace(object sender, RhinoReplaceObjectEventArgs e)
        {
            try { Take(e.Document, e.ObjectId); }
            catch (Exception) { }
        }

        static void OnAttributes(object sender, RhinoModifyObjectAttributesEventArgs e)
        {
            // An attribute change without an object gives Guid.Empty, which Take rejects.
            try { Take(e.Document, e.RhinoObject?.Id ?? Guid.Empty); }
            catch (Exception) { }
        }

        static void OnEndCommand(object sender, CommandEventArgs e)
        {
            try
            {
                // Flushes as soon as the undo command ends, without waiting for idle time.
                if (pending && !active) Flush();
            }
            catch (Exception) { }
        }

        static void OnIdle(object sender, EventArgs e)
        {
            try
            {
                // Serves as the fallback path and waits while another tracked undo is still
                // running.
                if (!active) Flush();
            }
            catch (Exception) { }
        }

        static void Flush()
        {
            // Unhooks Idle first, so the handler stops firing even when nothing is pending or a
            // later step throws.
            if (idleHooked)
            {
                idleHooked = false;
                RhinoApp.Idle -= OnIdle;
            }
            if (!pending) return;
            pending = false;
            // touched is copied and cleared before any selection work, so the next undo starts
            // empty whatever happens below.
            var ids = new List<Guid>(touched);
            touched.Clear();
            try
            {
                // Returns null if the document has been closed in the meantime, and then nothing
                // is selected.
                var doc = RhinoDoc.FromRuntimeSerialNumber(activeDoc);
                if (doc == null || ids.Count == 0) return;

                // Only objects that are still alive and selectable are selected.
                var live = new List<Guid>();
                foreach (var id in ids)
                {
                    var obj = doc.Objects.FindId(id);
                    if (obj != null && !obj.IsDeleted && obj.IsSelectable(true, false, false, true)) live.Add(id);
                }
                if (live.Count == 0) return;

                // The current selection is replaced, not extended.
                doc.Objects.UnselectAll();
                doc.Objects.Select(live);
                doc.Views.Redraw();
            }
            catch (Exception) { }
        }
    }
}
