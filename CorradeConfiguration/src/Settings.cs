using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CorradeConfiguration;

/// <summary>
///     The locations tried at login, in turn.
/// </summary>
public class StartLocations : ObservableSettings
{
    private StartLocation[] _startLocation = [];

    [XmlElement(nameof(StartLocation))]
    public StartLocation[] StartLocation
    {
        get => _startLocation;
        set
        {
            LocationQueue = new ConcurrentQueue<StartLocation>(value ?? []);
            Set(ref _startLocation, value ?? []);
        }
    }

    /// <summary>
    ///     The configured locations as a queue that login rotates through; not stored.
    /// </summary>
    [XmlIgnore]
    public ConcurrentQueue<StartLocation> LocationQueue { get; private set; } = new();
}

/// <summary>
///     A region name ("home" and "last" need no position).
/// </summary>
public class StartLocation
{
    public string Region { get; set; }

    public StartPosition Position { get; set; }
}

public class StartPosition
{
    public int X { get; set; }

    public int Y { get; set; }

    public int Z { get; set; }
}

/// <summary>
///     The polling intervals of the periodic notifications.
/// </summary>
public class NotificationSettings : ObservableSettings
{
    private UpdateSettings _colliders = new() { Update = 10000 };
    private UpdateSettings _location = new() { Update = 1000 };
    private UpdateSettings _scripts = new() { Update = 10000 };
    private UpdateSettings _statistics = new() { Update = 1000 };
    private UpdateSettings _wind = new() { Update = 1000 };

    public UpdateSettings Colliders { get => _colliders; set => Set(ref _colliders, value); }

    public UpdateSettings Location { get => _location; set => Set(ref _location, value); }

    public UpdateSettings Scripts { get => _scripts; set => Set(ref _scripts, value); }

    public UpdateSettings Statistics { get => _statistics; set => Set(ref _statistics, value); }

    public UpdateSettings Wind { get => _wind; set => Set(ref _wind, value); }
}

public class UpdateSettings : ObservableSettings
{
    private int _update = 1000;

    /// <summary>
    ///     Milliseconds between updates.
    /// </summary>
    public int Update { get => _update; set => Set(ref _update, value); }
}

public class RLVSettings : ObservableSettings
{
    private BlacklistSettings _blacklist = new();
    private bool _enable;

    public bool Enable { get => _enable; set => Set(ref _enable, value); }

    public BlacklistSettings Blacklist { get => _blacklist; set => Set(ref _blacklist, value); }
}

/// <summary>
///     RLV behaviours that are not obeyed.
/// </summary>
public class BlacklistSettings : ObservableSettings
{
    private List<string> _behaviour = [];

    [XmlElement(nameof(Behaviour))]
    public List<string> Behaviour { get => _behaviour; set => Set(ref _behaviour, value ?? []); }
}

public enum Boolean
{
    False,
    True
}

public enum TCPCompression
{
    None,
    Deflate
}
