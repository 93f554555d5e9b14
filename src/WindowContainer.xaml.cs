/*
 * Host window for the main and test views; pressing the left mouse button anywhere on it lets the
 * user drag the window.
 */
using System.Windows;
using System.Windows.Input;

namespace Prog_9022РТ018
{
    /// <summary>
    /// Логика взаимодействия для WindowContainer.xaml
    /// </summary>
    public partial class WindowContainer : Window
    {
        public WindowContainer()
        {
            InitializeComponent();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
    }
}
