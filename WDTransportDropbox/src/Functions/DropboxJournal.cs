using System;
using System.Threading;
using System.Threading.Tasks;
using WDTransport.Functions;
using WDTransport.Factories;

namespace WDTransportDropbox.Functions
{
    /// <summary>
    /// Change notifier. This notifier for Dropbox doesn't actually work like a traditional update notifier,
    /// but is actually a simple queue of updates
    /// </summary>
    public class DropboxJournal
        : IJournal
    {
        /// <summary>
        /// Initialize the journal instance
        /// </summary>
        /// <param name="session"></param>
        public DropboxJournal(ISession session)
        {
            // Keep ref to session...
            Session = session;

            // Session id is our ID
            JournalID = Session.Identifier;

            // An empty cursor asks the delta call for the full change history from the start.
            Cursor = string.Empty;

            // Events are initially unset...
            PendingChangesEvent = new AutoResetEvent(false);
            // Auto-reset events release one waiter per Set, while the fault event stays signalled
            // until reset.
            NotifyChangesEvent = new AutoResetEvent(false);
            FaultedEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Dropbox session...
        /// </summary>
        public ISession Session { get; set; }

        /// <summary>
        /// The journal ID for this instance of the Dropbox journal. Holds the session identifier
        /// </summary>
        public string JournalID { get; internal set; }

        /// <summary>
        /// Our cursor...
        /// </summary>
        public string Cursor { get; set; }

        /// <summary>
        /// Polling period
        /// </summary>
        public uint PollPeriodInSeconds
        { get; set; }

        /// <summary>
        /// Dispose the journal
        /// </summary>
        public void Dispose()
        {
            // Dropbox provides no possible callbacks to worry about, connections are no-kept alive;
            // only the wait handles are closed.
            PendingChangesEvent.Close();
            NotifyChangesEvent.Close();
            FaultedEvent.Close();
        }

        /// <summary>
        /// Start monitoring for change events
        /// </summary>
        /// <param name="pollPeriodInSeconds"></param>
        /// <returns></returns>
        public bool StartChangeMonitoring(uint pollPeriodInSeconds)
        {
            // This journal doesn't support active monitoring...
            return false;
        }

        /// <summary>
        /// Now we just wait for the remote filesystem to do something to us...
        /// </summary>
        /// <returns></returns>
        public bool InitializeForPlayback()
        {
            // No setup is needed; changes are pulled by NotifyChanges.
            return true;
        }

        /// <summary>
        /// Event for pending changes...
        /// </summary>
        public AutoResetEvent PendingChangesEvent { get; internal set; }

        /// <summary>
        /// Event for changes...
        /// </summary>
        public AutoResetEvent NotifyChangesEvent { get; internal set; }

        /// <summary>
        /// Event for faults
        /// </summary>
        public ManualResetEvent FaultedEvent { get; internal set; }

        /// <summary>
        /// Notify changes synchronously...
        /// </summary>
        /// <param name="callback"></param>
        /// <param name="cancellationToken"></param>
        public void NotifyChanges(ChangeNotificationHandler callback, CancellationToken cancellationToken)
        {
            // Poll the remote drive...
            DeltaInfoItem delta = null;
            // Keeps polling while the server reports more pages or a reset, feeding each cursor
            // back.
            do
            {
                // Stop if we are asked...
                if(cancellationToken.WaitHandle.WaitOne(0)) return;

                // Cancellation is only checked between calls; a delta request already running is
                // not interrupted.
                delta = DropboxAPI.Delta(Session, Cursor);

                for(int index = 0; index < delta.Entries.Count; index++)
                {
                    // Find the item and fire the events...
                    // Stop if we are asked; the cursor stays where it was, so the entries not yet
                    // reported come again on the next call.
                    if(cancellationToken.WaitHandle.WaitOne(0)) return;

                    // We can ignore rename events (first string is null)
                    // because when they are supplied, the following event
                    // for the new name is also received
                    if(delta.Entries[index].Length == 1) continue;

                    // For some reason, Dropbox doesn't believe in consistency so this path looks like "number2/NumberedFile X.TXT" - due to Dropbox's case preservation?!
                    // Note: use the session PathHelper member to determine path separator: / or \ depending on host os
                    var fixedPath = Session.PathHelper.Combine(Session.Folder.FullName, delta.Entries[index][0].ToString(), '\\').Replace('/', '\\').TrimStart(new char[] { '\\' });

                    // Second entry should be file metadata...
                    IItem item = null;
                    ChangeReasons reason = ChangeReasons.Unknown;
                    // A null second element means the item was deleted; the service does not say
                    // whether it was a file or a folder, so it is reported as a file at that path.
                    if(delta.Entries[index][1] != null)
                    {
                        // The element is cast straight to bool and picks folder or file.
                        if((bool)(delta.Entries[index][1]))
                            item = Session.Folder.Folder(fixedPath);
                        else
                            item = Session.Folder.File(fixedPath);
                    }
                    else
                    {
                        item = Session.Folder.File(fixedPath);
                        reason = ChangeReasons.FileDelete;
                    }

                    // Other changes are reported with an unknown reason. An exception from the
                    // lookup or the callback ends the call before the cursor moves on, so the
                    // page is read again next time.
                    callback(item, reason);
                }

                // The contents of the Delta need to be fed back since this is a rolling token...
                Cursor = delta.Cursor;

            }
            while(delta.HasMore || delta.reset);
        }
        
        /// <summary>
        /// Notify changes asynchronously...
        /// </summary>
        /// <param name="callback"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task NotifyChangesAsync(ChangeNotificationHandler callback, CancellationToken cancellationToken)
        {
            // Note: We just spawn the sync method on another thread...
            return Task.Factory.StartNew(() =>
            {
                // Cancelling before the task starts skips the poll entirely; after that the token
                // is checked between entries.
                NotifyChanges(callback, cancellationToken);

            }, cancellationToken);
        }

        /// <summary>
        /// Note: For Dropbox, this compares the maximum cursor with the current cursor - the maximum cursor being the last reported cursor
        /// </summary>
        /// <param name="cursor"></param>
        /// <returns></returns>
        public int CompareCursor(string cursor)
        {
            // Cursors are compared ignoring case; any difference counts as "greater", never less.
            if(string.Equals(Cursor, cursor, StringComparison.InvariantCultureIgnoreCase))
                return 0;

            return 1;
        }

        /// <summary>
        /// Always true - Dropbox doesn't expire change notification cursors apart from deleted ones (which we can't know about...)
        /// </summary>
        /// <param name="cursor"></param>
        /// <returns></returns>
        public bool IsValidCursor(string cursor)
        {
            // Every cursor is accepted, including an empty one.
            return true;
        }
    }
}
