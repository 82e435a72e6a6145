/*
 * Turns an agent data update packet from the simulator into a key/value notification and raises it
 * through NotificationData. The constructor subscribes to configuration changes, replacing the
 * stored configuration with the sender each time, and Dispose unsubscribes before handing on to
 * the base class.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Packets;

namespace Corrade.Notifications.Simulator;

public sealed class AgentData : Notification
{
    private readonly CancellationToken _cancellationToken;

    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Corrade _corrade;
    private Logging.Log _log;

    public AgentData()
    {
    }

    public AgentData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    public override string Name => "agentdata";

    /// <summary>
    /// args[0] must be an AgentDataUpdatePacket; any other type makes the cast throw.
    /// </summary>
    protected override async Task ExecuteNotification(params object[] args)
    {
        var args0 = (AgentDataUpdatePacket)args[0];
        // First name, last name and group title arrive as bytes and are decoded as UTF-8; the raw
        // powers value is cast to the GroupPowers flags, serialized and wrapped in CSV.
        var data = new Dictionary<string, object>
        {
            { "type", Name },
            { "notification", Name },
            { "firstname", Encoding.UTF8.GetString(args0.AgentData.FirstName) },
            { "lastname", Encoding.UTF8.GetString(args0.AgentData.LastName) },
            { "id", args0.AgentData.AgentID },
            { "title", Encoding.UTF8.GetString(args0.AgentData.GroupTitle) },
            { "group", args0.AgentData.ActiveGroupID },
            {
                "powers",
                new CSV(
                    ScriptSerializer.SerializeObject((GroupPowers)args0.AgentData.GroupPowers))
            }
        };
        // Nothing is raised when no handler is attached.
        NotificationData?.Invoke(this, new NotificationDataEventArgs(data));
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The cast throws if the sender is not a configuration object.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
