/*
 * Code-behind for the main view, plus a list box that keeps the newest added item in view.
 */
using System.Collections.Specialized;
using System.Windows.Controls;

namespace Prog_9022РТ018.View
{
    /// <summary>
    /// Логика взаимодействия для mainWnd.xaml
    /// </summary>
    public partial class mainWnd : UserControl
    {
        public mainWnd()
        {
            InitializeComponent();
        }
    }

    class ScrollingListBox : ListBox
    {
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            // Deferred through the dispatcher so the new item's container exists when scrolling.
            // When NewItems is null, as after a clear, count stays 0 and nothing scrolls.
            Dispatcher.BeginInvoke((System.Action)delegate
            {
                int count = 0;
                try
                {
                    count = e.NewItems.Count;
                }
                catch
                {

                }

                if (count > 0) ScrollIntoView(e.NewItems[count - 1]);
            });
        }
    }
}
