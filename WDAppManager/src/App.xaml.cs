using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using MVVM;

namespace WDAppManager
{
    /// <summary>
    /// The tray application: one instance a user, hosting the plugins in Plugins/.
    /// </summary>
    public partial class App : Application
    {
        private EventWaitHandle _relaunch;
        private PipeManager _pipeManager;
        private DispatcherTimer _menuTimer;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ObservableObject.Dispatcher = Dispatcher;

            // A second instance has the running one do its default action, and ends.
            bool createdNew;
            _relaunch = new EventWaitHandle(false, EventResetMode.AutoReset, Model.RelaunchEventName, out createdNew);
            if (!createdNew)
            {
                _relaunch.Set();
                Shutdown();
                return;
            }

            Model model = Model.Instance;
            // The menu comes first: notifications and the exit callback use it.
            model.InitializeMenuPlugins();
            model.RegisterWaitHandles();
            model.InitializeNotificationPlugins();
            model.InitializePlugins();
            model.ProcessCommandLine();

            _pipeManager = new PipeManager();
            _pipeManager.Start();

            var window = new NotifyIconWindow(model.MenuViewModel);
            // The icon is otherwise created on Loaded, after notifications already queued could show a tip.
            window.TrayIcon.ForceCreate(false);
            model.NotificationViewModel.NotificationBallonTipEvent += (sender, tip) => window.TrayIcon.ShowNotification(tip.TipTitle, tip.TipText);
            window.Show();

            // Menu plugins signal MenuChanged; the menu is read again when one has.
            _menuTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (sender, args) => model.MenuViewModel.CheckMenuChanged(), Dispatcher);
            _menuTimer.Start();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The pipe servers' threads wait for connections in the foreground, so they are stopped.
            if (_pipeManager != null)
                _pipeManager.Stop();
            if (_menuTimer != null)
                _menuTimer.Stop();
            base.OnExit(e);
        }
    }
}
