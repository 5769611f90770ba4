namespace ObsaVio.BackupBA
{
    using System;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Threading;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
    using MVVM;
    using WDLocale;
    using ObsaVio.BackupBA.Models;
    using ObsaVio.BackupBA.ViewModels;

    public class VelraRia : BootstrapperApplication
    {
        public static Dispatcher Dispatcher { get; set; }

        public static InstallModelWindow View { get; set; }

        public static InstallModel Model { get; private set; }

        public static InstallViewModel rootViewModel = null;

        public static bool IsSmartWareInstalled { get; set; }

        /// <summary>
        /// True above Windows 6.0; at exactly 6.0 only when the number in ServicePack ("Service
        /// Pack 2") is 2 or more. Any failure counts as unsupported.
        /// </summary>
        private bool IsSupportedOS
        {
            get
            {
                try
                {
                    var spversion = int.MinValue;
                    var refver = new Version(6, 0);
                    /* Windows Vista SP2 version */

                    if (Environment.OSVersion.Version > refver)
                        return true;
                    else if (Environment.OSVersion.Version == refver)
                    {
                        Engine.Log(LogLevel.Error, "IsSupportedOS Major.Minor: " + Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor);

                        // The number is taken from the phrase; without one the check is false.
                        if (int.TryParse(Regex.Match(Environment.OSVersion.ServicePack, @"\d+").Value, out spversion))
                        {
                            if (spversion >= 2)
                            {
                                Engine.Log(LogLevel.Error, "IsSupportedOS SP: " + spversion);
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                        return false;
                }
                catch
                {
                    return false;
                }
            }
        }

        private EventWaitHandle wait = new EventWaitHandle(false, EventResetMode.ManualReset);

        // The run's result where it ends early: HRESULT_FROM_WIN32 of ERROR_INSTALL_ALREADY_RUNNING
        // and of ERROR_OLD_WIN_VERSION.
        private const int ErrorInstallAlreadyRunning = unchecked((int)0x80070652);
        private const int ErrorOldWinVersion = unchecked((int)0x8007047E);

        private static Mutex _singleton = null;

        public static string sSmartWare14UpgradeCodeX86 = "{E69D2FCC-1127-471F-B5D2-7909A6C042E0}";
        public static string sSmartWare14UpgradeCodeX64 = "{5836C6F9-9BEB-4A61-A98F-A27F95D09CE7}";
        public static string sSmartWareUpgradeCode = "{FA9A7E5F-22EE-4293-B0D9-3724E4439792}";

        /// <summary>
        /// Any one of the three upgrade codes reporting an installed version counts as the related
        /// product being present.
        /// </summary>
        private void DetectSmartWare()
        {
            if ((Msi.GetInstalledVersion(sSmartWare14UpgradeCodeX86) == null) &&
                (Msi.GetInstalledVersion(sSmartWare14UpgradeCodeX64) == null) &&
                (Msi.GetInstalledVersion(sSmartWareUpgradeCode) == null))
            {
                IsSmartWareInstalled = false;
            }
            else
                IsSmartWareInstalled = true;
        }

        protected override void Run()
        {
            int setupError = 0;
            try
            {
                this.Engine.Log(LogLevel.Verbose, "Launching custom VelraRia UX");

                var dispatcher = Dispatcher.CurrentDispatcher;
                ObservableObject.Dispatcher = dispatcher;
                Dispatcher = dispatcher;

                Model = new InstallModel(this);
                // The mutex name joins the version fields with no separator, so only a copy of
                // this same version is blocked; a different version gets a different name and can
                // run alongside.
                _singleton = new Mutex(true, "VelraRia" + Model.Version.Major + Model.Version.Minor + Model.Version.Revision + Model.Version.Build);
                // A zero timeout makes this a non-blocking probe: if another copy already owns the
                // mutex, Run returns at once and the finally block quits with that result.
                if (!_singleton.WaitOne(TimeSpan.Zero, true))
                {
                    //There is already another instance running!
                    Model.Result = ErrorInstallAlreadyRunning;
                    return;
                }

                DetectSmartWare();

                rootViewModel = new InstallViewModel(Model);
                // Detect what's already on the machine
                Engine.Detect();

                // Below the minimum OS, a run without passive or full display only logs and exits;
                // with a UI, the message box further down reports it instead.
                if (!IsSupportedOS)
                {
                    if (Model.Command.Display < Display.Passive)
                    {
                        Engine.Log(LogLevel.Verbose, "OS must be >= Vista SP2 (6.0 service pack 2).");
                        Model.Result = ErrorOldWinVersion;
                        return;
                    }
                }
                // Show the UI only when running with passive or full display
                if (Model.Command.Display >= Display.Passive)
                {
                    // Blocks until detection has signalled completion, so the page choice below
                    // can rely on the detection-driven Model values such as IsInstalled, Downgrade
                    // and Upgrade.
                    Model.DetectCompleteEvent.WaitOne();
                    
                    
                    Engine.Log(LogLevel.Verbose, "Creating a UI.");

                    View = new InstallModelWindow();

                    // Set the window handle to be the UI to make sure any dialogs are created properly parentd;
                    // the handle is created here, before the window is shown.
                    Model.hwnd = new WindowInteropHelper(View).EnsureHandle();

                    // Setup to shut down the dispatcher when the window closes.
                    var viewDispatcher = View.Dispatcher;
                    // Both dispatcher references are switched to the window's dispatcher, so the
                    // Dispatcher.Run at the end pumps the same dispatcher that View.Closed shuts
                    // down.
                    ObservableObject.Dispatcher = viewDispatcher;
                    Dispatcher = viewDispatcher;

                    View.Loaded += (sender, e) =>
                    {
                        // Close the splash screen when the main window is visible
                        Model.Engine.CloseSplashScreen();
                    };
                    // Shutting down the dispatcher ends Dispatcher.Run, which lets Run reach
                    // Engine.Quit.
                    View.Closed += (sender, e) =>{ View.Dispatcher.InvokeShutdown(); };
                    if (IsSupportedOS == false)
                    {
                        MessageBox.Show(LocaleMgr.Instance.LookupString("MINIMUM_OS_TXT", "WDBackup"), "", MessageBoxButton.OK, MessageBoxImage.Hand);
                        Engine.Log(LogLevel.Verbose, "OS must be >= Vista SP2 (6.0 service pack 2).");
                        Model.Result = ErrorOldWinVersion;
                        return;
                    }
                    else if (Model.Command.Action == LaunchAction.Uninstall || Model.IsInstalled == true)
                    {
                        rootViewModel.CurrentPage = new UninstallViewModel(Model, rootViewModel);
                    }
                    else
                    {
                        if (Model.Downgrade == true)
                        {
                            rootViewModel.CurrentPage = new DowngradeViewModel(Model, rootViewModel);
                        }
                        else if ((Model.Command.Action == LaunchAction.Install) &&
                            (Model.Upgrade == true))
                        {
                            rootViewModel.CurrentPage = new UpgradeViewModel(Model, rootViewModel);
                        }
                        else
                        {
                            rootViewModel.CurrentPage = new WelcomeViewModel(Model, rootViewModel);
                        }
                    }

                    View.DataContext = rootViewModel;
                    View.Show();
                }

                // Without a window this runs the dispatcher captured at the start, so a silent run
                // stays here until the model shuts that dispatcher down: after the apply, or when
                // detect or planning fails.
                Dispatcher.Run();
            }
            catch (Exception ex)
            {
                Engine.Log(LogLevel.Error, ex.ToString());
                setupError = ex.HResult;
            }
            finally
            {
                // Runs on every path, including the single-instance and OS-check early returns,
                // and reports a setup error, else the model's result: the status of the apply, of a
                // failed detect or plan, or of an early return, and 0 where none of them ran.
                Engine.Quit(setupError != 0 ? setupError : (Model != null ? Model.Result : 0));
            }

        }

        public delegate void SimpleDelegate();
    }
}
