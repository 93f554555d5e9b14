/*
 * Thread-safe message log for the UI: write-only properties append typed entries from any thread,
 * and menu commands copy the selection, copy everything or clear it. All access to the collection
 * goes through one lock object, which is also registered with WPF so bound lists read it under the
 * same lock.
 */
using System.Collections.ObjectModel;
using System;
using System.Text;
using System.Windows.Input;
using Prog_9022РТ018.Model.Chip;

namespace Prog_9022РТ018.ViewModel
{
    public class logVM : BaseVM
    {
        private object lockObj = new object();
        public ICommand copyCommand { get; }
        public ICommand copyAllCommand { get; }
        public ICommand clearCommand { get; }
        private ObservableCollection<logItem> messages;
        private logItem selected;

        public logVM()
        {
            copyCommand = new MenuCommand
            (
                () =>
                {
                    // With no selected item there is nothing to copy.
                    if (Selected != null) System.Windows.Clipboard.SetText(Selected.Text);
                }
            );
            copyAllCommand = new MenuCommand
            (
                () =>
                {
                    StringBuilder sb = new StringBuilder();
                    // Text is gathered under the lock, but the clipboard is set after the lock is
                    // released.
                    lock (lockObj)
                    {
                        foreach (var item in Messages)
                        {
                            sb.AppendLine(item.Text);
                        }
                    }
                    System.Windows.Clipboard.SetText(sb.ToString());
                }
            );
            clearCommand = new MenuCommand
            (
                () => { lock (lockObj) Messages.Clear(); }
            );
            Messages = new ObservableCollection<logItem>();
            // Registers the lock with WPF so adds from worker threads can raise change events that
            // the bound view handles; this must follow creating the collection it names.
            System.Windows.Data.BindingOperations.EnableCollectionSynchronization(Messages, lockObj);
        }

        public ObservableCollection<logItem> Messages
        {
            get
            {
                return messages;
            }
            set
            {
                messages = value;
                notify();
            }
        }

        public logItem Selected
        {
            get
            {
                return selected;
            }
            set
            {
                selected = value;
                notify();
            }
        }

        public string Debug { set => print(value, direction.output, type.dbg); }

        public string Error { set => print(value, direction.output, type.err); }

        /// <summary>
        /// Info entries are marked as input; the other three setters write as output.
        /// </summary>
        public string Info { set => print(value, direction.input, type.inf); }

        public string Done { set => print(value, direction.output, type.ok); }

        public bool showDbg { get; set; }

        /// <summary>
        /// Every log setter lands here; locking keeps adds ordered against clear and copy-all.
        /// </summary>
        private void print(string text, direction dir, type typ)
        {
            lock (lockObj) Messages.Add(new logItem(text, dir, typ));
        }
    }
}
