using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace CorradeConfiguration;

/// <summary>
///     The Corrade configuration, read from and written to CorradeConfiguration.xml.
/// </summary>
[XmlRoot(nameof(CorradeConfiguration), Namespace = Namespace)]
public class CorradeConfiguration : ObservableSettings
{
    /// <summary>
    ///     The XML namespace of the configuration and of its schema.
    /// </summary>
    public const string Namespace = "urn:corrade-configuration-schema";

    private bool _autoConnect = true;
    private bool _centerCamera;
    private string _firstName;
    private Groups _groups = new();
    private string _language;
    private string _lastName;
    private string _loginURI = "http://127.0.0.1:8002/";
    private bool _messageLogging = true;
    private NotificationSettings _notificationSettings = new();
    private string _password;
    private RLVSettings _rlv = new();
    private string _scriptLanguage = "WAS";
    private Servers _servers = new();
    private StartLocations _startLocations = new();

    /// <summary>
    ///     The serializer for the configuration; every element is in <see cref="Namespace" />.
    /// </summary>
    public static XmlSerializer XmlSerializer { get; } = new(typeof(CorradeConfiguration), Namespace);

    public string FirstName { get => _firstName; set => Set(ref _firstName, value); }

    public string LastName { get => _lastName; set => Set(ref _lastName, value); }

    public string Password { get => _password; set => Set(ref _password, value); }

    public string LoginURI { get => _loginURI; set => Set(ref _loginURI, value); }

    /// <summary>
    ///     A culture name; empty for the system culture.
    /// </summary>
    public string Language { get => _language; set => Set(ref _language, value); }

    public bool AutoConnect { get => _autoConnect; set => Set(ref _autoConnect, value); }

    public bool CenterCamera { get => _centerCamera; set => Set(ref _centerCamera, value); }

    public bool MessageLogging { get => _messageLogging; set => Set(ref _messageLogging, value); }

    /// <summary>
    ///     The wire format of commands and replies: "WAS" (key=value) or "JSON".
    /// </summary>
    public string ScriptLanguage { get => _scriptLanguage; set => Set(ref _scriptLanguage, value); }

    public StartLocations StartLocations { get => _startLocations; set => Set(ref _startLocations, value); }

    public Groups Groups { get => _groups; set => Set(ref _groups, value); }

    public Servers Servers { get => _servers; set => Set(ref _servers, value); }

    public NotificationSettings NotificationSettings
    {
        get => _notificationSettings;
        set => Set(ref _notificationSettings, value);
    }

    public RLVSettings RLV { get => _rlv; set => Set(ref _rlv, value); }

    /// <summary>
    ///     Copies every setting of a freshly loaded configuration that differs onto this one, raising
    ///     PropertyChanged for each. The group list is copied into the live <see cref="Groups" />
    ///     object, so the handlers hooked on it are told too.
    /// </summary>
    public void Apply(CorradeConfiguration other)
    {
        ArgumentNullException.ThrowIfNull(other);
        foreach (var property in typeof(CorradeConfiguration).GetProperties(BindingFlags.Public |
                                                                              BindingFlags.Instance))
        {
            if (!property.CanWrite)
                continue;
            var value = property.GetValue(other);
            if (Same(property.GetValue(this), value))
                continue;
            if (value is Groups groups && _groups is not null)
                _groups.Group = groups.Group;
            else
                property.SetValue(this, value);
        }
    }

    /// <summary>
    ///     Equal values, or settings objects that serialise to the same XML.
    /// </summary>
    private static bool Same(object left, object right)
    {
        return Equals(left, right) || left is ObservableSettings && right is ObservableSettings &&
            left.GetType() == right.GetType() && ToXml(left) == ToXml(right);
    }

    private static string ToXml(object value)
    {
        using var writer = new StringWriter();
        new XmlSerializer(value.GetType(), Namespace).Serialize(writer, value);
        return writer.ToString();
    }
}
