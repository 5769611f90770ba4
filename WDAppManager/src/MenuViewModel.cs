/*
 * Builds the tray menu from the menu plugins Model imported, and owns the commands for viewing
 * notifications and quitting. SetupMenu clears the shared item list, adds the plugin items, and
 * always ends in AddAppManagerMenu, which appends the fixed entries and raises the Menu change.
 * CheckMenuChanged polls every plugin's MenuChanged handle without blocking and rebuilds when any
 * is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

using WDAppPlugin;
using WDLog;
using MVVM;
using WDMenu.Functions;
using WDMenu.Factories;

namespace WDAppManager
{
    internal class MenuViewModel : ObservableObject
    {
        readonly IMenuOption ViewNotificationMenu;

        internal MenuViewModel()
        {
            _menu = new List<IMenuItem>();
            // The notifications entry is created once and starts hidden. NotificationCount later
            // changes its text and visibility, and every rebuild re-adds this same object.
            ViewNotificationMenu = new MenuStringFormattedOption("0",
                                                                Locale.GetLocalizedString("APM_VIEW_NOTIFICATIONS_MULTI_mnu"),
                                                                null)
            {
                IsVisible = false,
                Command = ViewNotificationCommand
            };
            SetupMenu();
        }

        public void CheckMenuChanged()
        {
            if (Model.Instance.AppMenusPlugins == null) return;
            bool signalled = false;

            IEnumerable<IWDMenu> plugins = Model.Instance.AppMenusPlugins.OfType<IWDMenu>().OrderBy(x => x.AppName);
            if (null == plugins) return;
            foreach (IWDMenu menu in plugins)
            {
                try
                {
                    // The |= operator does not short-circuit, so WaitOne(0) runs on every plugin's
                    // handle even after one is found set. An exception from one plugin is
                    // swallowed so it cannot stop the poll.
                    signalled |= ((menu.MenuChanged != null) && menu.MenuChanged.WaitOne(0));
                }
                catch
                { }
            }
            if (signalled) SetupMenu();
        }

        public void SetupMenu()
        {
            _menu.Clear();
            try
            {
                if (Model.Instance.AppMenusPlugins == null) return;
                // Sorting by AppName keeps both the menu order and the tooltip stable. The query
                // is deferred, so it runs again for the Join, the Count and the loop.
                IEnumerable<IWDMenu> plugins = Model.Instance.AppMenusPlugins.OfType<IWDMenu>().OrderBy(x => x.AppName);
                if (null == plugins) return;
                string allAppNames = null;
                try
                {
                    allAppNames = string.Join(Environment.NewLine, plugins.Select(x => x.AppName));
                }
                catch
                {
                }
                // With plugins "A" and "B" the tooltip lists "A" and "B" on separate lines. With
                // no plugins, or if reading a name throws, the fixed fallback text is used.
                NotifyIconTip = (string.IsNullOrEmpty(allAppNames)) ? "DALMEVIA" : allAppNames;
                int pluginCount = plugins.Count();
                // A single plugin's items go straight to the top level. With several plugins, each
                // becomes one submenu titled with its AppName, and a plugin whose items throw is
                // logged and left out. For plugins "B" and "A" the result is A, B, separator,
                // notifications, quit.
                if (1 == pluginCount)
                {
                    IWDMenu menuPlugin = plugins.First();
                    _menu.AddRange(menuPlugin.MenuItems);
                }
                else
                {
                    foreach (IWDMenu menuPlugin in plugins)
                    {
                        try
                        {
                            _menu.Add(new MenuOption(menuPlugin.AppName, menuPlugin.MenuItems, null));
                        }
                        catch (Exception ex)
                        {
                            string location = this.GetType().Name + ": " + MethodBase.GetCurrentMethod();
                            Log.Logger.LogError(ex.Message, location, ex);
                        }
                    }
                }
                if (pluginCount > 0) _menu.Add(new MenuSeparator());
            }
            catch (Exception ex)
            {
                string location = this.GetType().Name + ": " + MethodBase.GetCurrentMethod();
                Log.Logger.LogError(ex.Message, location, ex);
            }
            finally
            {
                // Running in finally means the notifications and quit entries are added even after
                // the early returns or an exception, so the menu always offers Quit.
                AddAppManagerMenu();
            }
        }

        void AddAppManagerMenu()
        {
            _menu.Add(ViewNotificationMenu);
            _menu.Add(new MenuOption(Locale.GetLocalizedString("APM_QUIT_LIVEFILE_MAC_mnu"))
            {
                Command = QuitCommand
            });
            // Change is raised for Menu here because its contents changed; Menu gives a new copy,
            // so the view takes them.
            NotifyPropertyChanged(() => Menu);
        }

        public string NotifyIconTip { get; private set; }
        public IEnumerable<IMenuItem> Menu
        {
            get
            {
                return _menu.ToArray();
            }
        }
        public int NotificationCount
        {
            set
            {
                // A count of 3 sets the entry text to "3" and shows it; a count of 0 or less hides
                // it.
                ViewNotificationMenu.Text = value.ToString();
                ViewNotificationMenu.IsVisible = value > 0;
            }
        }

        protected void OnViewNotifications()
        {
            NotificationWindow.ShowInstance(Model.Instance.NotificationViewModel);
        }

        public void ViewNotifications() 
        {
            // BeginInvoke queues the window opening on the UI dispatcher and returns without
            // waiting. Without a dispatcher, the window opens on the calling thread.
            if (ObservableObject.Dispatcher != null)
                ObservableObject.Dispatcher.BeginInvoke(new Action(() => { OnViewNotifications(); }));
            else
                OnViewNotifications();
        }
        protected virtual ICommand ViewNotificationCommand
        {
            get
            {
                if (viewNotificationCommand == null)
                    viewNotificationCommand = new RelayCommand((param) => ViewNotifications());
                return viewNotificationCommand;
            }
        }
        protected ICommand viewNotificationCommand;

        public virtual ICommand QuitCommand
        {
            get
            {
                if (quitCommand == null)
                    quitCommand = new RelayCommand((param) => Exit());
                return quitCommand;
            }
        }
        protected ICommand quitCommand;

        protected void ExitAsync(object state)
        {
            Model.Instance.Exit();
        }
        public void Exit()
        {
            // Queuing on the thread pool lets the command return at once. Model.Exit then posts
            // the actual shutdown to the dispatcher.
            ThreadPool.QueueUserWorkItem(this.ExitAsync);
        }
        readonly List<IMenuItem> _menu;
    }
}
