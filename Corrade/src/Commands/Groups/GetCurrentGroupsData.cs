/*
 * Lists the current groups reported by Services.GetCurrentGroups, fetches each group's details and
 * streams them as CSV values. The whole command fails with CouldNotGetCurrentGroups if the list
 * cannot be fetched. After that, each group is requested in turn and serialized with the field
 * list from the "data" argument. A group whose request fails is skipped. The stored configuration
 * is replaced whenever it raises PropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;

namespace Corrade.Commands.Groups;

public class GetCurrentGroupsData : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public GetCurrentGroupsData()
    {
    }

    public GetCurrentGroupsData(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // This subscription is removed in Dispose; otherwise the configuration's event would keep
        // this command reachable.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // The parameterless constructor leaves _configuration null, so unsubscribing is guarded.
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    public override string Name => "getcurrentgroupsdata";

    public override IEnumerable<string> Permissions => ["group"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(
        Group group,
        ScriptInput args,
        int millisecondsTimeout)
    {
        // When no "data" argument is given, an empty CSV is passed on to the serializer.
        if (!args.GetAs("data", out CSV entityData))
            entityData = new CSV();

        string line = null;

        (bool success, IDictionary<OpenMetaverse.UUID, string> GetCurrentGroups) =
            await Services.GetCurrentGroups(_corrade, millisecondsTimeout, _cancellationToken);

        // Failing here happens before anything is yielded, so callers get either an error or
        // results, never partial output from this step.
        if (!success)
            throw new CommandException(Error.CouldNotGetCurrentGroups);

        foreach (KeyValuePair<OpenMetaverse.UUID, string> currentGroup in GetCurrentGroups)
        {
            line = null;

            (bool availableGroup, OpenMetaverse.Group Group) =
                await Services.RequestGroup(_corrade, currentGroup.Key, millisecondsTimeout, _cancellationToken);

            // A group that cannot be requested is skipped, so one failure does not stop the
            // remaining groups.
            if (!availableGroup)
                continue;

            foreach (string o in ScriptSerializer.ObjectToCSV(Group, entityData))
            {
                line = o;
                yield return line;
            }
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The handler stores the sender, so later reads see the configuration that raised the
        // change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
