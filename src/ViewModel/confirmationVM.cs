/*
 * View model for a yes/no dialog: each command runs its optional callback, then raises
 * closeAction, which the window service wires to close the dialog window.
 */
using System;

namespace Prog_9022РТ018.ViewModel
{
    public class confirmationVM : BaseVM
    {
        private string message;
        public ButtonClickCommand yesCommand { get;}
        public ButtonClickCommand noCommand { get;}
        public Action onYes;
        public Action onNo;

        public confirmationVM()
        {
            yesCommand = new ButtonClickCommand
            (
                () =>
                {
                    onYes?.Invoke();
                    // Raised after the callback so the handler runs while the dialog is still
                    // open.
                    closeAction?.Invoke();
                }
            );
            noCommand = new ButtonClickCommand
            (
                () =>
                {
                    onNo?.Invoke();
                    closeAction?.Invoke();
                }
            );
        }

        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
                notify();
            }
        }

        public event Action closeAction;
    }
}
