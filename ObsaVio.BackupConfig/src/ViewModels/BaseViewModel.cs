using MVVM;

namespace ObsaVio.BackupConfig.ViewModels
{
    /// <summary>
    /// A page of a wizard: whether it can go on or be cancelled, and the page it goes on to.
    /// </summary>
    public interface IPageViewModel
    {
        bool NextEnabled { get; }
        bool CancelEnabled { get; }
        bool IsQueryingDevices { get; }
        string NextText { get; }

        /// <summary>
        /// Does the page's work for Next; true when the wizard may go on to NavigateNext.
        /// </summary>
        bool OnNavigateNext();

        IPageViewModel NavigateNext { get; }
    }

    public class BaseViewModel : ObservableObject, IPageViewModel
    {
        public virtual string NextText { get { return string.Empty; } }
        public virtual bool NextEnabled { get { return true; } }
        public virtual bool CancelEnabled { get { return true; } }
        public virtual bool IsQueryingDevices { get { return false; } }

        public virtual bool OnNavigateNext()
        {
            return true;
        }

        public virtual IPageViewModel NavigateNext { get { return null; } }
    }

    /// <summary>
    /// The onboarding pages of the backup's configuration, which the setup wizard may show after an
    /// install: choose backup or restore, choose the device, setup complete.
    /// </summary>
    public class BackupOrRestoreViewModel : BaseViewModel
    {
    }

    public class SelectDeviceViewModel : BaseViewModel
    {
    }

    public class SetupCompleteViewModel : BaseViewModel
    {
    }
}
