/*
 * Runs a command that asks Grid.Services.GetCurrentGroups for the current groups and streams each
 * group's name and UUID as strings. The constructor subscribes to configuration change events so
 * the held configuration follows the instance raising them, and Dispose removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Serialization;
using CorradeConfiguration;
using Corrade.Logging;

namespace Corrade.Commands.Groups;

public class GetCurrentGroups : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public GetCurrentGroups()
    {
    }

    public GetCurrentGroups(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Log log,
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
        // The parameterless constructor leaves _configuration null, so there is nothing to
        // unsubscribe.
        if (_configuration is not null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    public override string Name => "getcurrentgroups";

    public override IEnumerable<string> Permissions => ["group"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        var (success, groupNames) =
            await Grid.Services.GetCurrentGroups(_corrade, millisecondsTimeout, _cancellationToken);

        // A failed lookup throws before anything is yielded, so callers get either an error or the
        // full list.
        if (!success)
            throw new CommandException(Error.CouldNotGetCurrentGroups);

        // Output alternates name then UUID, so two groups yield four strings: name1, uuid1, name2,
        // uuid2; an empty result yields nothing.
        foreach (var (groupUuid, groupName) in groupNames)
        {
            yield return groupName;
            yield return (string)groupUuid;
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The cast assumes every sender is a CorradeConfiguration instance.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
