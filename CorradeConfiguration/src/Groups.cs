using System;
using System.Collections.Generic;
using System.Net;
using System.Xml.Serialization;

namespace CorradeConfiguration;

/// <summary>
///     The configured groups. Raises PropertyChanged, with itself as sender, when the list is replaced.
/// </summary>
public class Groups : ObservableSettings
{
    private Group[] _group = [];

    [XmlElement(nameof(Group))]
    public Group[] Group { get => _group; set => Set(ref _group, value ?? []); }

    /// <summary>
    ///     Finds a group by name, ignoring case.
    /// </summary>
    public bool TryGet(string name, out Group group)
    {
        group = Find(name);
        return group is not null;
    }

    public bool Contains(string name)
    {
        return Find(name) is not null;
    }

    /// <summary>
    ///     Whether any group subscribes to the notification.
    /// </summary>
    public bool HaveNotification(string notification)
    {
        return Array.Exists(_group, group => group?.Notifications?.Contains(notification) == true);
    }

    public bool IsGroupMemberCacheEnabled(string name)
    {
        return Find(name)?.GroupMemberCache == true;
    }

    private Group Find(string name)
    {
        return name is null
            ? null
            : Array.Find(_group, group => string.Equals(group?.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
///     A group allowed to send commands, with its password, permissions and notifications.
/// </summary>
public class Group
{
    public string Name { get; set; }

    /// <summary>
    ///     The password in plain text or as an SHA-1 hex digest.
    /// </summary>
    public string Password { get; set; }

    [XmlArrayItem("Permission")]
    public KeywordSet Permissions { get; set; } = new();

    [XmlArrayItem("Notification")]
    public KeywordSet Notifications { get; set; } = new();

    /// <summary>
    ///     Whether the members of this group are tracked for join and part notifications.
    /// </summary>
    public bool GroupMemberCache { get; set; } = true;

    /// <summary>
    ///     The cookies of the group's HTTP client; not stored.
    /// </summary>
    [XmlIgnore]
    public CookieContainer CookieContainer { get; } = new();
}

/// <summary>
///     A case-insensitive set of keywords (permissions or notification names).
/// </summary>
public class KeywordSet : HashSet<string>
{
    public KeywordSet() : base(StringComparer.OrdinalIgnoreCase)
    {
    }

    /// <summary>
    ///     Whether every one of the keywords is in the set.
    /// </summary>
    public bool Contains(IEnumerable<string> keywords)
    {
        return keywords is null || IsSupersetOf(keywords);
    }
}
