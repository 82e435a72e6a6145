/*
 * Ejects an agent from a group once a chain of checks passes. ExecuteCommand resolves the target
 * group, confirms this instance is a member holding the Eject power, resolves the agent and
 * confirms their membership, then loads role-member pairs and group details. Owners are refused;
 * the agent is removed from the roles it holds before the eject request is sent. Each failed check
 * throws a CommandException, and success yields no output. The configuration field is replaced on
 * every PropertyChanged from the configuration, and Dispose unsubscribes that handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Groups;

public class Eject : Command
{
    /// <summary>
    /// The cancellation token.
    /// </summary>
    private readonly CancellationToken _cancellationToken;

    /// <summary>
    ///     Corrade instance.
    /// </summary>
    private readonly Corrade _corrade;

    /// <summary>
    ///     Current configuration.
    /// </summary>
    private CorradeConfiguration.CorradeConfiguration _configuration;


    /// <summary>
    ///     Current Log.
    /// </summary>
    private Log _log;

    /// <summary>Bootstrap constructor.</summary>
    public Eject()
    {
    }

    /// <summary>
    /// Subscribes to configuration changes, so the instance stays referenced by the configuration
    /// until Dispose removes the handler.
    /// </summary>
    public Eject(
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
        // The bootstrap constructor leaves _configuration null, so disposing such an instance must
        // skip the unsubscribe.
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Yields the lowercase form of the ScriptKeys member name, which is the command's name.
    /// </summary>
    public override string Name => nameof(ScriptKeys.EJECT).ToLowerInvariant();

    public override IEnumerable<string> Permissions
        => ["group"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args,
        int millisecondsTimeout)
    {
        var requestGroup = default(OpenMetaverse.Group);

        // Resolve the group name to UUID.
        var groupUUID = await Grid.Helpers.ResolveTargetGroup(
            args,
            _corrade,
            group,
            millisecondsTimeout,
            _cancellationToken);

        // Check if Corrade is in the group.
        var groups = await Grid.Services.GetCurrentGroups(
            _corrade,
            millisecondsTimeout,
            _cancellationToken);
        // Item1 reports whether the lookup succeeded; Item2 is keyed by group UUID, so membership
        // is a key check.
        if (!groups.Item1)
            throw new CommandException(Error.CouldNotGetCurrentGroups);
        if (!groups.Item2.ContainsKey(groupUUID))
            throw new CommandException(Error.NotInGroup);

        // Check for the right permissions in the group to eject users.
        if (
            !await Grid.Services.HaveGroupPowers(
                _corrade,
                groupUUID,
                GroupPowers.Eject,
                millisecondsTimeout,
                _cancellationToken))
            throw new CommandException(Error.NoGroupPowerForCommand);

        // Get the agent UUID.
        var agentUUID = await Grid.Helpers.ResolveAgentUUID(
                args,
                _corrade,
                millisecondsTimeout,
                _cancellationToken);

        // If the agent is not in the group then stop here.
        if (
            !await Grid.Services.AgentInGroup(
                _corrade,
                agentUUID,
                groupUUID,
                millisecondsTimeout, _cancellationToken))
            throw new CommandException(Error.AgentNotInGroup);

        // Fetch the current group roles members.
        var data = await Grid.Services.GetGroupRolesMembers(
            _corrade,
            groupUUID,
            millisecondsTimeout,
            _cancellationToken);
        // Item2 holds pairs of role UUID (key) and member UUID (value), filtered below by agent.
        if (!data.Item1)
            throw new CommandException(Error.TimeoutGettingGroupRolesMembers);
        var rolesMembers = data.Item2;

        // Demoting requires the power to remove members from roles.
        if (!args.GetAs("demote", out bool demote))
            demote = true;
        // Demotion defaults to true when the argument is absent or not a boolean, and then the
        // RemoveMember power is required on top of Eject.
        if (demote &&
            !await Grid.Services.HaveGroupPowers(
                _corrade,
                groupUUID,
                GroupPowers.RemoveMember,
                millisecondsTimeout,
                _cancellationToken))
            throw new CommandException(Error.NoGroupPowerForCommand);

        var groupData = await Grid.Services.RequestGroup(
            _corrade,
            groupUUID,
            millisecondsTimeout,
            _cancellationToken);
        // Assigned before the success check, but only read after that check has passed.
        requestGroup = groupData.Item2;
        if (!groupData.Item1)
            throw new CommandException(Error.GroupNotFound);

        // Disallow removing users from roles defined as group owners.
        var rolesMembersArray = rolesMembers as KeyValuePair<UUID, UUID>[] ?? rolesMembers.ToArray();
        if (rolesMembersArray.Any(
                roleMember =>
                    roleMember.Key == requestGroup.OwnerRole && roleMember.Value == agentUUID))
            throw new CommandException(Error.CannotEjectOwners);

        // Without demotion the agent must hold no role besides the everyone role.
        if (!demote)
        {
            // Example: an agent paired only with UUID.Zero passes; one also paired with another
            // role fails. An agent with no pairs passes, since All is true for an empty set.
            if (!rolesMembersArray.Where(roleMember => roleMember.Value == agentUUID)
                .All(roleMember => roleMember.Key == UUID.Zero))
                throw new CommandException(Error.EjectNeedsDemote);
        }

        // Deprive the agent of roles before ejecting.
        foreach (var (role, _) in rolesMembersArray.Where(o => o.Value == agentUUID))
            _corrade.Groups.RemoveFromRole(groupUUID, role, agentUUID);

        // Eject the user from the group.
        if (!await Grid.Services.EjectGroupMember(
                _corrade,
                groupUUID,
                agentUUID,
                millisecondsTimeout,
                _cancellationToken))
            throw new CommandException(Error.CouldNotEjectAgent);

        // Nothing is yielded; completion without an exception is the success signal.
        yield break;
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Takes the sender as the new configuration, so later reads of the field see the instance
        // that raised the event.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
