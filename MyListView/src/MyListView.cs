/*
 * Subclasses ListView only to turn on optimized double buffering, which reduces repaint flicker.
 */
using System.Windows.Forms;

namespace MyListView
{
    public class MyListView : ListView
    {
        public MyListView() : base()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
        }
    }
}
