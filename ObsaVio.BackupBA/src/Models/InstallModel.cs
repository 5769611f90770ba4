/*
 * Holds the state of a Burn bootstrapper run and drives it from the engine's events. DetectBegin
 * resets State, DetectRelatedBundle records the installed bundle version and sets Upgrade or a
 * present state, and the package handler marks the plugin package present or absent.
 * DetectComplete parses the command line, chooses Install or Uninstall and, below full UI, plans
 * at once on the UI dispatcher; PlanComplete then calls Apply, while a failed detect or plan goes
 * to FailBeforeApply. Cache and execute times are stored as telemetry pairs, and a named system
 * event lets another process ask this one to shut down.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ObsaVio.BackupConfig.Models;

namespace ObsaVio.BackupBA.Models
{
    /// <summary>
    /// This class represents the core data for the bootstrapper application.  This class is heavily watched by the view and the 
    /// view model for updates.  
    /// </summary>
    public class InstallModel : ConfigModel
    {      
        /// <summary>
        /// Creates a new instance of the model. 
        /// </summary>
        /// <param name="bootstrapper">The bootstrapper application in use by Burn.</param>
        public InstallModel(BootstrapperApplication bootstrapper)
        {
            // Stays zero until assigned; PlanComplete passes whatever value it holds to
            // Engine.Apply as the owner window.
            hwnd = IntPtr.Zero;
            Bootstrapper = bootstrapper;
            Telemetry = new List<KeyValuePair<string, string>>();

            // Handlers are attached only when a bootstrapper is given.
            if (null != Bootstrapper)
            {
                Bootstrapper.DetectBegin += DetectBegin;
                Bootstrapper.DetectRelatedBundle += DetectedRelatedBundle;
                Bootstrapper.DetectPackageComplete += DetectedPackage;
                Bootstrapper.DetectComplete += DetectComplete;
                Bootstrapper.PlanPackageBegin += PlanPackageBegin;
                Bootstrapper.PlanComplete += PlanComplete;
                Bootstrapper.CacheAcquireBegin += CacheAcquireBegin;
                Bootstrapper.CacheAcquireComplete += CacheAcquireComplete;
                Bootstrapper.ExecutePackageBegin += ExecutePackageBegin;
                Bootstrapper.ExecutePackageComplete += ExecutePackageComplete;
                Bootstrapper.ResolveSource += ResolveSource;
            }

            IsSilent = false;
            IsUpgradeFromCommandLine = false;

            try
            {
                _currentBundleVersion = Engine.VersionVariables["WixBundleVersion"];
            }
            catch (Exception ex)
            {
                Engine.Log(LogLevel.Verbose, "Can't get current bundle version number: " + ex.ToString());
            }

            try
            {
                // A named, auto-reset event visible to other processes: any process that opens the
                // same name and signals it triggers Shutdown here. If an event with this name
                // already exists, the constructor opens it instead of creating a new one.
                BackupInstallerShutdownEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "BackupInstaller-EXIT-EVENT-56393B91-A12A-47F6-921B-31EAA70DE5A3");
                // Clears a signal left on an event that already existed, because the initialState
                // argument applies only when the event is newly created.
                BackupInstallerShutdownEvent.Reset();
                // Waits with no timeout (-1) and executeOnlyOnce true, so
                // BackupInstallerShutdownCallback runs at most once, on a thread-pool thread, at
                // the first signal.
                ThreadPool.RegisterWaitForSingleObject(BackupInstallerShutdownEvent, BackupInstallerShutdownCallback, null, -1, true);
            }
            catch (Exception ex)
            {
                Engine.Log(LogLevel.Verbose, "Can't create shutdown event handle: " + ex.ToString());
            }
        }

        /// <summary>
        /// Gets whether or not the end user has agreed to the EULA.
        /// </summary>
        public bool IsEULAAccepted { get; set; }

        /// <summary>
        /// Set by DetectComplete from the WixBundleInstalled variable; DetectComplete itself
        /// decides with its own local copy.
        /// </summary>
        public bool IsInstalled;

        internal EventWaitHandle BackupInstallerShutdownEvent;

        public bool IsEULALinkVisible { get; set; }

        public bool IsUninstallChecked { get; set; }

        public bool IsNoteVisible { get; set; }

        public bool IsIndeterminate { get; set; }

        /// <summary>
        /// Gets a reference to the boostrapper application.
        /// </summary>
        public BootstrapperApplication Bootstrapper { get; set; }

        /// <summary>
        /// Gets a reference to the command used when launching the bundle. 
        /// </summary>
        public Command Command
        {
            get { return Bootstrapper.Command; }
        }

        /// <summary>
        /// Gets a reference to the engine for interacting with burn.
        /// </summary>
        public Engine Engine
        {
            get { return Bootstrapper.Engine; }
        }

        /// <summary>
        /// Gets or sets the handle of the top-level window. This handle becomes the owner for
        /// the UX that are shown by this application.
        /// </summary>
        public IntPtr hwnd;

        /// <summary>
        /// Gets the list of telemetry key/value pairs collected during execution for logging upon exit.
        /// </summary>
        public List<KeyValuePair<string, string>> Telemetry { get; private set; }

        /// <summary>
        /// Set to the failing status by FailBeforeApply when detect or plan fails.
        /// </summary>
        public int Result { get; set; }

        /// <summary>
        /// Snapshot of State taken by PlanComplete just before it switches to Applying.
        /// </summary>
        public InstallationState PreApplyState { get; set; }

        private LaunchAction plannedAction;
        /// <summary>
        /// Start of the current cache acquisition; CacheAcquireComplete subtracts it to get elapsed
        /// milliseconds.
        /// </summary>
        private DateTime cachePackageStart;
        /// <summary>
        /// DateTime.MinValue marks a package that is not being executed, so ExecutePackageComplete
        /// writes no telemetry for it.
        /// </summary>
        private DateTime executePackageStart;
        private Version version;
        /// <summary>
        /// Read once from the file version resource of the executing assembly and cached in the
        /// field for later calls.
        /// </summary>
        public Version Version
        {
            get
            {
                if (null == version)
                {
                    Assembly currentAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                    FileVersionInfo currentInfo = FileVersionInfo.GetVersionInfo(currentAssembly.Location);
                    version = new Version(currentInfo.FileVersion);
                }
                return version;
            }
        }
        public InstallationState State { get; set; }

        private Version _installedBundleVersion = new Version(0, 0, 0, 0);
        private Version _currentBundleVersion = new Version(0, 0, 0, 0);
        /// <summary>
        /// Signalled at the end of DetectComplete on success and on failure; being auto-reset, each
        /// signal releases one waiter.
        /// </summary>
        public readonly AutoResetEvent DetectCompleteEvent = new AutoResetEvent(false);

        public bool IsSameVersion
        {
            get
            {
                return (CompareVersions(_currentBundleVersion, _installedBundleVersion) == 0);
            }
        }

        /// <summary>
        /// Set only by DetectedRelatedBundle, for a major-upgrade related bundle whose version
        /// differs from the running one.
        /// </summary>
        public bool Upgrade { get; set; }

        public bool Downgrade
        {
            get
            {
                return (CompareVersions(_currentBundleVersion, _installedBundleVersion) < 0);
            }
        }

        public Version InstalledBundleVersion
        {
            get
            {
                return _installedBundleVersion;
            }
        }

        #region DetectEvents
        /// <summary>
        /// Handler for start of detection of the prerequisite bundle.
        /// </summary>
        private void DetectBegin(object sender, DetectBeginEventArgs e)
        {
            Engine.Log(LogLevel.Verbose, "DALMEVIA: DetectBegin");
            // Each detect pass starts from Initializing; later handlers overwrite it.
            State = InstallationState.Initializing;
        }

        /// <summary>
        /// Handler to update the user experience when an existing bundle has been detected.
        /// </summary>
        private void DetectedRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            Engine.Log(LogLevel.Verbose, "DALMEVIA: DetectedRelatedBundle, Operation = " + e.Operation);

            // If the related version can't be read, the previous value stays, so the comparisons
            // below may still use 0.0.0.0.
            try
            {
                if (e.Version != null)
                {
                    _installedBundleVersion = new Version(e.Version.ToString());
                }
            }
            catch (Exception ex)
            {
                Engine.Log(LogLevel.Verbose, "Can't get installed bundle version: " + ex.ToString());
            }

            if (RelatedOperation.MajorUpgrade == e.Operation)
            {
                if (IsSameVersion)
                {
                    State = InstallationState.DetectedPresent;
                }
                else
                {
                    Upgrade = true;
                }
            }
            else if (Downgrade)
            {
                State = InstallationState.DetectedPresent;
            }

            // Downgrade and minor-update relations mark the product present whatever the version
            // comparison gave.
            if (RelatedOperation.Downgrade == e.Operation || RelatedOperation.MinorUpdate == e.Operation)
            {
                State = InstallationState.DetectedPresent;
            }
        }

        /// <summary>
        /// Handler to check for the package being detected.
        /// </summary>
        private void DetectedPackage(object sender, DetectPackageCompleteEventArgs e)
        {
            // Only BackupPluginSetup, matched case-sensitively, sets State here; since it assigns
            // unconditionally, it can replace a state set by DetectedRelatedBundle.
            if (e.PackageId.Equals("BackupPluginSetup", StringComparison.Ordinal))
            {
                State = (e.State == PackageState.Present) ? InstallationState.DetectedPresent : InstallationState.DetectedAbsent;
            }
        }

        private void DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            // Runs first so IsSilent and IsUpgradeFromCommandLine are set before the
            // silent-upgrade branch below reads them.
            ParseCommandLine();

            bool installed;
            IsInstalled = Convert.ToBoolean(Engine.NumericVariables["WixBundleInstalled"]);

            Engine.Log(LogLevel.Verbose, "DALMEVIA DetectComplete, Command.Action = " + Command.Action.ToString());

            // Starts from the launch command's action; the branches below may replace it with
            // Install or Uninstall.
            LaunchAction action = Command.Action;
            if (Hresult.Succeeded(e.Status))
            {
                installed = Convert.ToBoolean(Engine.NumericVariables["WixBundleInstalled"]);

                Engine.Log(LogLevel.Verbose, "DALMEVIA: DetectComplete - succeeded");
                Engine.Log(LogLevel.Verbose, "DALMEVIA: DetectComplete Downgrade: " + Downgrade.ToString());
                Engine.Log(LogLevel.Verbose, "DALMEVIA: DetectComplete IsSameVersion: " + IsSameVersion.ToString());
                Engine.Log(LogLevel.Verbose, "DALMEVIA: DetectComplete Upgrade: " + Upgrade.ToString());
                Engine.Log(LogLevel.Verbose, "DALMEVIA: DetectComplete Hresult.Succeeded(e.Status), Command = " + Command.Action);

                // An installed bundle or a matching version makes Uninstall the default; the
                // branches below can still change it.
                if (installed || IsSameVersion)
                {
                    Engine.Log(LogLevel.Verbose, "DALMEVIA: DetectComplete IsSameVersion 2: " + IsSameVersion.ToString());
                    Engine.Log(LogLevel.Verbose, "DALMEVIA: DetectComplete installed 2: " + installed.ToString());
                    State = InstallationState.DetectedPresent;
                    action = LaunchAction.Uninstall;
                }

                Engine.Log(LogLevel.Verbose, "DALMEVIA: DetectComplete WixBundleVersion: " + Engine.NumericVariables["WixBundleInstalled"]);
                Engine.Log(LogLevel.Verbose, "DALMEVIA: DetectComplete InstallerVersion: " + Engine.VersionVariables["InstallerVersion"]);
                Engine.Log(LogLevel.Verbose, "DALMEVIA: DetectComplete VersionMsi: " + Engine.VersionVariables["VersionMsi"]);
                Engine.Log(LogLevel.Verbose, "DALMEVIA: DetectComplete WixBundleVersion: " + Engine.VersionVariables["WixBundleVersion"]);

                // Not installed and not a downgrade: only Upgrade switches to Install, otherwise
                // the action chosen so far stays. E.g. not installed with Upgrade true gives
                // DetectedPresent and Install. A Layout command also sets the layout folder
                // through PlanLayout.
                if (!installed && !Downgrade)
                {
                    if (Upgrade)
                    {
                        State = InstallationState.DetectedPresent;
                        action = LaunchAction.Install;
                    }

                    if (LaunchAction.Layout == Command.Action)
                    {
                        PlanLayout();
                    }
                }
                else
                {
                    // With the full UI every path here ends in Uninstall, because reaching this
                    // branch means installed or Downgrade is true, and the second test covers
                    // installed.
                    if (Display.Full == Command.Display)
                    {
                        if (Downgrade)
                        {
                            State = InstallationState.DetectedPresent;
                            action = LaunchAction.Uninstall;
                        }
                        else if (IsSameVersion || installed)
                        {
                            State = InstallationState.DetectedPresent;
                            action = LaunchAction.Uninstall;
                        }
                    }
                    else
                    {
                        State = InstallationState.DetectedPresent;
                        Engine.Log(LogLevel.Verbose, "DALMEVIA: DALMEVIA InstallModel - DetectComplete else if ((Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Full == Command.Display)) 2");
                        Engine.Log(LogLevel.Verbose, "DALMEVIA: DALMEVIA InstallModel - Command.Action = " + Command.Action.ToString());
                        // Below full UI, only a silent run that also had an upgrade switch
                        // installs; any other run uninstalls. E.g. "/s /upgrade" over an installed
                        // bundle gives Install.
                        if (IsSilent && IsUpgradeFromCommandLine)
                        {
                            action = LaunchAction.Install;
                        }
                        else
                        {
                            action = LaunchAction.Uninstall;
                        }
                    }
                }

                if (Command.Display < Display.Full)
                {
                    // Any display below Full plans right away; Invoke blocks until Plan has run on
                    // VelraRia's dispatcher. With the full UI nothing is planned here.
                    VelraRia.Dispatcher.Invoke((Action)(() => Plan(action)));
                }
            }
            else
            {
                FailBeforeApply(e.Status);
            }

            // Signalled after every outcome, so a waiter is released even when detection fails.
            DetectCompleteEvent.Set();
        }

        private void PlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
        {
            // When the MbaNetfxPackageId variable names this package, its requested state becomes
            // None, so no action is planned for it.
            if (Engine.StringVariables.Contains("MbaNetfxPackageId") && e.PackageId.Equals(Engine.StringVariables["MbaNetfxPackageId"], StringComparison.Ordinal))
            {
                e.State = RequestState.None;
            }
        }
        #endregion
        #region InstallationSpecific
        private const string BurnBundleInstallDirectoryVariable = "InstallFolder";
        private const string BurnBundleLayoutDirectoryVariable = "WixBundleLayoutDirectory";

        /// <summary>
        /// Get or sets the directory to install the bundle to.
        /// </summary>
        public string InstallDirectory
        {
            // Returns null when the variable does not exist, instead of reading it from the
            // engine.
            get { return (Engine.StringVariables.Contains(BurnBundleInstallDirectoryVariable)) ? Engine.StringVariables[BurnBundleInstallDirectoryVariable] : null; }
            set { Engine.StringVariables[BurnBundleInstallDirectoryVariable] = value; }
        }

        /// <summary>
        /// Gets or sets the directory to create a layout of the bundle within.
        /// </summary>
        public string LayoutDirectory
        {
            get { return (Engine.StringVariables.Contains(BurnBundleLayoutDirectoryVariable)) ? Engine.StringVariables[BurnBundleLayoutDirectoryVariable] : null; }
            set { Engine.StringVariables[BurnBundleLayoutDirectoryVariable] = value; }
        }

        /// <summary>
        /// Called from DetectComplete only for a Layout command when the bundle is neither
        /// installed nor a downgrade.
        /// </summary>
        private void PlanLayout()
        {
            Command command = Command;
            // With no layout folder given, the current directory is used and nothing is planned
            // when the full UI is shown. Passive and silent runs are planned once, by
            // DetectComplete, so only the full UI plans a given layout folder here.
            if (String.IsNullOrEmpty(command.LayoutDirectory))
            {
                LayoutDirectory = Directory.GetCurrentDirectory();
                if (Display.Full == Command.Display)
                {
                    return;
                }
            }
            else
            {
                LayoutDirectory = Command.LayoutDirectory;
                if (Display.Full == Command.Display)
                {
                    Plan(Command.Action);
                }
            }
        }

        /// <summary>
        /// Plans the packages based on the specified action, including any overridden actions from the user.
        /// </summary>
        public void Plan(LaunchAction action)
        {
            // Records the action and clears Canceled before asking the engine to plan;
            // PlanComplete continues the run from there.
            plannedAction = action;
            Canceled = false;
            Engine.Plan(plannedAction);
        }

        private void PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // On success the current state is saved and Apply starts with hwnd as owner; on
            // failure the run ends as failed.
            if (Hresult.Succeeded(e.Status))
            {
                PreApplyState = State;
                State = InstallationState.Applying;
                Engine.Apply(hwnd);
            }
            else
            {
                FailBeforeApply(e.Status);
            }
        }

        /// <summary>
        /// A failed detect or plan keeps its status as the run's result; without the full UI nothing
        /// else ends the run, so it shuts down as a finished apply does.
        /// </summary>
        private void FailBeforeApply(int status)
        {
            State = InstallationState.Failed;
            Result = status;
            if (Command.Display < Display.Full)
            {
                Shutdown();
            }
        }

        private void CacheAcquireBegin(object sender, CacheAcquireBeginEventArgs e)
        {
            cachePackageStart = DateTime.Now;
        }

        private void CacheAcquireComplete(object sender, CacheAcquireCompleteEventArgs e)
        {
            // A null id becomes empty, so the keys are "CacheTime_" and "CacheResult_" followed by
            // the id.
            AddPackageTelemetry("Cache", e.PackageOrContainerId ?? String.Empty, DateTime.Now.Subtract(cachePackageStart).TotalMilliseconds, e.Status);
        }

        private void ExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            Engine.Log(LogLevel.Verbose, "DALMEVIA: ExecutePackageBegin Action: " + Command.Action.ToString());
            // Packages that will not actually execute get MinValue, so no execute telemetry is
            // written for them.
            executePackageStart = e.ShouldExecute ? DateTime.Now : DateTime.MinValue;
        }

        private void ExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
        {
            if (DateTime.MinValue < executePackageStart)
            {
                AddPackageTelemetry("Execute", e.PackageId ?? String.Empty, DateTime.Now.Subtract(executePackageStart).TotalMilliseconds, e.Status);
                // Reset so that a later completion without a matching begin adds nothing.
                executePackageStart = DateTime.MinValue;
            }
        }

        private void ResolveSource(object sender, ResolveSourceEventArgs e)
        {
            // Any non-empty download source tells the engine to download the package; with none,
            // the result is None.
            if (!string.IsNullOrEmpty(e.DownloadSource))
            {
                e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Download;
            }
            else
            {
                e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.None;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; Shutdown reaches the UI only through VelraRia's
        /// dispatcher.
        /// </summary>
        public void BackupInstallerShutdownCallback(Object state, Boolean timeOut)
        {
            // the client requests exit of host process
            Engine.Log(LogLevel.Verbose, "ShutdownEventHandler executed");
            Shutdown();
        }

        public void Shutdown()
        {
            // Passive runs close the view asynchronously on the dispatcher, if one exists; every
            // other display mode stops the dispatcher outright.
            if (Display.Passive == Command.Display)
            {
                VelraRia.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (VelraRia.View != null)
                    {
                        VelraRia.View.Close();
                    }
                }));
            }
            else
            {
                VelraRia.Dispatcher.InvokeShutdown();
            }
        }

        public void StartAppManager()
        {
            try
            {
                String AppManName = "WDAppManager";

                // If any process named WDAppManager is running, nothing is started.
                Process[] appManProcesses = Process.GetProcessesByName(AppManName);
                ProcessStartInfo appMgrStartInfo = null;

                string programfilesdir;
                // On 64-bit Windows the 32-bit Program Files folder is used.
                if (System.Environment.Is64BitOperatingSystem)
                    programfilesdir = Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86);
                else
                    programfilesdir = Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);

                // The leading backslash lets plain concatenation with the Program Files path form
                // the full path.
                string appmgrfilename = @"\obsavio\wd app manager\wdappmanager.exe";

                if ((appManProcesses == null) || (appManProcesses.Count() < 1))
                {
                    if (File.Exists(programfilesdir + appmgrfilename))
                    {
                        appMgrStartInfo = new ProcessStartInfo(programfilesdir + appmgrfilename);
                        appMgrStartInfo.UseShellExecute = true;
                        appMgrStartInfo.WorkingDirectory = programfilesdir;
                        // Waits five seconds before launching; the process is started only when
                        // none named WDAppManager is running and the file exists.
                        Thread.Sleep(5000);
                        Process.Start(appMgrStartInfo);
                    }
                }
            }
            catch
            {
                // Any exception, including one from Process.Start, is logged as an error and not
                // rethrown.
                Engine.Log(LogLevel.Error, "DALMEVIA: DALMEVIA InstallModel - Error trying to start App Manager");
            }
        }

        public bool IsSilent { get; set; }

        public bool IsSetupComplete { get; set; }

        public bool IsUpgradeFromCommandLine { get; set; }

        private void ParseCommandLine()
        {
            string[] argsArray = Command.GetCommandLineArgs();

            Engine.Log(LogLevel.Verbose, "ParseCommandLine(): ");
            // Each argument is tested against all three patterns, so one argument can set more
            // than one flag.
            for (int i = 0; i < argsArray.Length; i++)
            {
                if (argsArray[i].StartsWith("InstallFolder=", StringComparison.InvariantCultureIgnoreCase))
                {
                    string[] dirArray;

                    dirArray = argsArray[i].Split(new[] { '=' }, 2);
                    // Only the part after the first '=' is kept, so "InstallFolder=a=b" gives
                    // "a=b"; a relative path is joined to the current directory, while an absolute
                    // one replaces it, as Path.Combine does.
                    InstallDirectory = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), dirArray[1]);
                    Engine.Log(LogLevel.Verbose, "Setting InstallFolder, " + InstallDirectory);
                }

                // Case-insensitive prefix matching: "/s" alone already covers "/silent" and any
                // other argument starting with /s or -s, such as "-something".
                if (argsArray[i].StartsWith("-s", StringComparison.InvariantCultureIgnoreCase) ||
                    argsArray[i].StartsWith("/s", StringComparison.InvariantCultureIgnoreCase) ||
                    argsArray[i].StartsWith("/silent", StringComparison.InvariantCultureIgnoreCase) ||
                    argsArray[i].StartsWith("-silent", StringComparison.InvariantCultureIgnoreCase))
                {
                    // silent install starts automatically
                    IsSilent = true;
                    Engine.Log(LogLevel.Verbose, "Executing silent " + InstallDirectory);
                }

                // Also prefix matching, so any argument beginning with -upgrade or /upgrade sets
                // the flag.
                if (argsArray[i].StartsWith("-upgrade", StringComparison.InvariantCultureIgnoreCase) ||
                    argsArray[i].StartsWith("/upgrade", StringComparison.InvariantCultureIgnoreCase))
                {
                    // upgrade starts automatically
                    IsUpgradeFromCommandLine = true;
                    Engine.Log(LogLevel.Verbose, "Executing upgrade " + InstallDirectory);
                }
            }

            // Desktop shortcuts
            VelraRia.Model.Engine.StringVariables["DesktopShortcut"] = "true";
        }
        #endregion

        /// <summary>
        /// Add telemetry to the list.
        /// </summary>
        /// <param name="prefix">Type of element for telemetry.</param>
        /// <param name="id">Id of element for telemetry.</param>
        /// <param name="time">Time telemetry occurred.</param>
        /// <param name="result">Result of telemetry.</param>
        private void AddPackageTelemetry(string prefix, string id, double time, int result)
        {
            // Locks on the model, so the two entries for one package are added with no other call
            // of this method between them.
            lock (this)
            {
                string name = String.Format("{0}Time_{1}", prefix, id);
                // Elapsed milliseconds in the current culture's number format, e.g. "1532.4".
                string value = time.ToString();
                this.Telemetry.Add(new KeyValuePair<string, string>(name, value));

                name = String.Format("{0}Result_{1}", prefix, id);
                // Status as lowercase hex; a negative HRESULT shows its two's-complement bits,
                // e.g. -2147024894 gives "0x80070002".
                value = String.Concat("0x", result.ToString("x"));
                this.Telemetry.Add(new KeyValuePair<string, string>(name, value));
            }
        }
#region private members
        public string Package { get; set; }

        public bool Canceled { get; set; }

        public bool RebootRequired { get; set; }

        private int CompareVersions(Version tryingToInstallVersion, Version installedVersion)
        {
            if (tryingToInstallVersion.Major < installedVersion.Major)
            {
                Engine.Log(LogLevel.Verbose, "tryingToInstallVersion.Major < installedVersion.Major (" + tryingToInstallVersion.Major + ", " + installedVersion.Major + ")");
                return -1;
            }
            else if (tryingToInstallVersion.Major > installedVersion.Major)
            {
                Engine.Log(LogLevel.Verbose, "tryingToInstallVersion.Major > installedVersion.Major (" + tryingToInstallVersion.Major + ", " + installedVersion.Major + ")");
                return 1;
            }
            else
            {
                if (tryingToInstallVersion.Minor < installedVersion.Minor)
                {
                    Engine.Log(LogLevel.Verbose, "tryingToInstallVersion.Minor < installedVersion.Minor (" + tryingToInstallVersion.Minor + ", " + installedVersion.Minor + ")");
                    return -1;
                }
                else if (tryingToInstallVersion.Minor > installedVersion.Minor)
                {
                    Engine.Log(LogLevel.Verbose, "tryingToInstallVersion.Minor > installedVersion.Minor (" + tryingToInstallVersion.Minor + ", " + installedVersion.Minor + ")");
                    return 1;
                }
                else
                {
                    if (tryingToInstallVersion.Build < installedVersion.Build)
                    {
                        Engine.Log(LogLevel.Verbose, "tryingToInstallVersion.Build < installedVersion.Build (" + tryingToInstallVersion.Build + ", " + installedVersion.Build + ")");
                        return -1;
                    }
                    else if (tryingToInstallVersion.Build > installedVersion.Build)
                    {
                        Engine.Log(LogLevel.Verbose, "tryingToInstallVersion.Build > installedVersion.Build (" + tryingToInstallVersion.Build + ", " + installedVersion.Build + ")");
                        return 1;
                    }
                    else
                    {
                        if (tryingToInstallVersion.Revision < installedVersion.Revision)
                        {
                            Engine.Log(LogLevel.Verbose, "tryingToInstallVersion.Revision < installedVersion.Revision (" + tryingToInstallVersion.Revision + ", " + installedVersion.Revision + ")");
                            return -1;
                        }
                        else if (tryingToInstallVersion.Revision > installedVersion.Revision)
                        {
                            Engine.Log(LogLevel.Verbose, "tryingToInstallVersion.Revision > installedVersion.Revision (" + tryingToInstallVersion.Revision + ", " + installedVersion.Revision + ")");
                            return 1;
                        }
                        else
                        {
                            Engine.Log(LogLevel.Verbose, "tryingToInstallVersion.Revision == installedVersion.Revision (" + tryingToInstallVersion + ", " + installedVersion + ")");
                            return 0;
                        }
                    }
                }
            }
        }
#endregion

        internal class Hresult
        {
            public static bool Succeeded(int status)
            {
                // Follows the HRESULT sign rule: any non-negative status, including 1, counts as
                // success.
                return 0 <= status;
            }
        }

        public enum Error
        {
            UserCancelled = 1223 // user cancelled UAC elevation prompt or Close/Modify dialog
        }

        /// <summary>
        /// Progress of the run: detection handlers set the Detected values, PlanComplete sets
        /// Applying and FailBeforeApply sets Failed.
        /// </summary>
        public enum InstallationState
        {
            Initializing,
            DetectedAbsent,
            DetectedPresent,
            DetectedNewer,
            Applying,
            Applied,
            Failed
        }
    }
}
