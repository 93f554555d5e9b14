using System.Windows;

namespace Prog_9022РТ018
{
    /// <summary>
    /// Логика взаимодействия для DialogContainer.xaml
    /// </summary>
    public partial class DialogContainer : Window
    {
        public DialogContainer()
        {
            InitializeComponent();
        }
    }
}
