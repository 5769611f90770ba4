/*
 * Hosts the tray icon and its menu in a WPF window bound to the menu view model. Once loaded, it
 * adds the tool-window extended style, which keeps the window off the taskbar and out of the
 * Alt+Tab list. SetWindowLong wraps the Win32 setter: it calls SetWindowLong or SetWindowLongPtr
 * depending on pointer size and turns a failure into a Win32Exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Globalization;
using WDLocale;
using WDAppPlugin;

namespace WDAppManager
{
    /// <summary>
    /// Interaction logic for NotifyIconWindow.xaml
    /// </summary>
    public partial class NotifyIconWindow : Window
    {
        /// <summary>
        /// Only the extended style this window adds is declared.
        /// </summary>
        [Flags]
        public enum ExtendedWindowStyles
        {
            WS_EX_TOOLWINDOW = 0x00000080,
        }

        public enum GetWindowLongFields
        {
            GWL_EXSTYLE = (-20),
        }

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", SetLastError = true)]
        private static extern IntPtr IntSetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
        private static extern Int32 IntSetWindowLong(IntPtr hWnd, int nIndex, Int32 dwNewLong);

        [DllImport("Kernel32.dll", EntryPoint = "SetLastError")]
        public static extern void SetLastError(int dwErrorCode);

        /// <summary>
        /// Culture of the calling thread, read again on each access.
        /// </summary>
        public static CultureInfo CurrentCulture
        {
            get
            {
                return System.Threading.Thread.CurrentThread.CurrentCulture;
            }
        }

        internal NotifyIconWindow(MenuViewModel viewmodel)
        {
            InitializeComponent();
            // The resource is internal, which x:Static in the XAML cannot reach.
            TrayIcon.Icon = Properties.Resources.Icon_SystemTray_WD;
            this.DataContext = viewmodel;
            this.FontSize = 12.0;
            this.FontFamily = LocaleMgr.Instance.Font;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowInteropHelper wndHelper = new WindowInteropHelper(this);

            // Runs on Loaded, when the window handle exists; it reads the extended style, ORs in
            // WS_EX_TOOLWINDOW and writes it back, so the other style bits are kept.
            int exStyle = (int)GetWindowLong(wndHelper.Handle, (int)GetWindowLongFields.GWL_EXSTYLE);

            exStyle |= (int)ExtendedWindowStyles.WS_EX_TOOLWINDOW;
            SetWindowLong(wndHelper.Handle, (int)GetWindowLongFields.GWL_EXSTYLE, (IntPtr)exStyle);
        }

        /// <summary>
        /// Returns the previous value. A zero result is a failure only when the error code read
        /// right after the call is nonzero, since zero can also be a valid previous value.
        /// </summary>
        public static IntPtr SetWindowLong(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        {
            int error = 0;
            IntPtr result = IntPtr.Zero;
            // Win32 SetWindowLong doesn't clear error on success
            SetLastError(0);

            // IntPtr.Size of 4 means a 32-bit process, where the new value is cut to 32 bits for
            // SetWindowLong.
            if (IntPtr.Size == 4)
            {
                // use SetWindowLong
                Int32 tempResult = IntSetWindowLong(hWnd, nIndex, IntPtrToInt32(dwNewLong));
                error = Marshal.GetLastWin32Error();
                result = new IntPtr(tempResult);
            }
            else
            {
                // use SetWindowLongPtr
                result = IntSetWindowLongPtr(hWnd, nIndex, dwNewLong);
                error = Marshal.GetLastWin32Error();
            }
            if ((result == IntPtr.Zero) && (error != 0))
            {
                throw new System.ComponentModel.Win32Exception(error);
            }
            return result;
        }
        /// <summary>
        /// Keeps the low 32 bits with no overflow check; e.g. 0x100000080 becomes 0x80.
        /// </summary>
        private static int IntPtrToInt32(IntPtr intPtr)
        {
            return unchecked((int)intPtr.ToInt64());
        }
    }
}
