using System;
using System.Threading;
using Corrade.Logging;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Keeps each dialog a script shows the agent, so that the script dialogs list holds it until it is
/// answered, and hands it to the "dialog" notification.
/// </summary>
public class ScriptDialog : Event
{
    private readonly Corrade _corrade;

    public ScriptDialog(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _corrade.Self.ScriptDialog += OnScriptDialog;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Self.ScriptDialog -= OnScriptDialog;
        base.Dispose(disposing);
    }

    private async void OnScriptDialog(object sender, ScriptDialogEventArgs e)
    {
        try
        {
            var dialog = new Tracking.ScriptDialog
            {
                Message = e.Message, FirstName = e.FirstName, LastName = e.LastName, AgentID = e.OwnerID,
                Channel = e.Channel, Name = e.ObjectName, Item = e.ObjectID, Button = e.ButtonLabels.ToArray(),
                ID = UUID.Random()
            };
            _corrade.TrackedAssemblies.Add(dialog);
            await _corrade.NotificationAssemblies.Execute("dialog", dialog);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
