/*
 * An observable list of notifications that raises change events as items come and go.
 */
using System.Collections.ObjectModel;

using WDNotify.Functions;

namespace WDAppManager
{
    public class Notifications : ObservableCollection<IWDNotification>
    {
    }
}
