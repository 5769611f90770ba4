/*
 * Pages of the setup wizard that plan an engine action and then show its progress. When Next is
 * pressed, each planning page calls Model.Plan with its fixed LaunchAction, then passes the same
 * model and InstallViewModel to a new ProgressViewModel. The pages share the InstallViewModel's
 * ShowShield flag: a planning page turns it on when it is built, and the progress page turns it
 * off. The progress page keeps Next disabled and returns itself from NavigateNext until the
 * model's state is Applied; after that it gives the finished page.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using ObsaVio.BackupBA.Models;
using ObsaVio.BackupConfig.ViewModels;
using WDLocale;

namespace ObsaVio.BackupBA.ViewModels
{
    /// <summary>
    /// A page whose Next plans an action (with the full UI nothing else plans) and goes on to the
    /// progress page; it needs elevation, so the shield shows.
    /// </summary>
    public abstract class PlanningViewModel : BaseViewModel
    {
        private readonly LaunchAction _action;

        protected PlanningViewModel(InstallModel model, InstallViewModel installViewModel, LaunchAction action)
        {
            Model = model;
            InstallViewModel = installViewModel;
            _action = action;
            // Set when the page is built; ProgressViewModel's constructor clears ShowShield again,
            // while ShowCancel is left on.
            installViewModel.ShowShield = true;
            installViewModel.ShowCancel = true;
        }

        protected InstallModel Model { get; private set; }
        protected InstallViewModel InstallViewModel { get; private set; }

        public abstract string InfoText { get; }

        public override bool OnNavigateNext()
        {
            // The plan is requested before returning true lets the wizard read NavigateNext, so
            // the progress page follows a plan that has started.
            Model.Plan(_action);
            return true;
        }

        public override IPageViewModel NavigateNext
        {
            // A new progress page is built on each read, and each construction clears ShowShield.
            get { return new ProgressViewModel(Model, InstallViewModel); }
        }
    }

    public class WelcomeViewModel : PlanningViewModel
    {
        public WelcomeViewModel(InstallModel model, InstallViewModel installViewModel)
            : base(model, installViewModel, LaunchAction.Install)
        {
        }

        public override string InfoText { get { return LocaleMgr.Instance.LookupString("WELCOME_info", "WDBackup"); } }
        public override string NextText { get { return LocaleMgr.Instance.LookupString("INSTALL_btn", "WDBackup"); } }
    }

    public class UpgradeViewModel : PlanningViewModel
    {
        /// <summary>
        /// Plans the same Install action as WelcomeViewModel; only its texts differ.
        /// </summary>
        public UpgradeViewModel(InstallModel model, InstallViewModel installViewModel)
            : base(model, installViewModel, LaunchAction.Install)
        {
        }

        public override string InfoText { get { return LocaleMgr.Instance.LookupString("UPGRADE_info", "WDBackup"); } }
        public override string NextText { get { return LocaleMgr.Instance.LookupString("UPGRADE_btn", "WDBackup"); } }
    }

    public class UninstallViewModel : PlanningViewModel
    {
        /// <summary>
        /// Unlike the other planning pages, this one plans Uninstall instead of Install.
        /// </summary>
        public UninstallViewModel(InstallModel model, InstallViewModel installViewModel)
            : base(model, installViewModel, LaunchAction.Uninstall)
        {
        }

        public override string InfoText { get { return LocaleMgr.Instance.LookupString("UNINSTALL_info", "WDBackup"); } }
        public override string NextText { get { return LocaleMgr.Instance.LookupString("UNINSTALL_btn", "WDBackup"); } }
    }

    /// <summary>
    /// The page shown while the engine applies the plan; the shell shows the progress and message.
    /// When apply completes, a successful install goes on to the finished page; otherwise the
    /// page stays, with the engine's message.
    /// </summary>
    public class ProgressViewModel : BaseViewModel
    {
        private readonly InstallModel _model;
        private readonly InstallViewModel _installViewModel;

        public ProgressViewModel(InstallModel model, InstallViewModel installViewModel)
        {
            _model = model;
            _installViewModel = installViewModel;
            installViewModel.ShowShield = false;
        }

        public string InfoText { get { return LocaleMgr.Instance.LookupString("PROGRESS_info", "WDBackup"); } }

        /// <summary>
        /// Next is always disabled on this page.
        /// </summary>
        public override bool NextEnabled { get { return false; } }

        public override IPageViewModel NavigateNext
        {
            get
            {
                // Any state other than Applied, such as a failed apply, returns this same page, so
                // the wizard stays where it is.
                return _model.State == InstallModel.InstallationState.Applied
                    ? new FinishedInstallViewModel(_model, _installViewModel)
                    : (IPageViewModel)this;
            }
        }
    }
}
