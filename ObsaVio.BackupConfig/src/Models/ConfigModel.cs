using MVVM;
using WDLocale;

namespace ObsaVio.BackupConfig.Models
{
    /// <summary>
    /// What the backup's setup and configuration windows share: their title.
    /// </summary>
    public class ConfigModel : ObservableObject
    {
        public virtual string Title
        {
            get { return LocaleMgr.Instance.LookupString("MAIN_win", "WDBackup"); }
        }
    }
}
