using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;
using OpenMetaverse.Packets;

namespace Corrade.Events;

/// <summary>
/// Hands the agent data a region sends (name, active group, title and powers) to the "agentdata"
/// notification.
/// </summary>
public class AgentDataUpdate : Event
{
    private readonly Corrade _corrade;

    public AgentDataUpdate(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Network.RegisterCallback(PacketType.AgentDataUpdate, OnAgentDataUpdate);
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Network.UnregisterCallback(PacketType.AgentDataUpdate, OnAgentDataUpdate);
        base.Dispose(disposing);
    }

    private async void OnAgentDataUpdate(object sender, PacketReceivedEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("agentdata", e.Packet);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
