/*
 * Reports changes in Baidu storage to a callback by paging through the service's difference list
 * from the stored Cursor. Each entry becomes a folder or file item under the session's root, with
 * UTC times converted from Unix seconds, and is reported as a delete or as a basic information
 * change. StartChangeMonitoring returns false, CompareCursor returns 0, and any non-empty string
 * is accepted as a cursor.
 */
using System.Threading;
using System.Threading.Tasks;
using WDTransport;
using WDTransport.Factories;
using WDTransport.Functions;
using WDTransportBaidu.Factories;
using System;

namespace WDTransportBaidu.Functions
{
    public class BaiduJournal : IJournal
    {
        public BaiduJournal(ISession session)
        {
            Session = session;
            // The text "null" is non-empty, so IsValidCursor accepts this starting cursor.
            Cursor = "null";
            PendingChangesEvent = new AutoResetEvent(false);
            NotifyChangesEvent = new AutoResetEvent(false);
            FaultedEvent = new AutoResetEvent(false);
        }

        #region IJournal Members

        public string JournalID { get { return Session.Identifier; } }
        
        public string Cursor { get; set; }

        public ISession Session { get; protected set; }

        public AutoResetEvent PendingChangesEvent { get; protected set; }

        public AutoResetEvent NotifyChangesEvent { get; protected set; }

        public AutoResetEvent FaultedEvent { get; protected set; }

        public bool IsValidCursor(string cursor)
        {
            return !string.IsNullOrEmpty(cursor);
        }

        public bool StartChangeMonitoring()
        {
            return false;
        }

        public bool InitializeForPlayback()
        {
            return true;
        }

        public void NotifyChanges(ChangeNotificationHandler callback, CancellationToken cancellationToken)
        {
            ElsaVio.File baiduFile = new ElsaVio.File(BaiduApiSession);
            ElsaVio.DataContracts.DiffInformation differences;
            // Page after page, each from the cursor of the one before, while the service has more.
            do
            {
                differences = baiduFile.GetDifferences(Cursor);

                foreach (ElsaVio.DataContracts.MetaData metaData in differences.Entries)
                {
                    // Drops the leading '/', so "/docs/a.txt" becomes "docs/a.txt", relative to
                    // the session's root folder.
                    string relativePath = metaData.Path.Remove(0, "/".Length);

                    IItem item;
                    if (metaData.IsDirectory)
                    {
                        item = Session.Folder.Folder(relativePath);
                    }
                    else
                    {
                        item = Session.Folder.File(relativePath);
                    }

                    // Metadata times are seconds since the Unix epoch; for example, a ModifiedTime
                    // of 3600 is one hour after it.
                    DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);
                    item.CreationTimeUTC = epoch.AddSeconds(metaData.CreationTime);
                    item.LastWriteTimeUTC = epoch.AddSeconds(metaData.ModifiedTime);

                    // Every entry not marked deleted is reported as a basic information change.
                    ChangeReasons reason = metaData.IsDeleted ? ChangeReasons.FileDelete : ChangeReasons.BasicInfoChange;
                    callback(item, reason);
                }

                // The cursor moves forward only after every entry of the page has been passed to the callback; an
                // exception partway through leaves it unchanged.
                Cursor = differences.Cursor;
            }
            while (differences.HasMore);
        }

        public Task NotifyChangesAsync(ChangeNotificationHandler callback, CancellationToken cancellationToken)
        {
            // The token only prevents a task that has not started from running.
            return Task.Factory.StartNew(
                () => { this.NotifyChanges(callback, cancellationToken); }, cancellationToken);
        }

        /// <summary>
        /// Always 0, so any two cursors compare as equal.
        /// </summary>
        public int CompareCursor(string cursor)
        {
            return 0;
        }

        public void Dispose()
        {
            //should be empty, let the garbage collector take care of disposing objects
        }

        #endregion

        protected BaiduSession BaiduSession
        {
            get
            {
                return this.Session as BaiduSession;
            }
        }

        protected ElsaVio.Session BaiduApiSession
        {
            get
            {
                return this.BaiduSession.BaiduApiSession;
            }
        }

    }
}
