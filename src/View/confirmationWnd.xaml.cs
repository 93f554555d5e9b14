using System.Windows.Controls;

namespace Prog_9022РТ018.View
{
    /// <summary>
    /// Логика взаимодействия для confirmationWnd.xaml
    /// </summary>
    public partial class confirmationWnd : UserControl
    {
        public confirmationWnd()
        {
            InitializeComponent();
        }
    }
}
