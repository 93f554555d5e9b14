/*
 * View model for a progress dialog with overall and step progress. Workers report boxed float
 * values through Total and Sub, and the handlers copy them into bound properties. Cancel runs
 * onCancel, while closeCmd and Dismiss raise closeAction, which the window service uses to close
 * the dialog.
 */
using Prog_9022РТ018.Model.Chip;
using System;

namespace Prog_9022РТ018.ViewModel
{
    public class progressVM : BaseVM
    {
        private Actions action;
        private float prog;
        private float subprog;
        public ParametrizedCommand closeCmd { get;}
        public ButtonClickCommand cancelCmd { get;}
        public Action onCancel;

        public event Action closeAction;

        public progressVM()
        {
            // Progress<T> captures the current synchronization context when built, so creating
            // this on the UI thread makes reports from worker threads arrive on it.
            Total = new Progress<object>();
            Sub = new Progress<object>();
            ((Progress<object>)Total).ProgressChanged += TotalChanged;
            ((Progress<object>)Sub).ProgressChanged += SubChanged;
            closeCmd = new ParametrizedCommand
            (
                o => closeAction?.Invoke()
            );
            cancelCmd = new ButtonClickCommand
            (
                () => onCancel?.Invoke()
            );
            Progress = 0;
            SubProgress = 0;
        }

        public Actions Action
        {
            get
            {
                return action;
            }
            set
            {
                action = value;
                notify();
            }
        }

        public float Progress
        {
            get
            {
                return prog;
            }
            set
            {
                prog = value;
                notify();
            }
        }

        public float SubProgress
        {
            get
            {
                return subprog;
            }
            set
            {
                subprog = value;
                notify();
            }
        }

        public IProgress<object> Total { get; }
        public IProgress<object> Sub { get; }

        private void SubChanged(object sender, object e)
        {
            // The payload must be a boxed float; any other type fails the unboxing cast.
            SubProgress = (float)e;
        }

        private void TotalChanged(object sender, object e)
        {
            float val = (float)e;
            // Overall progress drops its fraction, e.g. a report of 42.7 shows as 42.
            Progress = (int)val;
        }

        public void Dismiss()
        {
            closeAction?.Invoke();
        }
    }
}
