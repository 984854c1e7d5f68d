/*
 * A single-choice picker built from custom-painted Drawable tiles, laid out as horizontal
 * StackLayout rows inside a vertical StackLayout. The constructor builds plain text buttons.
 * Previews rebuilds the same labels as thumbnail tiles with one painter each, and Pictures
 * switches on the draft look before handing off to Previews. The fields sel and hot are read live
 * by every tile's Paint handler, so any change to them shows up as soon as a tile is invalidated.
 * Clicking a different tile sets sel, repaints every tile and raises SelectedIndexChanged, while
 * setting SelectedIndex in code repaints without raising the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace Obvitix.Tools.Rhino
{
    /// Thumbnail/button picker with no native-control whites — a custom Eto Drawable painted in the active
    /// theme palette. `Previews` supplies a painter per item.
    /// @param labels Tile labels.
    /// @param cols Columns per row; 0 wraps by the row budget.
    /// @param tips Optional per-tile tooltips.
    /// @param budget Row width budget used when no column count is given.
    public sealed class RadioGrid : Panel
    {
        /// <summary>
        /// Raised only by a mouse click that changes the selection, and any exception thrown by a
        /// handler is swallowed.
        /// </summary>
        public event EventHandler<EventArgs> SelectedIndexChanged;

        readonly IList<string> labels;
        readonly IList<string> tips;
        /// <summary>
        /// Keeps the constructor's column count so that Previews can reuse it when it is called
        /// without its own count.
        /// </summary>
        readonly int cols0;
        readonly int budget;
        /// <summary>
        /// Holds one Drawable per label, in label order; Build clears and refills it, and Redraw
        /// invalidates every entry.
        /// </summary>
        readonly List<Drawable> segs = new List<Drawable>();

        public const int RowBudget = 300;

        /// <summary>
        /// A value of -1 means no tile is selected; SelectedIndex does no range check, so an
        /// out-of-range value simply matches no tile.
        /// </summary>
        int sel = -1;
        bool draft;

        public RadioGrid(IList<string> labels, int cols = 0, IList<string> tips = null, int budget = RowBudget)
        {
            this.labels = labels;
            this.tips = tips;
            cols0 = cols;
            // Keeps the auto-wrap budget at 80 px or more; for example, a budget of 50 becomes 80.
            this.budget = Math.Max(80, budget);
            Build(null, cols);
        }

        const int ThumbW = 60, ThumbH = 42, LabelH = 20;
        const int ButtonH = 22;

        /// <summary>
        /// Index of the tile under the mouse, or -1; it only changes how tiles are painted.
        /// </summary>
        int hot = -1;

        public RadioGrid Previews(IList<Action<Graphics, RectangleF, Palette>> painters, int cols = 0)
        {
            if (painters == null)
                return this;
            // With no count given either here or in the constructor, 8 labels give 5 columns and 3
            // labels give 3 columns.
            if (cols <= 0)
                cols = cols0 > 0 ? cols0 : Math.Min(labels.Count, 5);

            Build(painters, cols);
            return this;
        }

        /// Draft mode — each tile shows a sketch-style thumbnail with the label below in accent color,
        /// 74 px tall with a 2 px accent frame worn as the selected state (no fill change, so sketches stay readable).
        /// @param painters Tile thumbnail painters.
        /// @param cols Columns per row.
        /// @returns Self, enabling fluent `new RadioGrid(...)` assignment.
        public RadioGrid Pictures(IList<Action<Graphics, RectangleF, Palette>> painters, int cols = 0)
        {
            if (painters == null)
                return this;
            // The flag is set before Previews runs so that Build's tile heights and the Paint
            // handlers see it; it is never turned off again.
            draft = true;
            return Previews(painters, cols);
        }

        public void Refresh()
        {
            // Only invalidates the existing tiles: the palette captured in Build is reused, and
            // the layout is not rebuilt.
            Redraw();
        }

        /// <summary>
        /// The thumbnail height in draft mode; the literal 50, 52, 53 and 54 in the draft paint
        /// code are all laid out against it.
        /// </summary>
        const int DraftH = 54;

        void Build(IList<Action<Graphics, RectangleF, Palette>> painters, int cols)
        {
            segs.Clear();
            // Width-budget wrapping is used only for plain buttons built without a column count;
            // thumbnail tiles always wrap by column count.
            bool auto = cols <= 0 && painters == null;
            if (cols <= 0)
                cols = Math.Max(1, labels.Count);

            var pal = Theme.Of("auto");
            var font = SystemFonts.Default();
            bool thumbs = painters != null;
            int tileW = 0;
            if (thumbs)
                foreach (string lab in labels)
                    tileW = Math.Max(tileW, (int)Math.Ceiling(font.MeasureString(lab).Width) + 14);
            // All thumbnail tiles share one width: the widest label plus 14 px, and at least 60
            // px. For example, a widest label measuring 70.2 px gives ceil 71 + 14 = 85.
            tileW = Math.Max(tileW, ThumbW);

            var col = new StackLayout { Orientation = Orientation.Vertical, Spacing = 3 };
            StackLayout row = null;
            int rowWidth = 0;
            for (int i = 0; i < labels.Count; i++)
            {
                int idx = i;
                string text = labels[i];
                // When there are fewer painters than labels, the extra tiles get no thumbnail.
                var paint = thumbs && i < painters.Count ? painters[i] : null;

                // Tile heights are 54 + 20 = 74 in draft mode, 42 + 20 = 62 for thumbnails, and 22
                // for buttons, whose width is the label width plus 16.
                var seg = thumbs
                    ? new Drawable { Height = (draft ? DraftH : ThumbH) + LabelH, Width = tileW }
                    : new Drawable { Height = ButtonH, Width = (int)Math.Ceiling(font.MeasureString(text).Width) + 16 };
                if (tips != null && i < tips.Count && !string.IsNullOrEmpty(tips[i])) seg.ToolTip = tips[i];

                // The whole paint body is wrapped in a try/catch, so a failure stops drawing that
                // tile and is not passed on.
                seg.Paint += (o, e) => { try {
                    var g = e.Graphics;
                    float w = seg.Width, h = seg.Height;
                    bool on = idx == sel;
                    g.Clear(pal.Bg);
                    if (!thumbs)
                    {
                        var fill = on ? Theme.Accent : idx == hot ? pal.Line : pal.Edit;
                        g.FillRectangle(fill, 0.5f, 0.5f, w - 1, h - 1);
                        g.DrawRectangle(on ? Theme.Accent : pal.Line, 0.5f, 0.5f, w - 1, h - 1);
                        var tc = on ? Colors.White : pal.Text;
                        var sz = g.MeasureString(font, text);
                        g.DrawText(font, tc, (w - sz.Width) / 2, (h - sz.Height) / 2, text);
                    }
                    else
                    {
                        if (draft)
                        {
                            var tb = new RectangleF(2, 2, w - 4, 50);
                            // The painter is clipped to the thumbnail rectangle with its transform
                            // saved, so its transforms and overdraw cannot spill onto the frame or
                            // the label; any exception it throws is swallowed.
                            if (paint != null) { g.SaveTransform(); try { g.SetClip(tb); g.AntiAlias = true;
                                paint(g, tb, pal); } catch { } finally { try { g.ResetClip(); g.RestoreTransform(); } catch { } } }
                            // Selection is shown only by the 2 px accent frame around the
                            // thumbnail area; otherwise the frame is a 1 px line, drawn in the
                            // faint colour while hovered.
                            if (on) { using (var hp = new Pen(Theme.Accent, 2)) g.DrawRectangle(hp, 1, 1, w - 2, 52); }
                            else g.DrawRectangle(idx == hot ? pal.Faint : pal.Line, 0.5f, 0.5f, w - 1, 53);
                            var lsz = g.MeasureString(font, text);
                            // Centres the label vertically in the 20 px band that starts at y =
                            // 54.
                            g.DrawText(font, on ? Theme.Accent : pal.Text, (w - lsz.Width) / 2, 54 + (LabelH - lsz.Height) / 2, text);
                        }
                        else
                        {
                            g.FillRectangle(pal.Edit, 0.5f, 0.5f, w - 1, h - 1);
                            if (paint != null) { var tb = new RectangleF(1, 1, w - 2, ThumbH - 1); g.SaveTransform();
                                try { g.SetClip(tb); g.AntiAlias = true; paint(g, tb, pal); } catch { } finally { try { g.ResetClip(); g.RestoreTransform(); } catch { } } }
                            // The label strip below the thumbnail, which is filled with accent
                            // when the tile is selected or with the line colour while hovered.
                            var band = new RectangleF(0.5f, ThumbH, w - 1, LabelH - 0.5f);
                            if (on) g.FillRectangle(Theme.Accent, band);
                            else if (idx == hot) g.FillRectangle(pal.Line, band);
                            g.DrawRectangle(on ? Theme.Accent : pal.Line, 0.5f, 0.5f, w - 1, h - 1);
                            // This inner rectangle thickens the selected outline to 2 px.
                            if (on) g.DrawRectangle(Theme.Accent, 1.5f, 1.5f, w - 3, h - 3);
                            var tc = on ? Colors.White : pal.Text;
                            var sz = g.MeasureString(font, text);
                            g.DrawText(font, tc, (w - sz.Width) / 2, ThumbH + (LabelH - sz.Height) / 2, text);
                        }
                    }
                } catch { } };

                // Clicking the tile that is already selected does nothing and raises no event.
                seg.MouseDown += (o, e) => { e.Handled = true; if (sel == idx) return;
                    // Every tile is repainted because the previously selected tile has to lose its
                    // highlight.
                    sel = idx; Redraw();
                    try { SelectedIndexChanged?.Invoke(this, EventArgs.Empty); } catch { } };

                seg.MouseEnter += (o, e) => { hot = idx; try { seg.Invalidate(); } catch { } };
                // hot is reset only if it still points at this tile, so an Enter on a neighbouring
                // tile that arrives first is not undone.
                seg.MouseLeave += (o, e) => { if (hot == idx) hot = -1; try { seg.Invalidate(); } catch { } };

                segs.Add(seg);

                // With auto wrapping, a new row starts when none exists yet or when the tile plus
                // its 3 px gap would pass the budget; for example, 250 + 3 + 60 = 313 > 300 starts
                // a new row. Otherwise a new row starts at each index that is a multiple of cols.
                bool wrap = auto ? row == null || rowWidth + 3 + seg.Width > budget : i % cols == 0;
                if (wrap)
                {
                    row = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 3 };
                    col.Items.Add(row);
                    // Starting at -3 cancels the first tile's gap, so rowWidth holds the tile
                    // widths plus the gaps between them.
                    rowWidth = -3;
                }
                row.Items.Add(seg);
                rowWidth += 3 + seg.Width;
            }

            // Replaces any layout left by an earlier Build.
            Content = col;
        }

        void Redraw()
        { foreach (var s in segs) try { s.Invalidate(); } catch { } }

        public int Count => segs.Count;

        public int SelectedIndex { get => sel;
            set { if (sel == value) return; sel = value; Redraw(); } }
    }

}
