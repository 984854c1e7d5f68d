/*
 * Reskin options persisted through Store, loaded once, clamped into range and shared through
 * Current.
 */
using System;
using Rhino;
using Rhino.Geometry;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    public sealed class ReskinSettings
    {
        const string File = "reskin";
        static ReskinSettings current;

        public int Quads { get; set; }
        public int Adaptive { get; set; } = 50;
        public bool HardEdges { get; set; } = true;
        public bool KeepMesh { get; set; } = true;
        public int Output { get; set; }

        public static readonly string[] Outputs = { "NURBS", "SubD" };

        public static ReskinSettings Current
        {
            // Loaded and cleaned on first use, then cached, so edits made to Current are what Save
            // writes.
            get { if (current!=null) return current; ReskinSettings s = Store.Load<ReskinSettings>(File); s.Clean(); current = s; return s; }
        }

        /// <summary>
        /// Clamps loaded or edited values; Output stays a valid index into Outputs, 0 or 1.
        /// </summary>
        public void Clean()
        {
            Quads = Math.Max(0, Math.Min(100000, Quads));
            Adaptive = Math.Max(0, Math.Min(100, Adaptive));
            Output = Math.Max(0, Math.Min(Outputs.Length-1, Output));
        }

        public void Save() { Store.Save(File, this); }

        public void Reset()
        {
            // Copies defaults from a fresh instance so Current keeps its identity, then saves.
            ReskinSettings d = new ReskinSettings();
            Quads = d.Quads; Adaptive = d.Adaptive; HardEdges = d.HardEdges; KeepMesh = d.KeepMesh; Output = d.Output;
            Save();
        }
    }
}
