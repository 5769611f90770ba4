/*
 * Drives a terminal page that reports which bundle version is already installed. On construction
 * it hides the shared window's skip-tour, shield and cancel controls. Its only button, labelled
 * Close, calls the model's shutdown. NavigateNext returns null, so the flow ends on this page.
 */
using MVVM;

using System;


using System.Security.Principal;

using WDUtilities;
using WDLocale;
using ObsaVio.BackupBA.Models;
using ObsaVio.BackupConfig.ViewModels;

namespace ObsaVio.BackupBA.ViewModels
{
    public class DowngradeViewModel : BaseViewModel
    {
        #region Private Members
        private readonly InstallViewModel InstallViewModel;
        private readonly InstallModel Model;
        #endregion

        #region Public Members
        public DowngradeCommands CommandViewModel { get; private set; }
        #endregion

        #region Constructor
        /// <summary>
        /// The flags on the shared InstallViewModel are cleared before it is stored, so those
        /// controls stay hidden while this page is current. Nothing here turns them back on.
        /// </summary>
        public DowngradeViewModel(InstallModel model, InstallViewModel installViewModel)
        {
            // Save off the Model
            Model = model;

            // Save off the InstallViewModel
            installViewModel.ShowSkipTour = false;
            installViewModel.ShowShield = false;
            installViewModel.ShowCancel = false;
            InstallViewModel = installViewModel;

            // Setup Command Data Source
            CommandViewModel = new DowngradeCommands(
                new Action(Close),
                new Predicate<object>((o) => IsCloseEnabled(o)));
        }
        #endregion

        #region Commands

        protected void Close()
        {
            Model.Shutdown();
        }

        protected bool IsCloseEnabled(object o)
        {
            return true;
        }
        #endregion

        #region Properties
        public string DowngradeAdditionalInfoText
        {
            get
            {
                return String.Format(LocaleMgr.Instance.LookupString("ALREADY_INSTALLED_info", "WDBackup"), InstalledBundleVersion.ToString());
            }
        }

        public Version InstalledBundleVersion { get { return Model.InstalledBundleVersion; } }

        public override string NextText
        {
            get
            {
                return LocaleMgr.Instance.LookupString("CLOSE_btn", "WDBackup");
            }
        }

        public override bool NextEnabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// This returns true while NavigateNext returns null, so a host that advances on success
        /// sets its current page to null.
        /// </summary>
        public override bool OnNavigateNext()
        {
            return true;
        }

        public override IPageViewModel NavigateNext
        {
            get
            {
                return null;
            }
        }

        #endregion
    }
}
