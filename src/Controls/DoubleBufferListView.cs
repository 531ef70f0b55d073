using System.Windows.Forms;

namespace AlsaLix.Controls
{
    /// <summary>
    /// Double buffered ListView class
    /// SetStyle(ControlStyles.DoubleBuffer | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true) must be repeatedly set to all System.Windows.Forms.ListView Controls.
    /// This class applies SetStyle to the Controls to prevent flickering of scrollbars etc. that occurs when the list is updated.
    /// </summary>
    public class DoubleBufferListView : ListView
    {
        public DoubleBufferListView()
        {
            this.SetStyle(ControlStyles.DoubleBuffer | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            // UpdateStyles reapplies the style bits just set, so the double-buffered painting
            // takes effect for this instance straight away.
            this.UpdateStyles();
        }
    }
}
