/*
 * Shows the notification list in one window, which is created on the first request and reused
 * until it is closed. ShowInstance builds the window with the view model as its data context, then
 * shows and activates it. OnClosed clears the static reference, so the next call creates a new
 * window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using WDLocale;
using System.Threading;

namespace WDAppManager
{
    /// <summary>
    /// Interaction logic for NotificationWindow.xaml
    /// </summary>
    public partial class NotificationWindow : Window
    {
        static NotificationWindow _instance;

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _instance = null;
        }

        internal static void ShowInstance(NotificationViewModel viewmodel)
        {
            if (_instance == null)
            {
                // CompareExchange stores the new window only if no other call stored one first; a
                // window that loses is never shown.
                Interlocked.CompareExchange(ref _instance, new NotificationWindow(viewmodel), null);
            }
            if (_instance != null)
            {
                _instance.Show();
                _instance.Activate();
            }
        }

        private NotificationWindow(NotificationViewModel viewmodel)
        {
            InitializeComponent();
            this.DataContext = viewmodel;
            this.FontSize = 12.0;
            this.FontFamily = LocaleMgr.Instance.Font;
        }

        private void CloseCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            this.Close();
        }

    }
}
