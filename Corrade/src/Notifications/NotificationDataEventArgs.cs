/*
 * Carries the key/value payload a notification raises, holding the dictionary it was given.
 */
using System.Collections.Generic;

namespace Corrade.Notifications;

public class NotificationDataEventArgs : System.EventArgs
{
    public Dictionary<string, object> Data { get; }

    public NotificationDataEventArgs(Dictionary<string, object> data)
    {
        Data = data;
    }
}
