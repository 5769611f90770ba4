/*
 * Abstract base shared by MyCloud files and folders. It holds the path, name and session that
 * subclass constructors assign, and ToString returns the transport path.
 */
using System;
using WDTransport.Factories;
using WDTransport.Functions;
using WDTransport.Helpers;
using WDTransportMyCloud.Factories;
using WDTransportMyCloud.Functions;

namespace WDTransportMyCloud.Functions
{
    public abstract class MyCloudItem : BaseItem
    {

        public override string TransportPath
        {
            get;
            protected set;
        }

        public override string FullName
        {
            get;
            protected set;
        }

        public override string Name
        {
            get;
            protected set;
        }

        public override ISession Session
        {
            get;
            protected set;
        }

        public override string ToString()
        {
            return TransportPath;
        }

        public override IFolder Root
        {
            get
            {
                // The root is built from the path root of TransportPath on first use and cached.
                // It stays null when there is no root or when the item is the root itself
                // (compared ignoring case), so a null result is worked out again on each call.
                if (this._rootFolder == null)
                {
                    string rootPath = PathHelper.GetPathRoot(this.TransportPath);
                    if (!string.IsNullOrEmpty(rootPath) && !string.Equals(rootPath, this.TransportPath, StringComparison.InvariantCultureIgnoreCase))
                    {
                        this._rootFolder = new MyCloudFolder(Session, rootPath);
                    }
                }
                return _rootFolder;
            }
            // Assignments are discarded, so Root always comes from the getter.
            protected set { }
        }


        IFolder _rootFolder;

        protected MyCloudItem()
        {
        }
    }
}
