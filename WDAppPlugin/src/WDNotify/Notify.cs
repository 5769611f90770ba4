using System;
using System.Collections.Generic;
using System.Threading;

namespace WDNotify.Action
{
    /// <summary>
    /// What a notification does when the user acts on it.
    /// </summary>
    public interface IWDAction
    {
        void DoAction();
    }
}

namespace WDNotify.Functions
{
    using WDNotify.Action;

    /// <summary>
    /// A notification of a plugin's app. A disabled one asks for the removal of the one with its
    /// ID; PropertyBag["PreserveUniqueNotifications"] = "True" keeps one per Name, Type and ID
    /// instead of one per Type.
    /// </summary>
    public interface IWDNotification
    {
        bool IsEnabled { get; }
        bool IsVisible { get; }
        string Name { get; }
        string Type { get; }
        string AppName { get; }
        string ID { get; }
        string Description { get; }
        Dictionary<string, string> PropertyBag { get; }
        IWDAction Action { get; }
    }

    public delegate void NotifyHandler(IWDNotification notification);
}

namespace WDNotify.Factories
{
    using WDNotify.Functions;

    /// <summary>
    /// A plugin's notifications: it hands them to the handler until cancelled; the app manager
    /// passes on messages from other programs and tells it of removed notifications.
    /// </summary>
    public interface IWDNotify : IDisposable
    {
        string AppName { get; }
        void Notify(NotifyHandler handler, CancellationToken cancellationToken);
        void ExternalNotification(string[] parameters);
        void NotificationRemoved(IWDNotification notification);
    }
}
