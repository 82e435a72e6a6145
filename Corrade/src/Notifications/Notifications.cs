/*
 * Keeps notification group entries in a ConcurrentDictionary keyed by each entry's Group and
 * exposes them to XmlSerializer through the Notification array. Every add goes through TryAdd, so
 * when two entries share a group key the first stays and later ones are dropped, including entries
 * read from XML. Keys are stored case-sensitively, but both Get overloads match groups ignoring
 * case, so a lookup can return several entries differing only in case.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Corrade.Properties;

namespace Corrade.Notifications;

[XmlRoot(ElementName = "Notifications")]
public class Notifications
{
    private readonly ConcurrentDictionary<string, NotificationBinding> _notificationBindings = new();

    public Notifications(IEnumerable<NotificationBinding> notificationBindings)
    {
        Add(notificationBindings);
    }

    public Notifications()
    {
    }

    [XmlElement(ElementName = "Notification")]
    public NotificationBinding[] Notification
    {
        // Returns a snapshot array; changing it does not change the dictionary.
        get => _notificationBindings.Values.ToArray();
        // Merges rather than replaces: existing entries stay, and a null array is ignored.
        set
        {
            if (value == null)
            {
                return;
            }

            foreach (var binding in value)
            {
                _notificationBindings.TryAdd(binding.Group, binding);
            }
        }
    }

    public void Dispose()
    {
    }

    [UsedImplicitly]
    public void Add(object obj)
    {
        // Anything that is not a NotificationBinding is ignored.
        if (obj is NotificationBinding binding)
        {
            Add(binding);
        }
    }

    /// <summary>
    /// False when the group key is already taken; the existing entry is kept.
    /// </summary>
    public bool Add(NotificationBinding notificationBinding)
        => _notificationBindings.TryAdd(notificationBinding.Group, notificationBinding);

    public IEnumerable<NotificationBinding> Get(string group)
    {
        foreach (var binding in _notificationBindings)
        {
            if (!string.Equals(binding.Key, group, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            yield return binding.Value;
        }
    }

    public IEnumerable<NotificationBinding> Get(string group, IEnumerable<string> types)
    {
        var enumTypes = types as string[] ?? types.ToArray();
        foreach (var binding in _notificationBindings)
        {
            // Requires a case-insensitive group match and that the entry's Bindings report the
            // given types.
            if (!(string.Equals(binding.Key, group, StringComparison.OrdinalIgnoreCase) &&
                  binding.Value.Bindings.HaveNotifications(enumTypes)))
            {
                continue;
            }

            yield return binding.Value;
        }
    }

    /// <summary>
    /// Removes whatever entry holds this group key, not necessarily this instance.
    /// </summary>
    public bool Remove(NotificationBinding notification)
        => _notificationBindings.TryRemove(notification.Group, out _);

    public void Remove(IEnumerable<NotificationBinding> removeNotifications)
    {
        foreach (var notification in removeNotifications)
        {
            _notificationBindings.TryRemove(notification.Group, out _);
        }
    }

    public IEnumerable<NotificationBinding> GetAll() => _notificationBindings.Values;

    private void Add(IEnumerable<NotificationBinding> notificationBindings)
    {
        foreach (var binding in notificationBindings)
        {
            _notificationBindings.TryAdd(binding.Group, binding);
        }
    }
}
