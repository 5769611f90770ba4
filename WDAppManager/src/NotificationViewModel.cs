/*
 * Collects notifications pushed by notify plugins into a newest-first list of at most 500 entries,
 * which views bind to, and offers commands to act on, clear and clear all of them. The constructor
 * registers OnNotify with each plugin in Model.Instance.AppNotifyPlugins in turn. Each callback
 * passes through Notification, which moves the work onto ObservableObject.Dispatcher when one is
 * set. It then reaches OnNotification, which replaces a matching entry, trims the list and raises
 * the balloon-tip event. Every change to the list happens under a lock on the Notifications object
 * and is followed by copying its count to Model.Instance.MenuViewModel.NotificationCount.
 */
using System;
using System.Windows.Input;
using WDAppPlugin;
using WDLog;
using WDNotify.Factories;
using WDNotify.Functions;
using MVVM;

using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using WDNotify.Action;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows;
using WDLocale;
using System.Windows.Threading;

namespace WDAppManager
{
    /// <summary>
    /// Each command property builds its RelayCommand on the first get and returns that same
    /// instance afterwards.
    /// </summary>
    class NotificationViewModel : ObservableObject
    {
        /// <summary>
        /// Backing fields for the command properties below; each stays null until its property is
        /// first read.
        /// </summary>
        protected RelayCommand<IWDNotification> actionCommand;
        protected RelayCommand<IWDNotification> clearCommand;
        protected ICommand clearAllCommand;
        protected ICommand viewOLCCommand;

        /// <summary>
        /// Property-bag key read by OnNotification: when its value is exactly bool.TrueString,
        /// compared case-sensitively, matching also uses Name and ID, not just Type and AppName.
        /// </summary>
        private const string notificationStackingProperty = "PreserveUniqueNotifications";

        /// <summary>
        /// Carries the title and text of one balloon tip raised through NotificationBallonTipEvent.
        /// </summary>
        internal class NotificationBallonTipEventViewModelArgs : EventArgs
        {
            internal string TipTitle { get; set; }

            internal string TipText { get; set; }
        }

        /// <summary>
        /// Starts as an empty lambda so OnNotification can invoke it without a null check; remove
        /// calls never take this lambda out, so the field stays non-null.
        /// </summary>
        private EventHandler<NotificationBallonTipEventViewModelArgs> NotificationBallonTipEventHandler = (s, e) => { };

        /// <summary>
        /// The list is created before any plugin is subscribed, so it exists if a callback arrives.
        /// An exception from one plugin is logged, and registration stops for the plugins after it.
        /// </summary>
        internal NotificationViewModel()
        {
            this.Notifications = new Notifications();
            try
            {
                foreach (IWDNotify notifyPlugin in Model.Instance.AppNotifyPlugins)
                {
                    // OnNotify is the callback handed over; no cancellation is requested from
                    // here.
                    notifyPlugin.Notify(OnNotify, CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                // Log context is the class name plus the signature of the current method.
                string info = string.Concat(this.GetType().Name, @": ", System.Reflection.MethodInfo.GetCurrentMethod());
                Log.Logger.LogError(ex.Message, info, ex);
            }
        }

        public Notifications Notifications { get; private set; }

        /// <summary>
        /// Custom accessors update the delegate field with a compare-and-swap loop, so concurrent
        /// add and remove calls don't lose each other's changes.
        /// </summary>
        public event EventHandler<NotificationBallonTipEventViewModelArgs> NotificationBallonTipEvent
        {
            add
            {
                EventHandler<NotificationBallonTipEventViewModelArgs> handler = this.NotificationBallonTipEventHandler;
                EventHandler<NotificationBallonTipEventViewModelArgs> oldHandler;
                do
                {
                    oldHandler = handler;
                    // Builds the new list from the snapshot; if another thread changed the field
                    // in the meantime, CompareExchange returns that value and the loop retries
                    // with it.
                    EventHandler<NotificationBallonTipEventViewModelArgs> newHandler = (EventHandler<NotificationBallonTipEventViewModelArgs>)Delegate.Combine(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.NotificationBallonTipEventHandler, newHandler, oldHandler);
                }
                while (handler != oldHandler);
            }
            remove
            {
                EventHandler<NotificationBallonTipEventViewModelArgs> handler = this.NotificationBallonTipEventHandler;
                EventHandler<NotificationBallonTipEventViewModelArgs> oldHandler;
                do
                {
                    oldHandler = handler;
                    // Delegate.Remove drops the last occurrence of value; removing a handler that
                    // was never added leaves the list unchanged.
                    EventHandler<NotificationBallonTipEventViewModelArgs> newHandler = (EventHandler<NotificationBallonTipEventViewModelArgs>)Delegate.Remove(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.NotificationBallonTipEventHandler, newHandler, oldHandler);
                }
                while (handler != oldHandler);
            }
        }

        /// <summary>
        /// Enabled notifications go to the top and replace a matching older entry. Disabled ones
        /// act only as removal requests, matched by ID and AppName.
        /// </summary>
        void OnNotification(IWDNotification notification)
        {
            try
            {

                lock (this.Notifications)
                {
                    if (notification.IsEnabled)
                    {
                        // A tip is shown only for a visible notification that doesn't replace an
                        // existing entry.
                        bool showTip = notification.IsVisible;

                        IWDNotification existing = null;
                        // With the stacking property set, only an entry with the same Name, Type,
                        // AppName and ID is replaced; otherwise the first entry with the same Type
                        // and AppName is replaced.
                        if (IsNotificationPropertyEnabled(notification, NotificationViewModel.notificationStackingProperty, bool.TrueString))
                        {
                            existing = Notifications.FirstOrDefault(x => x.Name.Equals(notification.Name) && x.Type.Equals(notification.Type) && x.AppName.Equals(notification.AppName) && x.ID.Equals(notification.ID));
                        }
                        else
                        {
                            existing = Notifications.FirstOrDefault(x => x.Type.Equals(notification.Type) && x.AppName.Equals(notification.AppName));
                        }
                        // Example: a second notification with the same Type and AppName removes
                        // the first, is inserted at index 0, and raises no balloon tip.
                        if (existing != null)
                        {
                            Notifications.Remove(existing);
                            showTip = false;
                        }

                        // Index 0 keeps the list newest first, so trimming from the end drops the
                        // oldest entries; at 500 entries a new one makes 501, and the loop removes
                        // the last.
                        Notifications.Insert(0, notification);
                        while (Notifications.Count > 500)
                        {
                            Notifications.RemoveAt(Notifications.Count - 1); // remove last item until we're back to 500
                        }

                        if (showTip) // only notify tooltip once
                        {
                            // Raised on this thread while the lock is still held, before the count
                            // is copied to the menu.
                            NotificationBallonTipEventHandler(this, new NotificationBallonTipEventViewModelArgs() { TipTitle = notification.Name, TipText = notification.Description });
                        }
                    }
                    else
                    {
                        // A disabled notification is never inserted; it only removes an entry with
                        // the same ID and AppName, if there is one.
                        var existing = Notifications.FirstOrDefault(x => x.ID.Equals(notification.ID) && x.AppName.Equals(notification.AppName));
                        if (existing != null)
                        {
                            Notifications.Remove(existing);
                        }
                    }
                    // Mirrors the list size into the menu view model after every add or remove.
                    Model.Instance.MenuViewModel.NotificationCount = Notifications.Count;
                }
            }
            catch (Exception Ex)
            {
                // Any exception, including one from a balloon-tip handler, goes to standard error
                // rather than the log, and the list stays as far as the update got.
                Console.Error.WriteLine(Ex.Message);
            }
        }

        /// <summary>
        /// Queues the update on ObservableObject.Dispatcher so the plugin's thread returns at once.
        /// With no dispatcher, the update runs on the caller's thread, and the lock in
        /// OnNotification guards the list.
        /// </summary>
        void Notification(IWDNotification notification)
        {
            if (ObservableObject.Dispatcher != null)
            {
                ObservableObject.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.OnNotification(notification);
                }));
            }
            else
            {
                this.OnNotification(notification);
            }
        }

        /// <summary>
        /// Callback handed to each plugin in the constructor.
        /// </summary>
        void OnNotify(IWDNotification notification)
        {
            this.Notification(notification);
        }

        /// <summary>
        /// Runs the notification's own Action; an exception from it, or from a null parameter, is
        /// logged and not rethrown.
        /// </summary>
        public RelayCommand<IWDNotification> ActionCommand
        {
            get
            {
                if (this.actionCommand == null)
                {
                    this.actionCommand = new RelayCommand<IWDNotification>(
                        param =>
                        {
                            try
                            {
                                param.Action.DoAction();
                            }
                            catch (Exception ex)
                            {
                                string info = string.Concat(this.GetType().Name, @": ", System.Reflection.MethodInfo.GetCurrentMethod());
                                Log.Logger.LogError(ex.Message, info, ex);
                            }
                        });
                }
                return this.actionCommand;
            }

        }

        /// <summary>
        /// Parameterless delegate type used to queue a call on the application dispatcher.
        /// </summary>
        private delegate void SimpleDelegate();

        /// <summary>
        /// Tells the plugin whose AppName equals the notification's that the entry was removed. The
        /// call is queued on Application.Current's dispatcher at Send priority instead of being
        /// made inline.
        /// </summary>
        void RouteNotificationRemoved(IWDNotification notification)
        {
            try
            {
                if (notification != null && notification.AppName != null)
                {
                    // String == compares values; only the first plugin with that AppName is told.
                    IWDNotify plugin = Model.Instance.AppNotifyPlugins.FirstOrDefault(pi => pi.AppName == notification.AppName);
                    if (plugin != null)
                    {
                        SimpleDelegate callback = new SimpleDelegate(() =>
                        {
                            plugin.NotificationRemoved(notification);
                        });

                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, callback);
                    }
                }

            }
            catch (Exception ex)
            {
                string info = string.Concat(this.GetType().Name, @": ", System.Reflection.MethodInfo.GetCurrentMethod());
                Log.Logger.LogError(ex.Message, info, ex);
            }
        }

        /// <summary>
        /// Removes one notification, updates the count, then routes the removal to its plugin; the
        /// plugin is told even if the item was not in the list.
        /// </summary>
        public RelayCommand<IWDNotification> ClearCommand
        {
            get
            {
                if (this.clearCommand == null)
                {
                    this.clearCommand = new RelayCommand<IWDNotification>(
                        param =>
                        {
                            lock (Notifications)
                            {
                                this.Notifications.Remove(param);
                                Model.Instance.MenuViewModel.NotificationCount = Notifications.Count;
                                RouteNotificationRemoved(param);
                            }
                        });
                }
                return this.clearCommand;
            }
        }

        /// <summary>
        /// Empties the list without telling any plugin, unlike ClearCommand.
        /// </summary>
        public ICommand ClearAllCommand
        {
            get
            {
                if (this.clearAllCommand == null)
                {
                    this.clearAllCommand = new RelayCommand(
                        param =>
                        {
                            lock (Notifications)
                            {
                                this.Notifications.Clear();
                                Model.Instance.MenuViewModel.NotificationCount = Notifications.Count;
                            }
                        }
                    );
                }
                return this.clearAllCommand;
            }
        }

        /// <summary>
        /// Opens the learning-center page for the current culture, built from the common locale
        /// folder, in the default browser.
        /// </summary>
        public ICommand ViewOLCCommand
        {
            get
            {
                if (this.viewOLCCommand == null)
                {
                    this.viewOLCCommand = new RelayCommand(
                            param =>
                            {
                                string url = System.IO.Path.Combine(
                                    LocaleMgr.CommonLocaleFolder, @"DALMEVIA Sync", LocaleMgr.Instance.CultureFolder, @"WDSyncLearningCenter.html");
                                // No tag is appended for this page; adding null to the string
                                // leaves it unchanged.
                                LaunchBrowser(url, null);
                            }
                    );
                }
                return this.viewOLCCommand;
            }
        }
        /// <summary>
        /// Reads the default value of HKEY_CLASSES_ROOT\HTTP\shell\open\command and returns the
        /// text between its first pair of quotes. Example: "C:\b\b.exe" -- "%1" splits on quotes
        /// into "", C:\b\b.exe, " -- ", %1, "" and yields C:\b\b.exe. A missing key, a missing
        /// value or an unquoted value gives an empty string.
        /// </summary>
        private static string GetDefaultBrowser()
        {
            string browser = string.Empty;

            string registryValue = @"HTTP\shell\open\command";
            using (RegistryKey key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(registryValue, false))
            {
                if (key != null)
                {
                    // Trim parameters
                    string[] parts = ((key.GetValue(null, null) as string) ?? string.Empty).Split('"');
                    if (parts.Length > 1)
                    {
                        browser = parts[1];
                    }
                }
            }
            return browser;
        }

        /// <summary>
        /// Launching a URL using the custom defined file URL.
        /// </summary>
        /// <param name="url">A string contains the full path of the file to be launched.</param>
        private static void LaunchBrowser(string url, string tag)
        {
            // Nothing is launched when no browser path was found.
            string browser = GetDefaultBrowser();

            if (!String.IsNullOrEmpty(browser))
            {
                url += tag;
                url = url.Replace(@"\", @"/");
                if (!url.ToLower().StartsWith(@"http"))
                {
                    url = @"file:///" + url;
                }
                // Quoted so that a path with spaces stays one argument.
                url = String.Format(@"""{0}""", url);

                try
                {
                    // Disposing the Process object only releases its handle, so the browser keeps
                    // running; launch failures are ignored.
                    using (Process loaderProcess = new Process())
                    {
                        loaderProcess.StartInfo.FileName = browser;
                        loaderProcess.StartInfo.Arguments = url;
                        loaderProcess.Start();
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// True only when the notification and its bag are non-null, the key exists, and its value
        /// equals expectedValue case-sensitively; a stored null matches only a null expectedValue.
        /// </summary>
        public bool IsNotificationPropertyEnabled(IWDNotification notification, string propertyKeyName, string expectedValue)
        {
            string outValue = null;
            return ((notification != null) && (notification.PropertyBag != null) && notification.PropertyBag.TryGetValue(propertyKeyName, out outValue) && string.Compare(outValue, expectedValue) == 0);
        }
    }
}
