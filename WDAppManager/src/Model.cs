/*
 * Holds the single app-wide model. At construction it imports plugins through MEF, then creates
 * two named events. It starts and stops plugins, and it routes relaunch signals, command-line
 * arguments and external notifications to the matching plugin. The view models are created on the
 * finished instance and read plugins back through Instance. A set exit event goes through the menu
 * view model to Exit, while a set relaunch event runs the first menu plugin's default action on
 * the dispatcher. Exit disposes menu and notification plugins once, stops the app plugins and
 * shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

using MVVM;
using WDAppPlugin;
using WDMenu.Factories;
using WDNotify.Factories;
using WDNotify.Functions;

namespace WDAppManager
{
    class Model
    {
		CompositionContainer _container;
        private void ExitCallback(object state, bool timeOut)
        {
            // Goes through the menu view model, which queues Model.Exit on the thread pool, so
            // InitializeMenuPlugins must have run before the exit event can be handled.
            _menuViewModel.Exit();
        }
        private void RelaunchCallback(object state, bool timeOut)
        {
            DoDefaultActions();
        }
        private void OnDoDefaultActions()
        {
            try
            {
                if (AppMenusPlugins == null) return;
                // Takes the first menu plugin in import order, not sorted by AppName as the menu
                // is, and does nothing when none was imported.
                IWDMenu activeApp = AppMenusPlugins.FirstOrDefault();
                if (activeApp != null)
                {
                    activeApp.DoDefaultAction();
                }
            }
            catch (Exception ex)
            {
                Log.Logger.LogError(ex.ToString(), "WDAppManager.Model.OnDoDefaultActions");
            }
        }

        private void DoDefaultActions() 
        {
            // Relaunch callbacks arrive on a thread-pool thread, so the default action is posted
            // to the UI dispatcher when one exists.
            if (ObservableObject.Dispatcher != null)
                ObservableObject.Dispatcher.BeginInvoke(new Action(() => { OnDoDefaultActions(); }));
            else
                OnDoDefaultActions();
        }

        public void Exit()
        {
            // Only disposal is guarded by _exited; stopping the app plugins and requesting
            // shutdown happen on each call.
            if (!_exited)
            {
                _exited = true;
                try
                {
                    // If no menu plugins were imported this throws on null, and the outer catch
                    // moves on to the notification plugins. Each Dispose has its own try, so one
                    // failure does not skip the rest.
                    var menus = AppMenusPlugins.OfType<IWDMenu>();
                    foreach (IWDMenu plugin in menus)
                    {
                        try
                        {
                            plugin.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                { }
                try
                {
                    var notifyPlugins = AppNotifyPlugins;
                    foreach (IWDNotify notificationPlugin in notifyPlugins)
                    {
                        try
                        {
                            notificationPlugin.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                { }
            }
            foreach (IAppPlugin plugin in AppPlugins)
            {
                try
                {
                    plugin.Stop();
                }
                catch
                { }
            }

            try
            {
                // Exit is reached from a thread-pool thread, so the shutdown is posted to the
                // dispatcher when one is available.
                if (ObservableObject.Dispatcher != null)
                    ObservableObject.Dispatcher.BeginInvoke(new Action(() => { Application.Current.Shutdown(); }));
                else
                    Application.Current.Shutdown();
            }
            catch
            { }
        }

        /// <summary>
        /// The named event another instance sets to have this one do its default action.
        /// </summary>
        internal const string RelaunchEventName = "WDAppManager-RELAUNCH-EVENT-B5B6B585-FFCF-4E78-8083-5C53B7A461EF";

        internal EventWaitHandle RelaunchWDAppManager;
        internal EventWaitHandle ExitEvent;
        private Model()
        {
            // Set before Compose so AppPlugins is never null when the Plugins folder is missing or
            // composition throws. The two other import lists stay null in those cases, hence the
            // null checks elsewhere.
            AppPlugins = Enumerable.Empty<IAppPlugin>();
            Compose();

            // A named event is shared across processes, and when it already exists the
            // initial-state argument is ignored. Reset therefore clears any signal left set before
            // this instance starts waiting.
            ExitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "WDAppManager-EXIT-EVENT-BE44F380-7CD0-403A-9CFD-967D30F366C1");
            ExitEvent.Reset();
            // Auto-reset means each Set releases one wait and clears itself, so each relaunch
            // signal leads to one default action.
            RelaunchWDAppManager = new EventWaitHandle(false, EventResetMode.AutoReset, RelaunchEventName);
        }

        [ImportMany(typeof(WDAppPlugin.IAppPlugin), AllowRecomposition = false)]
        public IEnumerable<IAppPlugin> AppPlugins { get; private set; }

        public void RegisterWaitHandles()
        {
            // Both waits have no timeout (-1). The exit wait fires once and is then dropped, while
            // the relaunch wait stays registered and runs its callback for every signal.
            ThreadPool.RegisterWaitForSingleObject(ExitEvent, ExitCallback, null, -1, true);
            ThreadPool.RegisterWaitForSingleObject(RelaunchWDAppManager, RelaunchCallback, null, -1, false);
        }

        public void InitializeMenuPlugins()
        {
            _menuViewModel = new MenuViewModel();
        }

        public void InitializeNotificationPlugins()
        {
            _notificationViewModel = new NotificationViewModel();
        }

        public void InitializePlugins()
        {
            try
            {
                foreach (var plugin in AppPlugins)
                {
                    // Each Start has its own try, so one failing plugin is logged and the others
                    // still start.
                    try
                    {
                        plugin.Start();
                    }
                    catch (Exception ex)
                    {
                        Log.Logger.LogError(ex.ToString(), "WDAppManager.Model.InitializePlugins - plugin.Start()");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Logger.LogError(ex.ToString(), "WDAppManager.Model.InitializePlugins");
            }
        }

        [ImportMany(typeof(IWDMenu), AllowRecomposition = false)]
        public IEnumerable<IWDMenu> AppMenusPlugins { get; private set; }

        [ImportMany(typeof(IWDNotify), AllowRecomposition = false)]
        public IEnumerable<IWDNotify> AppNotifyPlugins { get; private set; }

        public void ProcessCommandLine()
        {
            try
            {
                if (AppMenusPlugins == null) return;
                // The first argument is normally the executable path, which matches no plugin.
                // Each argument is compared case-sensitively with every plugin's
                // LaunchCommandArgument, and the first match runs its default action.
                string[] commandLineArgs = Environment.GetCommandLineArgs();
                IEnumerable<IWDMenu> plugins = AppMenusPlugins.OfType<IWDMenu>();
                if (null == plugins) return;
                foreach (var arg in commandLineArgs)
                {
                    try
                    {
                        Log.Logger.Log("Command line argument: " + arg, "WDAppManager.Model.ProcessCommandLine");
                        var activeApp = plugins.FirstOrDefault(x => String.Equals(arg, x.LaunchCommandArgument));
                        if (activeApp != null)
                        {
                            try
                            {
                                Log.Logger.Log(string.Format("Performing default action for {0} {1}", activeApp.AppName, arg));
                                activeApp.DoDefaultAction();
                            }
                            catch (Exception ex)
                            {
                                Log.Logger.LogError("Threw exception in calling menu.DoDefaultAction()", "WDAppManager.Model.ProcessCommandLine", ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Logger.LogError("Threw exception in foreach of commandLineArgs", "WDAppManager.Model.ProcessCommandLine", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Logger.LogError("Threw exception", "WDAppManager.Model.ProcessCommandLine", ex);
            }
        }

        delegate void SimpleDelegate();
        public void RouteExternalNotification(string[] parameters)
        {
            try
            {
				// parameters[0] names the target app, and the whole array, name included, goes to
				// the matching notify plugin. A null array throws inside the try and is only
				// logged.
				if (parameters.Count() > 0)
				{
					IWDNotify plugin = null;
					plugin = Instance.AppNotifyPlugins.FirstOrDefault(pi => pi.AppName == parameters[0]);
					if (null != plugin)
					{
						SimpleDelegate simpleDelegate = () => { plugin.ExternalNotification(parameters); };
						// Send is the highest dispatcher priority, so the notification runs ahead
						// of other queued UI work; BeginInvoke does not wait for it.
						System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, simpleDelegate);
					}
				}
            }
            catch (Exception ex)
            {
                string location = this.GetType().Name + ": " + MethodBase.GetCurrentMethod();
                Log.Logger.LogError(ex.Message, location, ex);
            }
        }
        private bool Compose()
        {
            try
            {
                Log.Logger.Log("Composing plugins", "WDAppManager.Model.Compose");
                // When the folder is absent nothing is composed and the method still returns true.
                if (System.IO.Directory.Exists(Model.BasePath.PluginsPath))
                {
                    // Parts are loaded from the Plugins folder and from each of its direct
                    // subfolders, one level deep. The subfolders are also added to the private
                    // probing path so assemblies the plugins depend on can be found there.
                    var pluginDir = new DirectoryCatalog(Model.BasePath.PluginsPath);
                    AggregateCatalog ag = new AggregateCatalog(new ComposablePartCatalog[] { pluginDir });
                    string[] pluginDirs = System.IO.Directory.GetDirectories(Model.BasePath.PluginsPath);
                    foreach (string subDir in pluginDirs)
                    {
                        ag.Catalogs.Add(new DirectoryCatalog(subDir));
                        AppDomain.CurrentDomain.AppendPrivatePath(subDir);
                    }

                    Log.Logger.Log("Plugins search path=" + Model.BasePath.PluginsPath, "WDAppManager.Model.Compose");
                    _container = new CompositionContainer(ag);

                    // ComposeParts fills the three ImportMany properties of this instance. With
                    // recomposition off, later changes to the folders are not picked up.
                    _container.ComposeParts(this);

                    Log.Logger.Log("Number of plugins found=" + AppPlugins.Count().ToString(), "WDAppManager.Model.Compose");
                }
            }
            catch (Exception ex)
            {
                Log.Logger.LogError("Threw exception", "WDAppManager.Model.Compose", ex);
                return false;
            }
            return true;
        }

        internal class BasePath
        {
            public static string PluginsPath
            {
                get
                {
                    // Computed once as the Plugins folder beside the running assembly; an assembly
                    // in folder App gives App\Plugins.
                    if (string.IsNullOrEmpty(_pluginsPath))
                    {
                        Assembly executingAssembly = Assembly.GetExecutingAssembly();
                        _pluginsPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(executingAssembly.Location),"Plugins");
                    }
                    return _pluginsPath;
                }
            }
            private static string _pluginsPath = string.Empty;
        }

        private static Model _instance;
        public static Model Instance
        {
            get
            {
                return _instance;
            }
        }
        static Model()
        {
            // Runs once, before Model is first used, so Instance already holds the model when it
            // is read; while the Model constructor itself runs, Instance is still null.
            Interlocked.CompareExchange(ref _instance, new Model(), null);
        }

        MenuViewModel _menuViewModel;
        public MenuViewModel MenuViewModel
        {
            get
            {
                return _menuViewModel;
            }
        }

		NotificationViewModel _notificationViewModel;
		public NotificationViewModel NotificationViewModel
		{
			get
			{
				return _notificationViewModel;
			}
		}
        protected bool _exited = false;
    }
}
