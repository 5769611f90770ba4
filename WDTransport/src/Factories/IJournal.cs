/*
 * Declares a session's change journal: a cursor marks a position, and NotifyChanges passes each
 * changed item and its reasons to a callback, taking a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WDTransport.Functions;

namespace WDTransport.Factories
{
    /// <summary>
    /// Receives one changed item and its ChangeReasons, which are flags and so may combine several
    /// reasons.
    /// </summary>
    public delegate void ChangeNotificationHandler(IItem item, ChangeReasons reason);

    /// <summary>
    /// The changes of a session's storage since a cursor.
    /// </summary>
    public interface IJournal : IDisposable
    {
        string JournalID { get; }
        string Cursor { get; set; }
        ISession Session { get; }
        AutoResetEvent PendingChangesEvent { get; }
        AutoResetEvent NotifyChangesEvent { get; }
        bool InitializeForPlayback();
        void NotifyChanges(ChangeNotificationHandler callback, CancellationToken cancellationToken);
        Task NotifyChangesAsync(ChangeNotificationHandler callback, CancellationToken cancellationToken);
        int CompareCursor(string cursor);
        bool IsValidCursor(string cursor);
    }
}
