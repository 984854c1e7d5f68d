/*
 * Holds Focus's stored settings and its state. FocusSettings loads once from the store under
 * "focus", is clamped, and is then cached in a static field, so later reads of Current return the
 * same instance. FocusApp and FocusMode carry plain values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    /// <summary>Focus の設定。システム設定</summary>
    public sealed class FocusSettings
    {
        const string File = "focus";
        static FocusSettings current;
        public static FocusSettings Current
        {
            get { if (current != null) return current; var s = Store.Load<FocusSettings>(File); s.Clean(); return current = s; }
        }

        /// <summary>非表示のオブジェクトをどれだけ暗く見せるか (%)</summary>
        public int Fade { get; set; } = 70;
        /// <summary>選択が代わったときにカメラをそこまで寄せるか</summary>
        public bool Zoom { get; set; } = true;

        /// <summary>
        /// Fade is kept within 0–100; Zoom needs no check.
        /// </summary>
        public void Clean() { Fade = Math.Max(0, Math.Min(100, Fade)); }
        public void Save() { Store.Save(File, this); }
        public void Reset()
        {
            // Defaults come from a fresh instance, so only the property initializers define them.
            // The reset values are saved at once.
            var fac = new FocusSettings();
            Fade = fac.Fade; Zoom = fac.Zoom; Save();
        }
    }

    /// <summary>Focus の状態</summary>
    public sealed class FocusApp
    {
        public bool Active { get; set; }

        public bool Snap { get; set; }

        public List<FocusMode> Modes { get; set; } = new List<FocusMode>();

    }

    public sealed class FocusMode
        {
            public string Id { get; set; }
            public bool Ghost { get; set; }
            public bool? Layers { get; set; }
            public int Transparency { get; set; }
            public int Usage { get; set; }
            public int Color { get; set; }
        }
}
