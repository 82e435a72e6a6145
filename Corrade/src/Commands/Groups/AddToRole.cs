/*
 * Adds a group member to a group role after a chain of checks, each of which ends the command with
 * a CommandException on failure. ExecuteCommand resolves the target group and confirms it is among
 * Corrade's current groups. It then confirms Corrade holds the AssignMember power there and that
 * the resolved agent belongs to the group. Next it resolves the role, rejecting the zero UUID, and
 * finally issues the AddToRole request. A PropertyChanged subscription keeps the stored
 * configuration current until Dispose removes it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Serialization;
using Logging = Corrade.Logging;

namespace Corrade.Commands.Groups;

/// <summary>
/// Implements a command to add an agent to a group role.
/// </summary>
public class AddToRole : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    /// <summary>
    /// Not readonly because Configuration_PropertyChanged reassigns it whenever a property changes.
    /// </summary>
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    public AddToRole()
    {
    }

    public AddToRole(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
        Logging.Log log, CancellationToken cancellationToken)
        : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Paired with the unsubscription in Dispose.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // The parameterless constructor leaves the configuration null, so there is nothing to
        // unsubscribe in that case.
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    public override string Name => "addtorole";

    public override IEnumerable<string> Permissions => new[]
    {
        "group"
    };

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        var groupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);
        var (currentGroupsOperationResult, currentGroups) =
            await Grid.Services.GetCurrentGroups(_corrade, millisecondsTimeout, _cancellationToken);
        // A false result means the group list could not be fetched at all, which is reported
        // separately from Corrade not being a member.
        switch (currentGroupsOperationResult)
        {
            case false:
                throw new CommandException(Error.CouldNotGetCurrentGroups);
            default:
                if (!currentGroups.ContainsKey(groupUUID))
                    throw new CommandException(Error.NotInGroup);
                break;
        }

        if (!await Grid.Services.HaveGroupPowers(_corrade, groupUUID, OpenMetaverse.GroupPowers.AssignMember,
                millisecondsTimeout, _cancellationToken))
            throw new CommandException(Error.NoGroupPowerForCommand);
        var agentUUID = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);
        if (!await Grid.Services.AgentInGroup(_corrade, agentUUID, groupUUID, millisecondsTimeout, _cancellationToken))
            throw new CommandException(Error.AgentNotInGroup);
        var roleUUID = await Grid.Helpers.ResolveRole(args, _corrade, groupUUID, millisecondsTimeout, _cancellationToken);
        // The zero UUID is refused with the error stating that members are in the Everyone role by
        // default.
        if (roleUUID.Equals(OpenMetaverse.UUID.Zero))
            throw new CommandException(Error.GroupMembersAreByDefaultInTheEveryoneRole);
        // The command yields no lines of its own after sending the request.
        _corrade.Groups.AddToRole(groupUUID, roleUUID, agentUUID);
        yield break;
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The sender is cast and stored as the current configuration instance.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
