/*
 * Backs the last page of an install: a small command wrapper exposes one Next command that is
 * always enabled, and the view model supplies the localized header, completion and button texts.
 * Invoking Next calls the model's shutdown instead of moving to another page. NavigateNext returns
 * null, so when the host advances, the flow ends here. Construction hides the cancel button on the
 * shared window-level model.
 */
using System;
using System.Windows;
using System.Windows.Input;
using MVVM;
using WDLocale;

using ObsaVio.BackupBA.Models;
using ObsaVio.BackupConfig.ViewModels;

namespace ObsaVio.BackupBA.ViewModels
{
    public class FinishedInstallCommands : ObservableObject
    {
        /// <summary>
        /// The RelayCommand ignores its parameter and calls the supplied action. The predicate
        /// alone decides CanExecute, so the owner controls whether the button is enabled.
        /// </summary>
        public FinishedInstallCommands(Action next, Predicate<object> nextEnabled)
        {
            // Create command implementations
            NextCommand = new RelayCommand((param) => next(), nextEnabled);
        }

        public ICommand NextCommand { get; private set; }
    }

    public class FinishedInstallViewModel : BaseViewModel
    {
        #region Private Members
        private readonly InstallViewModel InstallViewModel;
        private readonly InstallModel Model;
        #endregion

        #region Public Members
        public FinishedInstallCommands CommandViewModel { get; private set; }
        #endregion

        #region Constructor
        public FinishedInstallViewModel(InstallModel model, InstallViewModel installViewModel)
        {
            // Save off the Model
            Model = model;

            // The flag lives on the shared InstallViewModel rather than on this page, so it stays
            // off for any page shown afterwards unless something resets it.
            installViewModel.ShowCancel = false;
            // Save off the InstallViewModel
            InstallViewModel = installViewModel;

            // Setup Command Data Source
            CommandViewModel = new FinishedInstallCommands(new Action(NextPage),
                                                           new Predicate<object>((o) => IsNextEnabled(o)));
        }
        #endregion

        #region Commands

        /// <summary>
        /// The bound Next command shuts the installer down through the model. The host's own
        /// navigation uses OnNavigateNext and NavigateNext instead.
        /// </summary>
        protected void NextPage()
        {
            Model.Shutdown();
        }

        protected bool IsNextEnabled(object o)
        {
            return true;
        }
        #endregion

        #region Properties
        /// <summary>
        /// This is a plain auto-property with no change notification, so a value assigned after the
        /// view has bound to it will not appear on screen.
        /// </summary>
        public string InstallAdditionalInfoText { get; set; }

        public string FinishHeader
        {
            get
            {
                return LocaleMgr.Instance.LookupString("UP_TO_DATE_INSTALLED_info", "WDBackup");
            }
        }

        public string FinishCompleteInfo
        {
            get
            {
                return LocaleMgr.Instance.LookupString("CONGRATULATIONS_inf", "WDBackup");
            }
        }

        public override string NextText
        {
            get
            {
                return LocaleMgr.Instance.LookupString("Finish_btn", "WDBackup");
            }
        }

        public override bool NextEnabled
        {
            get
            {
                return true;
            }
        }

        public override bool OnNavigateNext()
        {
            return true;
        }

        /// <summary>
        /// Returning null marks this as the final page; InstallViewModel.OnNext would set its
        /// CurrentPage to null.
        /// </summary>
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
