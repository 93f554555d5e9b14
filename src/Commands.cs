using System;
using System.Windows.Input;

namespace Prog_9022РТ018
{
    /// <summary>
    /// Команда, выполняющая действие с параметром
    /// </summary>
    public class ParametrizedCommand : ICommand
    {
        private Action<object> action;

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public ParametrizedCommand(Action<object> action)
        {
            this.action = action;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            action(parameter);
        }
    }

    /// <summary>
    /// Команда кнопки
    /// </summary>
    public class ButtonClickCommand : ParametrizedCommand
    {
        public ButtonClickCommand(Action action) : base(o => action()) { }
    }

    /// <summary>
    /// Команда пункта меню
    /// </summary>
    public class MenuCommand : ParametrizedCommand
    {
        public MenuCommand(Action action) : base(o => action()) { }
    }
}
