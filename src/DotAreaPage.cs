/*
 * Settings page for DotArea that shows only the shared DotPage rows, bound to
 * DotAreaSettings.Current.
 */
namespace Obvitix.Tools.Rhino
{
    /// <summary>DotArea — 共通筆記行だけの面。測るのは面積。</summary>
    public sealed class DotAreaPage : DotPage
    {
        public override string Title { get { return string.Format(T("{0} 設定", "{0} Settings"), "DotArea"); } }
        protected override DotSettings S { get { return DotAreaSettings.Current; } }
        protected override string Remark { get { return T("閉じた平面曲線・面・メッシュ・ハッチの面積を、図心にドットで残します", "area of closed planar curves, surfaces, meshes and hatches, as a dot at the area centroid"); } }
    }
}
