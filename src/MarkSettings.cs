/*
 * Holds the settings shared by every annotation command; subclasses supply Save and Reset.
 * Opts.Sync calls Clean before Save, so values are clamped before they are saved. ColorNames and
 * ColorValues run in parallel by index, and Custom sits one past the end of ColorValues.
 */
using System;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// 注記コマンドの設定の共通部 — 色・パイプ・半径・書く先・浮き。
    /// 浮きは mm で持ち、作業空間の単位 (<c>MarkKit.Mm</c>) への換算は使うときに行う。
    /// </summary>
    public abstract class MarkSettings
    {
        /// <summary>色名。最後の Custom は自由指定。</summary>
        public static readonly string[] ColorNames = { "Red", "Blue", "Green", "Yellow", "Black", "White", "Custom" };
        /// <summary>色名の ARGB。Custom の値は持たない。</summary>
        public static readonly int[] ColorValues = {
            System.Drawing.Color.FromArgb(220, 30, 30).ToArgb(),
            System.Drawing.Color.FromArgb(30, 90, 220).ToArgb(),
            System.Drawing.Color.FromArgb(30, 160, 60).ToArgb(),
            System.Drawing.Color.FromArgb(240, 200, 0).ToArgb(),
            System.Drawing.Color.FromArgb(0, 0, 0).ToArgb(),
            System.Drawing.Color.FromArgb(255, 255, 255).ToArgb(),
        };
        /// <summary>書く先の名前。</summary>
        public static readonly string[] Layers = { "Mark", "Current" };

        /// <summary>書く先の番号 (<see cref="Layers"/>)。</summary>
        public int Layer { get; set; }

        /// <summary>色の ARGB。</summary>
        public int Color { get; set; } = ColorValues[0];
        /// <summary>パイプで描くか。</summary>
        public bool Pipe { get; set; }
        public double Radius { get; set; }
        public double Float { get; set; } = MarkKit.FloatDefault;

        /// <summary>フォームの色番号。自由指定は末尾に出す。</summary>
        public int ColorIndex
        {
            // Any color that is not a preset maps to the Custom entry; for example, an orange ARGB
            // returns index 6.
            get { int i = Array.IndexOf(ColorValues, Color); return i < 0 ? ColorNames.Length - 1 : i; }
        }

        /// <summary>
        /// 値を有効な範囲に収める。色は透明度を捨てて不透明にする。
        /// </summary>
        public virtual void Clean()
        {
            // Out-of-range layer indices are clamped to 0 (Mark) or 1 (Current).
            Layer = Math.Max(0, Math.Min(Layers.Length - 1, Layer));
            Radius = Math.Abs(Store.Finite(Radius));
            Float = MarkKit.CleanFloat(Float);
            // Example: 0x00FF0000 becomes 0xFFFF0000, so a preset compared after cleaning matches
            // ColorValues again.
            Color |= unchecked((int)0xFF000000);
        }

        /// <summary>共通の値を写す。</summary>
        protected void CopyShared(MarkSettings d)
        {
            // The shared values are copied from d into this instance; subclass fields are not
            // touched.
            Color = d.Color;
            Pipe = d.Pipe;
            Radius = d.Radius;
            Layer = d.Layer;
            Float = d.Float;
        }

        /// <summary>保存する。</summary>
        public abstract void Save();
        /// <summary>既定に戻す。</summary>
        public abstract void Reset();
    }
}
