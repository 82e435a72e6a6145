/*
 * Adds a list of avatars to one or more roles of a group and streams back each input entry that
 * was acted on. ExecuteCommand resolves the target group, confirms the bot is in it, and collects
 * the distinct requested roles. It then picks the group power it needs from whether the bot
 * already holds every requested role, and resolves each "avatars" entry as a UUID or a full name.
 * Only entries that match a current group member are sent to AddToRole. The configuration field
 * follows PropertyChanged notifications, and Dispose removes that subscription.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Grid;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;
using CSV = Corrade.Serialization.CSV;

namespace Corrade.Commands.Groups;

public class BatchAddToRole : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    public BatchAddToRole()
    {
    }

    public BatchAddToRole(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // The handler swaps _configuration for the sender of each change; Dispose must unsubscribe
        // or the configuration keeps this command alive.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => "batchaddtorole";

    public override IEnumerable<string> Permissions => new[] { "group" };

    protected override void Dispose(bool disposing)
    {
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }
        base.Dispose(disposing);
    }

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, Serialization.ScriptInput args, int millisecondsTimeout)
    {
        // Resolve the target group.
        var GroupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade,
            group, millisecondsTimeout, _cancellationToken);

        var (groupsSuccess, currentGroups) = await Services.GetCurrentGroups(
            _corrade, millisecondsTimeout, _cancellationToken);
        if (!groupsSuccess)
        {
            throw new CommandException(Error.CouldNotGetCurrentGroups);
        }

        if (!currentGroups.ContainsKey(GroupUUID))
        {
            throw new CommandException(Error.NotInGroup);
        }

        var rolesUUIDs = new HashSet<UUID>();
        foreach (
            var roleUUID in await Grid.Helpers.ResolveRoles(args, _corrade, GroupUUID,
                millisecondsTimeout, _cancellationToken))
        {
            // Zero UUIDs are dropped, and duplicates are skipped, so each role gets at most one
            // AddToRole call per avatar.
            if (roleUUID.Equals(UUID.Zero) ||
                rolesUUIDs.Contains(roleUUID))
                continue;
            rolesUUIDs.Add(roleUUID);
        }

        // Reached when no roles were given or all of them resolved to UUID.Zero.
        if (!rolesUUIDs.Any())
        {
            throw new CommandException(Error.NoRolesProvided);
        }

        var (rolesMembersSuccess, groupRolesMembers) = await Services.GetGroupRolesMembers(_corrade, GroupUUID, millisecondsTimeout, _cancellationToken);
        if (!rolesMembersSuccess)
        {
            throw new CommandException(Error.TimeoutGettingGroupRolesMembers);
        }
        
        var selfRoles = new HashSet<UUID>();
        // Each pair links a role (key) to a member (value); only roles whose member is the bot's
        // own AgentID are kept.
        foreach (var (key, value) in groupRolesMembers)
        {
            if (!value.Equals(_corrade.Self.AgentID) || selfRoles.Contains(key)) continue;
            selfRoles.Add(key);
        }

        // If the bot holds every requested role, AssignMemberLimited is enough; otherwise
        // AssignMember is needed. For example, asking for roles A and B while the bot holds only A
        // requires AssignMember.
        if (rolesUUIDs.All(selfRoles.Contains))
        {
            if (!await Services.HaveGroupPowers(_corrade, GroupUUID, GroupPowers.AssignMemberLimited,
                    millisecondsTimeout, _cancellationToken))
            {
                throw new CommandException(Error.NoGroupPowerForCommand);
            }
        }
        else
        {
            if (!await Services.HaveGroupPowers(_corrade, GroupUUID,
                    GroupPowers.AssignMember, millisecondsTimeout, _cancellationToken))
            {
                throw new CommandException(Error.NoGroupPowerForCommand);
            }
        }

        var (membersSuccess, cachedGroupMembers) = await Services.GetCachedGroupMembers(_corrade,
            GroupUUID, millisecondsTimeout, _cancellationToken);
        if (!membersSuccess)
        {
            throw new CommandException(Error.TimeoutGettingGroupMembers);
        }
        // A set of member IDs gives constant-time membership checks inside the avatar loop.
        var members = new HashSet<UUID>(cachedGroupMembers.Select(member => member.Id));
        
        // A missing "avatars" argument becomes an empty CSV, so the command finishes without
        // yielding anything rather than failing.
        if (!args.GetAs("avatars", out CSV entities))
        {
            entities = new CSV();
        }

        var agents = new HashSet<string>();
        foreach (var agent in entities)
        {
            // Entries that are not UUIDs are read as full names; entries that cannot be split or
            // resolved are skipped silently.
            if (!UUID.TryParse(agent, out var agentUUID))
            {
                (string fn, string ln) agentAccount;
                if (!Grid.Helpers.TryGetFullName(agent, out agentAccount))
                    continue;

                var (nameLookupSuccess, resolvedAgentUUID) = await Resolvers.AgentNameToUUID(_corrade,
                    agentAccount.fn, agentAccount.ln,
                    millisecondsTimeout, _cancellationToken);
                if (!nameLookupSuccess)
                    continue;
                agentUUID = resolvedAgentUUID;
            }
            
            // Avatars who are not in the group are skipped without an error.
            if (!members.Contains(agentUUID))
            {
                continue;
            }

            // Add the selected avatars to the selected roles.
            foreach (var roleUUID in rolesUUIDs)
            {
                // The result of this call is not checked here, so a yielded entry only means the
                // request was issued.
                _corrade.Groups.AddToRole(GroupUUID, roleUUID, agentUUID);
            }

            // Deduplication uses the raw input string, so one avatar given as both UUID and name
            // is yielded twice. A repeated entry still repeats the AddToRole calls above.
            if (agents.Contains(agent))
                continue;
            agents.Add(agent);
            yield return agent;
        }
    }

    private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Replaces the stored reference with whichever configuration raised the change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
