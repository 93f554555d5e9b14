using System.Windows.Controls;

namespace Prog_9022РТ018.View
{
    /// <summary>
    /// Логика взаимодействия для progressWnd.xaml
    /// </summary>
    public partial class progressWnd : UserControl
    {
        public progressWnd()
        {
            InitializeComponent();
        }
    }
}
