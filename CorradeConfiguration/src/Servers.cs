using System.Collections.Generic;
using System.Xml.Serialization;

namespace CorradeConfiguration;

/// <summary>
///     The servers through which groups send commands and receive notifications.
/// </summary>
public class Servers : ObservableSettings
{
    private HTTPServerSettings _httpServer = new();
    private MQTTServerSettings _mqttServer = new();
    private TCPServerSettings _tcpServer = new();
    private UDPServerSettings _udpServer = new();
    private WebSocketsServerSettings _webSocketsServer = new();

    public HTTPServerSettings HTTPServer { get => _httpServer; set => Set(ref _httpServer, value); }

    public TCPServerSettings TCPServer { get => _tcpServer; set => Set(ref _tcpServer, value); }

    public UDPServerSettings UDPServer { get => _udpServer; set => Set(ref _udpServer, value); }

    public WebSocketsServerSettings WebSocketsServer
    {
        get => _webSocketsServer;
        set => Set(ref _webSocketsServer, value);
    }

    public MQTTServerSettings MQTTServer { get => _mqttServer; set => Set(ref _mqttServer, value); }
}

/// <summary>
///     An HTTP listener on a list of prefixes (e.g. http://127.0.0.1:8080/).
/// </summary>
public class HTTPServerSettings : ObservableSettings
{
    private bool _enable;
    private List<string> _prefixes = [];

    public bool Enable { get => _enable; set => Set(ref _enable, value); }

    [XmlArrayItem("Prefix")]
    public List<string> Prefixes { get => _prefixes; set => Set(ref _prefixes, value ?? []); }
}

/// <summary>
///     A server listening on an IP address and port.
/// </summary>
public abstract class ListenerSettings : ObservableSettings
{
    private bool _enable;
    private string _ipAddress = "127.0.0.1";
    private int _port;

    protected ListenerSettings(int port)
    {
        _port = port;
    }

    public bool Enable { get => _enable; set => Set(ref _enable, value); }

    public string IPAddress { get => _ipAddress; set => Set(ref _ipAddress, value); }

    public int Port { get => _port; set => Set(ref _port, value); }
}

public class TCPServerSettings : ListenerSettings
{
    public TCPServerSettings() : base(8006)
    {
    }

    private TCPCompression _compression;
    private TCPCertificateSettings _tcpCertificate = new();

    public TCPCompression Compression { get => _compression; set => Set(ref _compression, value); }

    public TCPCertificateSettings TCPCertificate
    {
        get => _tcpCertificate;
        set => Set(ref _tcpCertificate, value);
    }
}

public class UDPServerSettings : ListenerSettings
{
    public UDPServerSettings() : base(8007)
    {
    }
}

public class MQTTServerSettings : ListenerSettings
{
    public MQTTServerSettings() : base(1883)
    {
    }

    private CertificateSettings _certificate = new();

    public CertificateSettings Certificate { get => _certificate; set => Set(ref _certificate, value); }
}

public class WebSocketsServerSettings : ObservableSettings
{
    private Boolean _compression = Boolean.False;
    private Boolean _enable = Boolean.False;
    private string _url = "ws://127.0.0.1:8088/";
    private CertificateSettings _webSocketsCertificate = new();

    public Boolean Enable { get => _enable; set => Set(ref _enable, value); }

    public Boolean Compression { get => _compression; set => Set(ref _compression, value); }

    public string URL { get => _url; set => Set(ref _url, value); }

    public CertificateSettings WebSocketsCertificate
    {
        get => _webSocketsCertificate;
        set => Set(ref _webSocketsCertificate, value);
    }
}

/// <summary>
///     A certificate file and its password; without a loadable file the server runs insecure.
/// </summary>
public class CertificateSettings : ObservableSettings
{
    private string _password;
    private string _path;

    public string Path { get => _path; set => Set(ref _path, value); }

    public string Password { get => _password; set => Set(ref _password, value); }
}

public class TCPCertificateSettings : CertificateSettings
{
    private string _protocol = "Tls12";

    /// <summary>
    ///     An SslProtocols name.
    /// </summary>
    public string Protocol { get => _protocol; set => Set(ref _protocol, value); }
}
