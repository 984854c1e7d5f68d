/*
 * Persistent Strip settings held in one shared instance, which is loaded from the "strip" store
 * and cleaned on first access. Clean keeps U and V between 1 and MaxCount and keeps Output a valid
 * index into OutputNames.
 */
using Obvitix.Kit;
using System;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Strip セクション
    /// </summary>
    public sealed class StripSettings
    {
        const string File = "strip";
        static StripSettings current;
        public static StripSettings Current
        {
            get
            {
                if (current != null) return current;
                var o = Store.Load<StripSettings>(File);
                o.Clean();
                return current = o;
            }
        }
        /// <summary>
        /// For example, U 0 becomes 1 and U 5000 becomes 1000; an Output of 5 becomes 1.
        /// </summary>
        public void Clean() { U = Math.Max(1, Math.Min(MaxCount, U)); V = Math.Max(1, Math.Min(MaxCount, V)); Output = Math.Max(0, Math.Min(OutputNames.Length - 1, Output)); }
        public void Save() => Store.Save(File, this);
        /// <summary>
        /// The defaults are copied from a fresh instance and saved right away.
        /// </summary>
        public void Reset() { var d = new StripSettings(); U = d.U; V = d.V; Output = d.Output; Save(); }

        public int U { get; set; } = 4;
        public int V { get; set; } = 4;
        /// <summary>出力方法 (OutputNames の番号)</summary>
        public int Output { get; set; }

        public const int MaxCount = 1000;
        public const long MaxPieces = 200000;
        public static readonly string[] OutputNames = { "Pieces", "Curves" };
    }
}
