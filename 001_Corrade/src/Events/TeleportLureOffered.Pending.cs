using System.Threading;
using Corrade.Logging;
using Corrade.Tracking;
using OpenMetaverse;

namespace Corrade.Events;

// pending: owned by issue 14 (the RequestTeleport dialog keeps the teleports offered to the agent)
/// <summary>
/// Keeps each teleport another agent offers, so that the teleport lures list shows it.
/// </summary>
public class TeleportLureOffered : Event
{
    private readonly Corrade _corrade;

    public TeleportLureOffered(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Self.IM += OnIM;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Self.IM -= OnIM;
        base.Dispose(disposing);
    }

    private void OnIM(object sender, InstantMessageEventArgs e)
    {
        if (e.IM.Dialog != InstantMessageDialog.RequestTeleport ||
            !Grid.Helpers.TryGetFullName(e.IM.FromAgentName, out var full))
            return;
        _corrade.TrackedAssemblies.Add(new TeleportLure
        {
            AgentID = e.IM.FromAgentID, SessionID = e.IM.IMSessionID, Message = e.IM.Message,
            FirstName = full.FirstName, LastName = full.LastName
        });
    }
}
