using System.Threading;
using System.Threading.Tasks;
using WDTransport.Factories;
using WDTransport.Functions;
using WDTransportMyCloud.Factories;

namespace WDTransportMyCloud.Functions
{
    /// <summary>
    /// The device's change journal, read through the Orion sub-session of a signed-in session; the
    /// items it reports are MyCloud items.
    /// </summary>
    public class MyCloudJournal : IJournal
    {
        private readonly MyCloudSession _session;
        private readonly IJournal _journal;

        public MyCloudJournal(MyCloudSession session)
        {
            _session = session;
            _journal = session.OrionSession.CreateJournal();
        }

        public string JournalID { get { return _journal.JournalID; } }
        public string Cursor { get { return _journal.Cursor; } set { _journal.Cursor = value; } }
        public ISession Session { get { return _session; } }
        public AutoResetEvent PendingChangesEvent { get { return _journal.PendingChangesEvent; } }
        public AutoResetEvent NotifyChangesEvent { get { return _journal.NotifyChangesEvent; } }

        public bool InitializeForPlayback()
        {
            return _journal.InitializeForPlayback();
        }

        public void NotifyChanges(ChangeNotificationHandler callback, CancellationToken cancellationToken)
        {
            _journal.NotifyChanges((item, reason) => callback(item is IFolder
                ? (IItem)new MyCloudFolder(_session.Folder, (IFolder)item) : new MyCloudFile(_session.Folder, (IFile)item), reason), cancellationToken);
        }

        public Task NotifyChangesAsync(ChangeNotificationHandler callback, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() => NotifyChanges(callback, cancellationToken), cancellationToken);
        }

        public int CompareCursor(string cursor)
        {
            return _journal.CompareCursor(cursor);
        }

        public bool IsValidCursor(string cursor)
        {
            return _journal.IsValidCursor(cursor);
        }

        public void Dispose()
        {
            _journal.Dispose();
        }
    }
}
