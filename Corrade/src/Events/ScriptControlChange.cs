using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Hands each script taking or releasing the agent's controls to the "control" notification.
/// </summary>
public class ScriptControlChange : Event
{
    private readonly Corrade _corrade;

    public ScriptControlChange(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Self.ScriptControlChange += OnScriptControlChange;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Self.ScriptControlChange -= OnScriptControlChange;
        base.Dispose(disposing);
    }

    private async void OnScriptControlChange(object sender, ScriptControlEventArgs e)
    {
        try
        {
            await _corrade.NotificationAssemblies.Execute("control", e);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
