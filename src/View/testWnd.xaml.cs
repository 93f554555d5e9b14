using System.Windows.Controls;

namespace Prog_9022РТ018.View
{
    /// <summary>
    /// Логика взаимодействия для testWnd.xaml
    /// </summary>
    public partial class testWnd : UserControl
    {
        public testWnd()
        {
            InitializeComponent();
        }
    }
}
