/*
 * Holds Bow's last radius in millimetres and the delete-lines choice. They are loaded once from
 * the "bow" store into a cached instance and written back by Save.
 */
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Obvitix.Tools.Rhino
{
    /// <summary>Bow の設定。ファイルに保存する。</summary>
    public sealed class BowSettings
    {
        const string File = "bow";
        static BowSettings? current;

        /// <summary>前回の半径 (mm)。コマンドラインの初期値に使う。</summary>
        public double LastMm { get; set; }
        /// <summary>弓なりにしたあとの線を消すか。</summary>
        public bool DeleteLines { get; set; }
        public static BowSettings Current {
            get {
                if (current is not null) {
                    return current;
                }
                var s = Store.Load<BowSettings>(File);
                // The stored radius passes through Store.Finite and is clamped to zero or more.
                // The command reads 0 as no previous radius.
                s.LastMm = System.Math.Max(0, Store.Finite(s.LastMm));
                return current = s;
            }
        }

        public void Save() => Store.Save(File, this);

        public void Reset()
        {
            // Only DeleteLines is restored from a fresh instance. LastMm keeps its value through
            // Reset.
            var d = new BowSettings();
            DeleteLines = d.DeleteLines;
            Save();
        }
    }
}
