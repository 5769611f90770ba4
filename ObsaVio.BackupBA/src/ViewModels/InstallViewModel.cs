/*
 * Acts as the window-level view model of the bootstrapper UI. It subscribes to the engine's apply,
 * progress, MSI message and error events, exposes them as bindable Message and Progress values,
 * and records status, reboot need and state on the shared InstallModel. Navigation goes through
 * CurrentPage: Next runs the page's OnNavigateNext on a worker task and then moves to its
 * NavigateNext, while Cancel asks the user to confirm and quits the engine. Before apply it
 * signals named system events to stop related processes, and after apply it starts the app manager
 * and advances the page. It also loads and caches the UAC shield bitmap through shell interop.
 */
using System;
using System.Drawing;
using System.Linq.Expressions;
using System.Runtime.InteropServices; // DllImport
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using MVVM;
using WDLocale;
using WDUtilities;
using ObsaVio.BackupBA.Models;
using ObsaVio.BackupConfig.ViewModels;

namespace ObsaVio.BackupBA.ViewModels
{
    public class InstallViewModel : ObservableObject
    {
        /// <summary>
        /// This is the managed layout of the shell's stock icon info struct. The layout is
        /// sequential with Unicode strings, and szPath is a fixed 260-character buffer, matching
        /// MAX_PATH below, so the marshalled size is what the shell expects in cbSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHSTOCKICONINFO
        {
            public uint cbSize;
            public IntPtr hIcon;
            public Int32 iSysIconIndex;
            public Int32 iIcon;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szPath;
        }

        /// <summary>
        /// These are shell stock icon identifiers passed to SHGetStockIconInfo. Only SIID_SHIELD is
        /// used in this class.
        /// </summary>
        public enum SHSTOCKICONID : uint
        {
            SIID_DOCNOASSOC = 0,
            SIID_DOCASSOC = 1,
            SIID_APPLICATION = 2,
            SIID_FOLDER = 3,
            SIID_FOLDEROPEN = 4,
            SIID_DRIVE525 = 5,
            SIID_DRIVE35 = 6,
            SIID_DRIVEREMOVE = 7,
            SIID_DRIVEFIXED = 8,
            SIID_DRIVENET = 9,
            SIID_DRIVENETDISABLED = 10,
            SIID_DRIVECD = 11,
            SIID_DRIVERAM = 12,
            SIID_WORLD = 13,
            SIID_SERVER = 15,
            SIID_PRINTER = 16,
            SIID_MYNETWORK = 17,
            SIID_FIND = 22,
            SIID_HELP = 23,
            SIID_SHARE = 28,
            SIID_LINK = 29,
            SIID_SLOWFILE = 30,
            SIID_RECYCLER = 31,
            SIID_RECYCLERFULL = 32,
            SIID_MEDIACDAUDIO = 40,
            SIID_LOCK = 47,
            SIID_AUTOLIST = 49,
            SIID_PRINTERNET = 50,
            SIID_SERVERSHARE = 51,
            SIID_PRINTERFAX = 52,
            SIID_PRINTERFAXNET = 53,
            SIID_PRINTERFILE = 54,
            SIID_STACK = 55,
            SIID_MEDIASVCD = 56,
            SIID_STUFFEDFOLDER = 57,
            SIID_DRIVEUNKNOWN = 58,
            SIID_DRIVEDVD = 59,
            SIID_MEDIADVD = 60,
            SIID_MEDIADVDRAM = 61,
            SIID_MEDIADVDRW = 62,
            SIID_MEDIADVDR = 63,
            SIID_MEDIADVDROM = 64,
            SIID_MEDIACDAUDIOPLUS = 65,
            SIID_MEDIACDRW = 66,
            SIID_MEDIACDR = 67,
            SIID_MEDIACDBURN = 68,
            SIID_MEDIABLANKCD = 69,
            SIID_MEDIACDROM = 70,
            SIID_AUDIOFILES = 71,
            SIID_IMAGEFILES = 72,
            SIID_VIDEOFILES = 73,
            SIID_MIXEDFILES = 74,
            SIID_FOLDERBACK = 75,
            SIID_FOLDERFRONT = 76,
            SIID_SHIELD = 77,
            SIID_WARNING = 78,
            SIID_INFO = 79,
            SIID_ERROR = 80,
            SIID_KEY = 81,
            SIID_SOFTWARE = 82,
            SIID_RENAME = 83,
            SIID_DELETE = 84,
            SIID_MEDIAAUDIODVD = 85,
            SIID_MEDIAMOVIEDVD = 86,
            SIID_MEDIAENHANCEDCD = 87,
            SIID_MEDIAENHANCEDDVD = 88,
            SIID_MEDIAHDDVD = 89,
            SIID_MEDIABLURAY = 90,
            SIID_MEDIAVCD = 91,
            SIID_MEDIADVDPLUSR = 92,
            SIID_MEDIADVDPLUSRW = 93,
            SIID_DESKTOPPC = 94,
            SIID_MOBILEPC = 95,
            SIID_USERS = 96,
            SIID_MEDIASMARTMEDIA = 97,
            SIID_MEDIACOMPACTFLASH = 98,
            SIID_DEVICECELLPHONE = 99,
            SIID_DEVICECAMERA = 100,
            SIID_DEVICEVIDEOCAMERA = 101,
            SIID_DEVICEAUDIOPLAYER = 102,
            SIID_NETWORKCONNECT = 103,
            SIID_INTERNET = 104,
            SIID_ZIPFILE = 105,
            SIID_SETTINGS = 106,
            SIID_DRIVEHDDVD = 132,
            SIID_DRIVEBD = 133,
            SIID_MEDIAHDDVDROM = 134,
            SIID_MEDIAHDDVDR = 135,
            SIID_MEDIAHDDVDRAM = 136,
            SIID_MEDIABDROM = 137,
            SIID_MEDIABDR = 138,
            SIID_MEDIABDRE = 139,
            SIID_CLUSTEREDDRIVE = 140,
            SIID_MAX_ICONS = 175
        }

        /// <summary>
        /// These are flags for SHGetStockIconInfo. SHGSI_ICONLOCATION and SHGSI_LARGEICON are both
        /// zero, so OR-ing them in changes nothing; a large icon is what you get when
        /// SHGSI_SMALLICON is absent.
        /// </summary>
        [Flags]
        public enum SHGSI : uint
        {
            SHGSI_ICONLOCATION = 0,
            SHGSI_ICON = 0x000000100,
            SHGSI_SYSICONINDEX = 0x000004000,
            SHGSI_LINKOVERLAY = 0x000008000,
            SHGSI_SELECTED = 0x000010000,
            SHGSI_LARGEICON = 0x000000000,
            SHGSI_SMALLICON = 0x000000001,
            SHGSI_SHELLICONSIZE = 0x000000004
        }

        /// <summary>
        /// Returns an HRESULT rather than setting last-error, which is why Shield passes the result
        /// to Marshal.ThrowExceptionForHR.
        /// </summary>
        [DllImport("Shell32.dll", SetLastError = false)]
        public extern static Int32 SHGetStockIconInfo(SHSTOCKICONID siid, SHGSI uFlags, ref SHSTOCKICONINFO psii);

        /// <summary>
        /// Releases the icon handle returned in SHSTOCKICONINFO.hIcon once Shield has built its
        /// bitmap from it.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Cache for Shield: it is built on first read and returned unchanged afterwards.
        /// </summary>
        private BitmapSource _shieldSource = null;

        /// <summary>
        /// Becomes true only when the user answers OK to an error dialog in ExecuteError.
        /// ApplyComplete then shuts the model down.
        /// </summary>
        private bool IsCanceled { get; set; }

        private readonly InstallModel Model;
        
        protected int _progress;
        protected string _message;

        private const int MAX_PATH = 260;

        /// <summary>
        /// Per-user auto-reset event created in the constructor and signalled last by
        /// ShutdownRelated. It is never closed here, so the same handle is reused on every call.
        /// </summary>
        private IntPtr hExitWDBackupSettings = IntPtr.Zero;

        #region Constructor

        public InstallViewModel(InstallModel model)
        {
            Model = model;

            // Assigned to the field, so no IsEnabled or Cursor notifications are raised during
            // construction.
            _isEnabled = true;
            // Attach to bootstrapper application events
            Model.Bootstrapper.ApplyBegin += new EventHandler<ApplyBeginEventArgs>(ApplyBegin);
            Model.Bootstrapper.ApplyComplete += new EventHandler<ApplyCompleteEventArgs>(ApplyComplete);
            Model.Bootstrapper.Error += new EventHandler<Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs>(ExecuteError);
            Model.Bootstrapper.ExecuteMsiMessage += new EventHandler<ExecuteMsiMessageEventArgs>(ExecuteMsiMessage);
            Model.Bootstrapper.ExecuteProgress += new EventHandler<ExecuteProgressEventArgs>(ExecuteProgress);
            WindowsIdentity wi = WindowsIdentity.GetCurrent();
            string eventName = String.Format("wdbackup-shutdown-{0}", wi.User.ToString());
            // Example: a SID of S-1-5-21-100-200 first gives wdbackup-shutdown-S-1-5-21-100-200.
            // The regex then strips the hyphens, leaving wdbackupshutdownS1521100200.
            eventName = Regex.Replace(eventName, "\\W|_", ""); // remove any non-alphanumeric characters using a regular expression
            // The two false arguments make the event auto-reset and initially unsignalled.
            hExitWDBackupSettings = WinApi.CreateEvent(IntPtr.Zero, false, false, eventName);

            IsCanceled = false;
        }       
        #endregion

        #region ExecuteProgress

        /// <summary>
        /// Pass-throughs to the bootstrapper, so the handlers can log and read the display mode
        /// without reaching through Model.Bootstrapper each time.
        /// </summary>
        protected Engine Engine
        {
            get
            {
                return Model.Bootstrapper.Engine;
            }
        }

        protected Command Command
        {
            get
            {
                return Model.Bootstrapper.Command;
            }
        }
        public String Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
                NotifyPropertyChanged(() => Message);
            }
        }

        public int Progress
        {
            get
            {
                return _progress;
            }
            set
            {
                // Besides Progress itself, the setter re-raises CancelCommand and the current
                // page's CancelEnabled, so bound cancel controls re-evaluate on every progress
                // tick.
                _progress = value;
                NotifyPropertyChanged(() => Progress);
                NotifyPropertyChanged(() => this.CancelCommand); // Since "Cancel" isn't allowed during apply
                NotifyPropertyChanged(() => this.CurrentPage.CancelEnabled);
            }
        }

        protected void ExecuteMsiMessage(Object sender, ExecuteMsiMessageEventArgs e)
        {
            // The package id is recorded before the data count is checked, so Model.Package
            // follows every MSI message, including the ones that do not update Message.
            Model.Package = e.PackageId;

            // In installation phase set message to indicate Setup phases (ignoring finish phase, since we present the "Finish" UI instead)
            if (e.Data.Count > 1)
            {
                // Data[1] becomes the displayed text. A message with one data entry or none
                // changes neither Message nor e.Result.
                Message = e.Data[1];
                e.Result = Model.Canceled ? Result.Cancel : Result.Ok;
            }
        }

        protected void ExecuteProgress(Object sender, ExecuteProgressEventArgs e)
        {
            // OverallPercentage feeds the bound progress value. Once Model.Canceled is set, every
            // later tick answers the engine with Cancel.
            Progress = e.OverallPercentage;
            e.Result = Model.Canceled ? Result.Cancel : Result.Ok;
        }

        /// <summary>
        /// Signals four named events in this order: the per-user Backups stop event, the global
        /// stop-all event, the app-manager exit event, and finally the per-user event created in
        /// the constructor. Any exception is logged and swallowed, so ApplyBegin returns normally.
        /// </summary>
        private void ShutdownRelated()
        {
            try
            {
                WindowsIdentity wi = WindowsIdentity.GetCurrent();
                // Unlike the constructor's name, this one keeps the SID's hyphens; for example, it
                // becomes Backups-S-1-5-21-100-200-Stop.
                string eventName = String.Format("Backups-{0}-Stop", wi.User.ToString());
                // Manual-reset events stay signalled for every waiter until reset or closed by all,
                // not just one.
                IntPtr hBackupsStopEvent = WinApi.CreateEvent(IntPtr.Zero, true, false, eventName);
                Engine.Log(LogLevel.Verbose, "WD: Triggering " + eventName);
                WinApi.SetEvent(hBackupsStopEvent);
                IntPtr hBackupsStopAllEvent = WinApi.CreateEvent(IntPtr.Zero, true, false, "Backup-StopAll");
                Engine.Log(LogLevel.Verbose, "WD: Triggering 'Backup-StopAll'");
                WinApi.SetEvent(hBackupsStopAllEvent);
                IntPtr hWdAppManagerExitEvent = WinApi.CreateEvent(IntPtr.Zero, true, false, "WDAppManager-EXIT-EVENT-BE44F380-7CD0-403A-9CFD-967D30F366C1");
                WinApi.SetEvent(hWdAppManagerExitEvent);
                // The listeners hold the events open; these handles are not needed once set.
                WinApi.CloseHandle(hBackupsStopEvent);
                WinApi.CloseHandle(hBackupsStopAllEvent);
                WinApi.CloseHandle(hWdAppManagerExitEvent);
                WinApi.SetEvent(hExitWDBackupSettings);
            }
            catch (Exception ex)
            {
                Engine.Log(LogLevel.Error, "ApplyBegin: Error trying to send event: " + ex.ToString());
            }
        }


        /// <summary>
        /// Runs when the engine begins applying, so related processes are told to stop before
        /// packages execute.
        /// </summary>
        protected void ApplyBegin(object sender, ApplyBeginEventArgs e)
        {
            Engine.Log(LogLevel.Verbose, "WD: ApplyBegin");
            Engine.Log(LogLevel.Verbose, "WD: State: " + Model.State.ToString());

            // Shutdown services and backups
            ShutdownRelated();
        }

        protected void ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            Engine.Log(LogLevel.Verbose, "WD: ApplyComplete");
            // The status is stored first. RebootRequired is true for both RestartRequired and
            // RestartInitiated.
            Model.Result = e.Status;
            Model.RebootRequired = (e.Restart == ApplyRestart.RestartRequired)
                || (e.Restart == ApplyRestart.RestartInitiated);
            // Two checks lead to shutdown: a user OK on an error dialog, and separately any
            // display mode other than Full, an already installed product, or a downgrade.
            if (IsCanceled == true)
            {
                Model.Shutdown();
            }

            if ((Command.Display != Display.Full) || (Model.IsInstalled == true) || (Model.Downgrade == true))
            {
                Model.Shutdown();
            }
            // If the install failed/succeded, change the state accordingly
            if (Model.State != Model.PreApplyState)
            {
                Model.State = InstallModel.Hresult.Succeeded(e.Status) ?
                                                        InstallModel.InstallationState.Applied :
                                                        InstallModel.InstallationState.Failed;
            }
           
            // The app manager, which ShutdownRelated signalled to exit, is started again whether
            // apply succeeded or failed.
            Model.StartAppManager();

            // Advances one page without checking the result of OnNavigateNext. OnNext, by
            // contrast, moves only when that call returns true.
            if (CurrentPage != null)
            {
                CurrentPage.OnNavigateNext();
                CurrentPage = CurrentPage.NavigateNext;
            }
        }

        protected void ExecuteError(Object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs e)
        {
            // lock(this) makes error callbacks run one at a time, so dialog results and IsCanceled
            // updates from overlapping calls do not interleave.
            lock (this)
            {
                Engine.Log(LogLevel.Verbose, "WD: ExecuteError");

                if (!Model.Canceled)
                {
                    Engine.Log(LogLevel.Verbose, "WD: ExecuteError, Model.Canceled: " + Model.Canceled);

                    // Cancel terminated the apply, so don't treat it as an error.
                    if (InstallModel.InstallationState.Applying == Model.State && 1223 == e.ErrorCode)
                    {
                        Engine.Log(LogLevel.Verbose, "WD: ExecuteError cancel from engine during apply, error code: " + e.ErrorCode);
                        Engine.Log(LogLevel.Verbose, "WD: ExecuteError cancel from engine during apply, error message: " + e.ErrorMessage);
                        Engine.Log(LogLevel.Verbose, "WD: ExecuteError cancel from engine during apply, error type: " + e.ErrorType);
                        Model.State = Model.PreApplyState;
                    }

                    else
                    {
                        // Every other error is shown through Message. In display modes other than
                        // Full nothing more happens, and e.Result keeps its incoming value.
                        Message = e.ErrorMessage;
                        Engine.Log(LogLevel.Verbose, "WD: ExecuteError cancel, error message: " + e.ErrorMessage);

                        if (Command.Display == Display.Full)
                        {
                            // Server or proxy authentication failures are answered with TryAgain
                            // and show no dialog.
                            if (e.ErrorType == ErrorType.HttpServerAuthentication || e.ErrorType == ErrorType.HttpProxyAuthentication)
                            {
                                e.Result = Result.TryAgain;
                            }
                            else
                            {
                                
                                MessageBoxButton msgbox = MessageBoxButton.OK;
                                // Only the low four bits of the hint choose the buttons. For
                                // example, a hint of 0x21 gives 1, which maps to OKCancel; a low
                                // value of 2 or above 4 leaves OK.
                                switch (e.UIHint & 0xf)
                                {
                                    case 0: msgbox = MessageBoxButton.OK; break;
                                    case 1: msgbox = MessageBoxButton.OKCancel; break;
                                    case 3: msgbox = MessageBoxButton.YesNoCancel; break;
                                    case 4: msgbox = MessageBoxButton.YesNo; break;
                                }

                                Engine.Log(LogLevel.Verbose, "WD: ExecuteError show error dialog msgbox button:  " + msgbox);

                                MessageBoxResult result = MessageBoxResult.None;

                                Engine.Log(LogLevel.Verbose, "WD: ExecuteError show error dialog msgbox result:  " + result);

                                // Invoke runs the dialog on the dispatcher's thread and waits for
                                // it, so result already holds the user's choice when the checks
                                // below run.
                                VelraRia.Dispatcher.Invoke((Action)(() =>
                                {
                                    result = MessageBox.Show(VelraRia.View, e.ErrorMessage, WDLocale.LocaleMgr.Instance.LookupString("MAIN_win", "WDBackup"), msgbox, MessageBoxImage.Hand);
                                    Engine.Log(LogLevel.Verbose, "WD: ExecuteError show error dialog displayed");
                                }));

                                // Only an OK answer sets IsCanceled; Cancel, Yes and No leave it
                                // false.
                                if (MessageBoxResult.OK == result)
                                {
                                    IsCanceled = true;
                                }

                                // This is true only for low hint bits of 0, 1, 3 or 4, which equal
                                // the numeric values of the mapped MessageBoxButton members. With
                                // a hint of 2, OK is shown but e.Result is left as it was. The
                                // MessageBoxResult is converted to Result by its number.
                                if ((e.UIHint & 0xf) == (int)msgbox)
                                {
                                    // Set the installer result back to ensure the user's choice is returned
                                    e.Result = (Result)result;
                                }
                            }
                        }

                        Engine.Log(LogLevel.Verbose, "WD: ExecuteError cancel, error messaage (end else)");
                    }
                }
                else
                {
                    Engine.Log(LogLevel.Verbose, "WD: ExecuteError Cancel clicked");
                    // After the user has confirmed cancel, every error is answered with Cancel and
                    // no dialog is shown.
                    e.Result = Result.Cancel;
                }
            }
        }
        #endregion

        #region Properties
        public String Title
        {
            get
            {
                return Model.Title;
            }
        }

        private bool _isEnabled;
        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                _isEnabled = value;
                NotifyPropertyChanged(() => IsEnabled);
                NotifyPropertyChanged(() => Cursor);
            }
        }

        /// <summary>
        /// Bound cursor name. The IsEnabled setter also raises this property, so the window shows
        /// Wait while OnNext runs a page transition.
        /// </summary>
        public String Cursor
        {
            get
            {
                if (!IsEnabled)
                {
                    return "Wait";
                }
                return "Arrow";

            }
        }
        #endregion


        #region Commands

        private ICommand _cancelCommand;
        private ICommand _nextCommand;
        protected ICommand _dialogResultTrueCommand;
        private IPageViewModel _currentPage;

        /// <summary>
        /// Called on a thread-pool task from NextCommand or DialogResultTrueCommand, so the page's
        /// OnNavigateNext runs off the UI thread. The finally block re-enables the window even when
        /// navigation throws.
        /// </summary>
        private void OnNext()
        {
            try
            {
                IsEnabled = false;
                if (CurrentPage != null && CurrentPage.OnNavigateNext())
                    CurrentPage = CurrentPage.NavigateNext;
            }
            finally
            {
                IsEnabled = true;
            }
        }

        /// <summary>
        /// Created on first read and reused afterwards. CanExecute requires a current page whose
        /// CancelEnabled is true.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand((param) =>
                                                          {
                                                              Engine.Log(LogLevel.Verbose, "WD: CancelCommand, installationstate = " + Model.State.ToString());
                                                              string warning = "QUIT_INSTALLER_mnu";
                                                              string caption = "QUIT_INSTALLER_cap";

                                                              // The localization keys depend on the page type.
                                                              // UninstallViewModel changes only the message and
                                                              // keeps the default caption, and any page not listed
                                                              // uses both defaults.
                                                              if (CurrentPage is ProgressViewModel)
                                                              {
                                                                  warning = "QUIT_INSTALLER_PROGRESS_mnu";
                                                                  caption = "QUIT_INSTALLER_PROGRESS_cap";
                                                              }
                                                              else if (CurrentPage is UninstallViewModel)
                                                                  warning = "QUIT_INSTALLER_UNINSTALL_mnu";
                                                              else if (CurrentPage is BackupOrRestoreViewModel)
                                                              {
                                                                  warning = "QUIT_INSTALLER_SETUP_COMPLETE_mnu";
                                                                  caption = "QUIT_INSTALLER_SETUP_COMPLETE_cap";
                                                              }
                                                              else if (CurrentPage is SetupCompleteViewModel)
                                                              {
                                                                  warning = "QUIT_INSTALLER_SETUP_COMPLETE_mnu";
                                                                  caption = "QUIT_INSTALLER_SETUP_COMPLETE_cap";
                                                              }
                                                              else if (CurrentPage is SelectDeviceViewModel)
                                                              {
                                                                  warning = "QUIT_INSTALLER_SETUP_COMPLETE_mnu";
                                                                  caption = "QUIT_INSTALLER_SETUP_COMPLETE_cap";
                                                              }

                                                              bool? result = MessageBoxResult.Yes ==
                                                                     MessageBox.Show(
                                                                             LocaleMgr.Instance.LookupString(
                                                                                 warning, "WDBackup"),
                                                                             LocaleMgr.Instance.LookupString(
                                                                                 caption, "WDBackup"),
                                                                             MessageBoxButton.YesNo,
                                                                             MessageBoxImage.Question);

                                                              // On a confirmed cancel, Model.Canceled makes the
                                                              // progress, MSI message and error handlers answer
                                                              // Cancel. State is forced to Failed, and the engine
                                                              // is asked to quit with code 0.
                                                              if (result.HasValue && result.Value == true)
                                                              {
                                                                  Model.Canceled = true;
                                                                  Model.State = InstallModel.InstallationState.Failed;
                                                                  Engine.Log(LogLevel.Verbose, "WD: CancelCommand, set Model.Canceled: " + Model.Canceled);
                                                                  Engine.Log(LogLevel.Verbose, "WD: CancelCommand, shutting down");
                                                                  Model.Engine.Quit(0);
                                                              }
                                                          },
                                                      param => CurrentPage != null && CurrentPage.CancelEnabled);
                }
                return _cancelCommand;
            }
        }

        public ICommand NextCommand
        {
            get
            {
                if (_nextCommand == null)
                {
                    // The action only starts a task and returns at once. CanExecute follows
                    // CurrentPage.NextEnabled, which is re-queried whenever CurrentPage changes.
                    _nextCommand = new RelayCommand((param) => System.Threading.Tasks.Task.Factory.StartNew(() => OnNext()),
                                                    param => CurrentPage != null && CurrentPage.NextEnabled);
                }
                return _nextCommand;
            }
        }
        public ICommand DialogResultTrueCommand
        {
            get
            {
                if (_dialogResultTrueCommand == null)
                {
                    // Same task-based OnNext as NextCommand but with no CanExecute predicate, so
                    // it runs regardless of the page's NextEnabled.
                    _dialogResultTrueCommand = new RelayCommand(param => System.Threading.Tasks.Task.Factory.StartNew(() => OnNext()));
                }
                return _dialogResultTrueCommand;
            }
        }
        #endregion

        public IPageViewModel CurrentPage
        {
            get
            {
                return _currentPage;
            }
            set
            {
                // Besides notifying the bindings that depend on the page, the setter calls
                // InvalidateRequerySuggested, which makes WPF re-run CanExecute for NextCommand
                // and CancelCommand.
                _currentPage = value; 
                NotifyPropertyChanged(() => CurrentPage);
                NotifyPropertyChanged(() => CurrentPage.NextEnabled);
                NotifyPropertyChanged(() => CurrentPage.CancelEnabled);
                
                NotifyPropertyChanged(() => ShowShield);

                NotifyPropertyChanged(() => CurrentPage.IsQueryingDevices);
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public static bool IsOnboarding;

        public void SetCurrentPage(IPageViewModel page)
        {
            CurrentPage = page;
        }

        private bool showCancel;
        /// <summary>
        /// ShowCancel, ShowSkipTour and ShowShield are window-level flags that pages set on this
        /// shared model; for example, the downgrade page clears all three.
        /// </summary>
        public bool ShowCancel
        {
            get
            {
                return showCancel;
            }
            set
            {
                this.showCancel = value;
                NotifyPropertyChanged(() => ShowCancel);
            }
        }

        private bool showSkipTour;
        public bool ShowSkipTour
        {
            get
            {
                return showSkipTour;
            }
            set
            {
                this.showSkipTour = value;
                NotifyPropertyChanged(() => ShowSkipTour);
            }
        }

        private bool showShield;
        public bool ShowShield
        {
            get
            {
                return showShield;
            }
            set
            {
                this.showShield = value;
                NotifyPropertyChanged(() => ShowShield);
            }
        }

        public BitmapSource Shield
        {
            get
            {                  
                // Built once. If the stock-icon call throws, nothing is cached, so the next read
                // tries again.
                if (_shieldSource == null)
                {
                    // Windows major version 6 and later use the shell stock icon. Older systems
                    // take the System.Drawing shield fallback below.
                    if (Environment.OSVersion.Version.Major >= 6)
                    {
                        /* Get the shield icon handle */
                        SHSTOCKICONINFO stockInfo = new SHSTOCKICONINFO();
                        // cbSize must equal the struct's marshalled size before the call.
                        // ThrowExceptionForHR turns a failing HRESULT into an exception.
                        stockInfo.cbSize = (uint)Marshal.SizeOf(typeof(SHSTOCKICONINFO));
                        Marshal.ThrowExceptionForHR(
                          SHGetStockIconInfo(
                          SHSTOCKICONID.SIID_SHIELD, // This is a well known ID for getting the User Account Control (UAC) shield
                          SHGSI.SHGSI_ICON | // Get the icon handle
                          SHGSI.SHGSI_SMALLICON, // Get it as a small icon
                          ref stockInfo));


                        /* Convert handle to WPF bitmap */
                        _shieldSource = Imaging.CreateBitmapSourceFromHIcon(
                                          stockInfo.hIcon,
                                          Int32Rect.Empty,
                                          System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

                        /* Destroy the icon handle from the stock icon struct */
                        DestroyIcon(stockInfo.hIcon);
                    }
                    /* Fallback if not Vista */
                    else
                        _shieldSource = Imaging.CreateBitmapSourceFromHIcon(
                                          System.Drawing.SystemIcons.Shield.Handle,
                                          System.Windows.Int32Rect.Empty,
                                          System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                }

                // Returns the cached bitmap on every read after the first.
                return _shieldSource;
            }
        }
    }


}
