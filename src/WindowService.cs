/*
 * Singleton that creates and tracks the application's windows. ShowWindow picks a view for a view
 * model, restores the window's saved position and, for the first window, hooks its message loop to
 * forward USB device arrivals and removals to that window's view model. Window positions are
 * written to a per-title resource file on closing and read back when the window is next shown.
 * Dialogs are owned by and sized to the first window, and the file dialogs report the chosen path
 * and filter index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using Prog_9022РТ018.ViewModel;
using Prog_9022РТ018.View;
using System.ComponentModel;
using System.Resources;

namespace Prog_9022РТ018
{
    public class WindowService : IWindowService
    {
        private static WindowService instance;

        /// <summary>
        /// Win32 device change message and its wParam codes for a device arriving and finishing
        /// removal.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        /// <summary>
        /// The first entry is treated as the main window by getMain, the dialogs and the device
        /// hook.
        /// </summary>
        List<WindowContainer> windowList = new List<WindowContainer>();

        private WindowService() { }

        private Window getMain()
        {
            return windowList[0];
        }

        public static WindowService getInstance()
        {
            if (instance == null)
            {
                instance = new WindowService();
            }
            return instance;
        }

        public void ShowWindow(BaseVM viewModel)
        {
            // A window whose data context already has the view model's type is reused and brought
            // to front instead of built again.
            WindowContainer window = Application.Current.Windows.OfType<WindowContainer>().FirstOrDefault(x => x.DataContext?.GetType() == viewModel.GetType());

            if (window == null)
            {
                if (viewModel is mainVM)
                {
                    window = new WindowContainer { Content = new mainWnd() };
                }
                if (viewModel is testVM)
                {
                    window = new WindowContainer { Content = new testWnd() };
                }
                
                window.DataContext = viewModel;
                // Any view model's onClose closes the main window, not its own.
                viewModel.onClose = WindowService_onClose;
                windowList.Add(window);

                window.Top = 0;
                window.Left = 0;
                try
                {
                    // The file is the one Window_Closing writes for this title; if it is missing
                    // or unreadable, the catch leaves the window at 0,0.
                    ResourceSet restore = new ResourceSet(@".\"+window.Title+ @".resx");
                    object ptop = restore.GetObject("Top");
                    object pleft = restore.GetObject("Left");
                    window.Top = Convert.ToInt32(ptop);
                    window.Left = Convert.ToInt32(pleft);
                    restore.Close();
                }
                catch { }
                window.Show();

                // Only the first window shown gets the hook, matching getMain, which WndProc uses
                // to reach the listener.
                if (windowList.Count == 1)
                {
                    (PresentationSource.FromVisual(window) as HwndSource).AddHook(WndProc);
                }

            }
            else
            {
                window.Activate();
            }
            window.Closing += Window_Closing;
        }

        private void WindowService_onClose()
        {
            getMain()?.Close();
        }

        public void ShowDialog(progressVM viewModel)
        {
            DialogContainer window = Application.Current.Windows.OfType<DialogContainer>().FirstOrDefault(x => (x.Content as Control)?.DataContext?.GetType() == viewModel.GetType());

            if (window == null && viewModel != null)
            {
                Control ctr_wnd = new progressWnd();
                ctr_wnd.DataContext = viewModel;
                // The lambda captures the variable window, not its current null value, so it
                // closes the container assigned on the next line.
                viewModel.closeAction += () => window.Close();
                window = new DialogContainer { Content = ctr_wnd };
            }

            // Dialogs are centered on and owned by the main window, and take its size.
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Window main = getMain();
            if (main != null)
            {
                window.Owner = main;
                window.Height = main.Height;
                window.Width = main.Width;
            }
            window.Closing += Window_Closing;
            window.Show();

        }

        public void ShowDialog(confirmationVM viewModel)
        {
            DialogContainer window = Application.Current.Windows.OfType<DialogContainer>().FirstOrDefault(x => x.Content?.GetType() == viewModel.GetType());

            if (window == null && viewModel != null)
            {
                Control ctr_wnd = new confirmationWnd();
                ctr_wnd.DataContext = viewModel;
                viewModel.closeAction += () => window.Close();
                window = new DialogContainer { Content = ctr_wnd };
            }

            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Window main = getMain();
            if (main != null)
            {
                window.Owner = main;
                window.Height = main.Height;
                window.Width = main.Width;
            }
            window.Closing += Window_Closing;
            window.Show();
        }

        public bool SaveDialog(ref int filter, ref string path)
        {
            System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
            sfd.Filter = "32-разрядные (*.bin32)|*.bin32|40-разрядные (*.bin40)|*.bin40";
            System.Windows.Forms.DialogResult dr = sfd.ShowDialog();
            // FilterIndex is 1-based: 1 for the 32-bit filter, 2 for the 40-bit one. Path and
            // filter are written even when the user cancels; only the return value tells the
            // difference.
            filter = sfd.FilterIndex;
            path = sfd.FileName;
            return dr == System.Windows.Forms.DialogResult.OK;
        }

        public bool OpenDialog(ref int filter, ref string path)
        {
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.Filter = "32-разрядные (*.bin32)|*.bin32|40-разрядные (*.bin40)|*.bin40";
            System.Windows.Forms.DialogResult dr = ofd.ShowDialog();
            filter = ofd.FilterIndex;
            path = ofd.FileName;
            return dr == System.Windows.Forms.DialogResult.OK;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Window w = (Window)sender;
            // Dialogs keep no saved position; only top-level containers write their Top and Left.
            if (w is DialogContainer) return;
            ResourceWriter resourcewriter = new ResourceWriter(@".\" + w.Title + ".resx");
            resourcewriter.AddResource("Top", w.Top);
            resourcewriter.AddResource("Left", w.Left);
            resourcewriter.Close();
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                int wpVal = (int)wParam;

                // The main window's view model must implement IUsbListener, or this cast throws.
                if ((wpVal == DBT_DEVICEARRIVAL) || (wpVal == DBT_DEVICEREMOVECOMPLETE))
                {
                    ((IUsbListener)getMain().DataContext).onUsbDeviceChanged();
                }
            }
            // Returning zero without setting handled lets the message continue to default
            // processing.
            return IntPtr.Zero;
        }
    }
}
