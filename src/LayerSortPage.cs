/*
 * Shows the LayerSort scope as a two-choice radio grid. It reads the shared
 * LayerSortSettings.Current when the page is filled, and writes and saves the choice on each
 * change, mapping between grid positions and entries of LayerSortSettings.Scopes by index.
 */
using System;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    // Whether LayerSort reorders every level of the tree or only the group of the
    // current layer.
    public sealed class LayerSortPage : SettingsPage
    {
        private RadioGrid scope;

        public override string Title { get { return T("LayerSort 設定", "LayerSort Settings"); } }

        protected override Eto.Forms.Control Create()
        {
            scope = Pick(new[] { "All", "Current parent" }, new[]
            {
                T("すべての階層を並べ替える", "sort every level of the tree"),
                T("現在レイヤと同じ親の中だけ", "only the current layer and its siblings"),
            }, 0, null);
            var l = Body();
            l.Rows.Add(new Eto.Forms.TableRow(Caption(T("範囲", "Scope")), scope));
            l.Rows.Add(new Eto.Forms.TableRow(null, Note(T("自然順 (2F は 10F より前)", "natural order (2F before 10F)"))));
            return l;
        }

        protected override void Fill()
        {
            // If the stored scope is not in Scopes, IndexOf gives -1 and Max turns it into 0, so
            // the first choice is shown.
            scope.SelectedIndex = Math.Max(0, Array.IndexOf(LayerSortSettings.Scopes, LayerSortSettings.Current.Scope));
        }

        protected override void Changed()
        {
            var l = LayerSortSettings.Current;
            // A SelectedIndex of -1 (nothing picked) falls back to the first scope.
            l.Scope = LayerSortSettings.Scopes[Math.Max(0, scope.SelectedIndex)];
            l.Save();
        }

        protected override void Reset()
        {
            LayerSortSettings.Current.Reset();
        }
    }
}
