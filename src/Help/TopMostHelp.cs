/*
 * Brings the installer's main window to the front and provides a single-instance application base.
 */
using Microsoft.VisualBasic.ApplicationServices;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace AutoXSetup.Help
{
    public class TopMostHelp
    {
        [DllImport("User32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);
        [DllImport("user32.dll")]
        public static extern int SetForegroundWindow(IntPtr hWnd);

        public static void TopMostWindows()
        {
            // Dispatcher.Invoke runs the block on the UI thread and waits for it; when there is no
            // Application, the call is skipped.
            Application.Current?.Dispatcher.Invoke(() =>
            {

                if (Application.Current?.MainWindow is not null)
                {
                    if (!Application.Current.MainWindow.IsVisible)
                    {
                        Application.Current.MainWindow.Show();
                    }
                    var wptr = new WindowInteropHelper(Application.Current.MainWindow).Handle;
                    // 1 is the Win32 SW_SHOWNORMAL command, which restores a minimized window
                    // before SetForegroundWindow.
                    ShowWindowAsync(wptr, 1);
                    SetForegroundWindow(wptr);
                }
            });

        }

    }
    public class WindowSingleInstanceHelp : WindowsFormsApplicationBase
    {

        public WindowSingleInstanceHelp()
        {
            this.IsSingleInstance = true;
        }
        protected override bool OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs e)
        {
            base.OnStartup(e);
            // Returning false stops the VB application base from going on to create its own main
            // form and message loop.
            return false;
        }

    }
}
