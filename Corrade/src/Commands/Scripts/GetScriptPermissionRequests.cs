/*
 * Lists the script permission requests held in the tracked collection as one flat stream of
 * strings, where each field name is followed by its value. Each request yields the same keys in
 * the same order, so a caller can pair them by position. The constructor subscribes to
 * configuration changes and Dispose unsubscribes.
 */
using Corrade.Logging;
using Corrade.Serialization;
using Corrade.Tracking;
using CorradeConfiguration;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace Corrade.Commands.Scripts;

public class GetScriptPermissionRequests : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public GetScriptPermissionRequests()
    {
    }

    public GetScriptPermissionRequests(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
        Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // The handler replaces the stored configuration with whichever object raised the change,
        // so later reads see the sender's settings.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // The parameterless constructor leaves _configuration null, so Dispose checks before
        // unsubscribing.
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;

        base.Dispose(disposing);
    }

    public override string Name => "getscriptpermissionrequests";

    public override IEnumerable<string> Permissions => ["interact"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(
        CorradeConfiguration.Group group,
        ScriptInput args,
        int millisecondsTimeout)
    {
        // Requests are not separated by any marker, so the next request begins at the next "name"
        // key.
        foreach (var request in _corrade.TrackedAssemblies.List<ScriptPermissionRequest>())
        {
            // name
            yield return "name";
            yield return request.Name;

            // firstname
            yield return "firstname";
            yield return request.FirstName;

            // lastname
            yield return "lastname";
            yield return request.LastName;

            // agent
            yield return "agent";
            yield return request.AgentID.ToString();

            // item
            yield return "item";
            yield return request.Item.ToString();

            // task
            yield return "task";
            yield return request.Task.ToString();

            // permissions
            yield return "permissions";
            // The permissions key is followed by a variable number of values, so only the
            // following "region" key marks where they end; with zero permissions, "permissions" is
            // followed directly by "region".
            foreach (var permission in request.Permissions) yield return permission;

            // region
            yield return "region";
            yield return request.Region;
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The cast assumes every sender of this event is a configuration object; any other sender
        // throws InvalidCastException.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
