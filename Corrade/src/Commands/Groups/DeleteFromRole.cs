/*
 * Removes an agent from one role of a group the bot belongs to, after a chain of checks that each
 * end the command with a CommandException on failure. It resolves the target group and confirms
 * the bot is in it and holds the RemoveMember power. It then resolves the agent to remove and
 * confirms that agent is in the group. Next it resolves the role, refuses the zero role and the
 * group's owner role, and only then calls RemoveFromRole. It yields no output lines.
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
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Groups;

/// <summary>
///     Deletes a member from a role in a group the bot is in.<br />
///     Corrade Command: <see cref="Enumerations.Action.DELETEFROMROLE" />.
/// </summary>
public class DeleteFromRole : Command
{
    private readonly CancellationToken _cancellationToken;

    private readonly Corrade _corrade;

    /// <summary>
    ///     Required for access to configuration.
    /// </summary>
    private CorradeConfiguration.CorradeConfiguration _configuration;

    /// <summary>
    ///     Required for logging.
    /// </summary>
    private Log _log;

    /// <summary>
    /// This constructor leaves every field unset and subscribes to nothing, which is why Dispose
    /// checks _configuration for null.
    /// </summary>
    public DeleteFromRole()
    {
    }

    public DeleteFromRole(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // The handler swaps in whichever configuration object raises PropertyChanged; Dispose
        // removes the subscription.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration != null) _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    public override string Name => "deletefromrole";

    public override IEnumerable<string> Permissions => new[] { "group" };

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args, int millisecondsTimeout)
    {
        // Despite its name, agentUUID holds the resolved group's UUID. It is the key into the
        // current-groups map and the group passed to the power, membership and role lookups.
        var agentUUID = await Grid.Helpers
            .ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);
        IDictionary<UUID, string> currentGroups;
        bool result;
        (result, currentGroups) = await _corrade.GetCurrentGroups(millisecondsTimeout, _cancellationToken);
        if (!result) throw new CommandException(Error.CouldNotGetCurrentGroups);
        if (!currentGroups.ContainsKey(agentUUID)) throw new CommandException(Error.NotInGroup);
        // The bot's own powers are checked before any input about the agent to remove is resolved.
        if (!await _corrade.HaveGroupPowers(agentUUID, GroupPowers.RemoveMember, millisecondsTimeout,
                _cancellationToken))
            throw new CommandException(Error.NoGroupPowerForCommand);
        var agentUUIDToRemove = await Grid.Helpers
            .ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);
        if (!await _corrade.AgentInGroup(agentUUIDToRemove, agentUUID, millisecondsTimeout, _cancellationToken))
            throw new CommandException(Error.AgentNotInGroup);
        var roleUUID = await Grid.Helpers
            .ResolveRole(args, _corrade, agentUUID, millisecondsTimeout, _cancellationToken);
        // A role UUID of zero is rejected with the error for the Everyone role.
        if (roleUUID == UUID.Zero)
            throw new CommandException(Error.CannotDeleteAGroupMemberFromTheEveryoneRole);
        bool success;
        OpenMetaverse.Group grp;
        (success, grp) = await _corrade.RequestGroup(agentUUID, millisecondsTimeout, _cancellationToken);
        if (!success) throw new CommandException(Error.GroupNotFound);
        // The group must be fetched here because the owner role's UUID comes from it.
        if (grp.OwnerRole == roleUUID) throw new CommandException(Error.CannotRemoveUserFromOwnerRole);
        _corrade.Groups.RemoveFromRole(agentUUID, roleUUID, agentUUIDToRemove);
        yield break;
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
    }
}
