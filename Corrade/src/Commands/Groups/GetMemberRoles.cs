using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Corrade.Cache;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using THREADING = System.Threading;

namespace Corrade.Commands.Groups;

/// <summary>
/// The GetMemberRoles class implements the Corrade command <code>getmemberroles</code>.
/// It returns the roles of a group member.
///
/// This class inherits from the Command class.
///
/// </summary>

public class GetMemberRoles : Command
{
    private readonly THREADING.CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    /// <summary>
    /// Constructor for the GetMemberRoles class.
    /// </summary>
    /// <remarks>
    /// This class is used when Corrade processes getmemberroles commands.
    /// </remarks>
    public GetMemberRoles() { }

    public GetMemberRoles(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Log log,
        THREADING.CancellationToken cancellationToken) : base(
        corrade,
        configuration,
        log,
        cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    /// <summary>
    /// Properly dispose of the GetMemberRoles class.
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
        // The parameterless constructor leaves _configuration null, so there may be no
        // subscription to remove.
        if (_configuration is not null) _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Returns the name of the Corrade command.
    /// </summary>
    public override string Name => "getmemberroles";

    /// <summary>
    /// Returns the permissions required for the Corrade command.
    /// </summary>
    public override IEnumerable<string> Permissions => ["group"];

    /// <summary>
    /// Function executes the Corrade command.
    /// </summary>
    /// <param name="group">The request group.</param>
    /// <param name="args">Passed arguments.</param>
    /// <returns>The names of the roles that the agent holds in the group.</returns>
    /// <exception cref="CommandException"></exception>
    protected override async IAsyncEnumerable<string> ExecuteCommand(
        CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
    {
        var groupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout,
            _cancellationToken);
        var currentGroups = await Services.GetCurrentGroups(_corrade, millisecondsTimeout, _cancellationToken);
        // Item1 is false when the lookup did not succeed; the dictionary in Item2 is then not
        // used.
        if (!currentGroups.Item1)
            throw new CommandException(Error.CouldNotGetCurrentGroups);
        // The bot itself must belong to the group before its members or roles are requested.
        if (!currentGroups.Item2.ContainsKey(groupUUID))
            throw new CommandException(Error.NotInGroup);
        var agentUUID = await Grid.Helpers.ResolveAgentUUID(args, _corrade, millisecondsTimeout, _cancellationToken);
        var groupMembers =
            await Services.GetCachedGroupMembers(_corrade, groupUUID, millisecondsTimeout, _cancellationToken);
        if (!groupMembers.Item1)
            throw new CommandException(Error.TimeoutGettingGroupMembers);
        // All returns true on an empty member list, so an empty cached list also ends in
        // AgentNotInGroup.
        if (groupMembers.Item2.All(member => member.Id != agentUUID))
            throw new CommandException(Error.AgentNotInGroup);
        var groupRolesMembers =
            await Services.GetGroupRolesMembers(_corrade, groupUUID, millisecondsTimeout, _cancellationToken);
        if (!groupRolesMembers.Item1)
            throw new CommandException(Error.TimeoutGettingGroupRolesMembers);
        // Each pair is a role key and an agent; keeping only this agent's pairs yields one name
        // per role held, so several names can come back.
        using var enumerator = groupRolesMembers.Item2
                       .Where(o => o.Value.Equals(agentUUID)).GetEnumerator();
        while (enumerator.MoveNext())
        {
            var (resolved, response) = await Resolvers.RoleUUIDToName(_corrade, enumerator.Current.Key,
                groupUUID, millisecondsTimeout, _cancellationToken);
            // A role whose name cannot be resolved is skipped without error, so fewer names than
            // roles, or none, may be returned.
            if (!resolved) continue;
            yield return response;
        }
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Keeps the reference on the configuration instance that raised the change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
