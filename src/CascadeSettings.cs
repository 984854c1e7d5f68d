/*
 * Holds the cascade angle, scale and count in a single cached instance that is loaded on first
 * use, clamped by Clean and written back by Save or Reset.
 */
using System;

namespace Obvitix.Tools.Rhino
{
    /// <summary>cascade の設定。<see cref="Store"/> に保存する。</summary>
    public sealed class CascadeSettings
    {
        /// <summary>作る数の上限。</summary>
        public const int MaxCount = 10000;

        /// <summary>角度。</summary>
        public double Angle { get; set; } = 15;

        /// <summary>比率。</summary>
        public double Scale { get; set; } = 90;

        /// <summary>数。</summary>
        public int Count { get; set; } = 10;

        const string File = "cascade";
        static CascadeSettings current;

        /// <summary>今の設定。初回に読み込む。</summary>
        public static CascadeSettings Current
        {
            get
            {
                if (current != null) return current;
                var s = Store.Load<CascadeSettings>(File);
                s.Clean();
                return current = s;
            }
        }

        /// <summary>範囲に戻す。</summary>
        public void Clean()
        {
            // Count is kept from 1 to MaxCount (10000).
            Count = Math.Max(1, Math.Min(MaxCount, Count));
            // Angle goes through Store.Finite and is then held between -360 and 360; for example,
            // 400 becomes 360.
            Angle = Math.Max(-360, Math.Min(360, Store.Finite(Angle)));
            // Scale is held between 1 and 1000; for example, 0.5 becomes 1.
            Scale = Math.Max(1, Math.Min(1000, Store.Finite(Scale)));
        }

        /// <summary>書き出す。</summary>
        public void Save() { Store.Save(File, this); }

        /// <summary>既定に戻して書き出す。</summary>
        public void Reset()
        {
            // The defaults come from a new instance, so Reset matches the property initializers.
            var d = new CascadeSettings();
            Angle = d.Angle; Scale = d.Scale; Count = d.Count;
            Save();
        }
    }
}
