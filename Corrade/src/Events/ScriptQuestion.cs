using System;
using System.Linq;
using System.Threading;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Tracking;
using OpenMetaverse;

namespace Corrade.Events;

/// <summary>
/// Keeps each permission request of a script, so that the script permission requests list holds it
/// until it is answered, and hands it to the "permission" notification.
/// </summary>
public class ScriptQuestion : Event
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;

    public ScriptQuestion(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _cancellationToken = cancellationToken;
        _corrade.Self.ScriptQuestion += OnScriptQuestion;
    }

    protected override void Dispose(bool disposing)
    {
        _corrade.Self.ScriptQuestion -= OnScriptQuestion;
        base.Dispose(disposing);
    }

    private async void OnScriptQuestion(object sender, ScriptQuestionEventArgs e)
    {
        try
        {
            e.ObjectOwnerName.TryGetFullName(out var owner);
            var (_, ownerID) = await _corrade.AgentNameToUUID(owner.FirstName, owner.LastName, Constants.Corrade.servicesTimeout, _cancellationToken);
            var request = new ScriptPermissionRequest
            {
                Name = e.ObjectName, FirstName = owner.FirstName, LastName = owner.LastName, AgentID = ownerID,
                Item = e.ItemID, Task = e.TaskID, Region = e.Simulator.Name,
                // The request is kept under its item and task, as the reply command finds it.
                ID = UUID.Combine(e.ItemID, e.TaskID),
                Permissions = Enum.GetValues<ScriptPermission>()
                    .Where(permission => permission != ScriptPermission.None && e.Questions.HasFlag(permission))
                    .Select(permission => permission.ToString()).ToArray()
            };
            _corrade.TrackedAssemblies.Add(request);
            await _corrade.NotificationAssemblies.Execute("permission", request);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
