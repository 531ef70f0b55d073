/*
 * Orders list view items by the text of one subitem column, ascending or descending; with Order
 * set to None, every pair compares as equal.
 */
using System.Collections;
using System.Windows.Forms;

namespace AlsaLix.Tools.Comparers
{
    /// <summary>
    /// 按列的文字排序列表视图
    /// </summary>
    internal class ListViewItemComparer : IComparer
    {
        public int SortColumn { get; set; }

        public SortOrder Order { get; set; } = SortOrder.None;

        public int Compare(object x, object y)
        {
            if (Order == SortOrder.None) return 0;
            // string.Compare is culture-sensitive. A missing column counts as "", which sorts
            // before any non-empty text.
            var result = string.Compare(Text((ListViewItem) x), Text((ListViewItem) y));
            // Negating the result reverses the order for Descending.
            return Order == SortOrder.Ascending ? result : -result;
        }

        private string Text(ListViewItem item) => SortColumn < item.SubItems.Count ? item.SubItems[SortColumn].Text : string.Empty;
    }
}
