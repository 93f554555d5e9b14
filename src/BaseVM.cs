/*
 * Base for the view models: raises property change notifications for bindings and carries the
 * onClose callback that the window service assigns.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Prog_9022РТ018
{
    public abstract class BaseVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public Action onClose;

        protected void notify([CallerMemberName]string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
