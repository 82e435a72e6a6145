/*
 * Handles the setrolepowers command, which replaces the powers of one role in a group.
 * ExecuteCommand runs its checks in order and throws a CommandException at the first failure:
 * current groups fetched, target group among them, group roles fetched, role present, and the
 * ChangeActions power held. Only after all checks pass does it read the powers argument and send
 * the updated role. It yields no output.
 */
using System.Collections.Generic;
using System.Threading;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using Error = Corrade.Error;

namespace Corrade.Commands.Groups;

public class SetRolePowers : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    /// <summary>
    /// Leaves every field unset, which is why Dispose null-checks the configuration.
    /// </summary>
    public SetRolePowers()
    {
    }

    public SetRolePowers(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // The configuration keeps a reference to this handler until Dispose removes it.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => "setrolepowers";

    public override IEnumerable<string> Permissions => ["group"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args, int millisecondsTimeout)
    {
        var groupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken);
        var (incurrentgroups, currentgroups) = await Services.GetCurrentGroups(_corrade, millisecondsTimeout, _cancellationToken);
        if (!incurrentgroups)
            throw new CommandException(Error.CouldNotGetCurrentGroups);
        if (!currentgroups.ContainsKey(groupUUID))
            throw new CommandException(Error.NotInGroup);
        var role = await Grid.Helpers.ResolveRole(args, _corrade, groupUUID, millisecondsTimeout, _cancellationToken);
        var (ingrouproles, grouproles) = await Services.GetGroupRoles(_corrade, groupUUID, millisecondsTimeout, _cancellationToken);
        if (!ingrouproles)
            throw new CommandException(Error.TimeoutGettingGroupRoles);
        // The role UUID from ResolveRole must be a key in the fetched role map, otherwise
        // RoleNotFound is thrown.
        if (!grouproles.TryGetValue(role, out var currentrole))
            throw new CommandException(Error.RoleNotFound);
        if (!await Services.HaveGroupPowers(_corrade, groupUUID, GroupPowers.ChangeActions, millisecondsTimeout, _cancellationToken))
            throw new CommandException(Error.NoGroupPowerForCommand);
        // A missing or unreadable powers argument ends the command silently, leaving the role
        // unchanged.
        if (!args.GetAs("powers", out GroupPowers powers))
            yield break;
        // This replaces the role's whole power set rather than merging into it. For example, a
        // role with ChangeActions|Invite that is given Invite ends up with only Invite.
        currentrole.Powers = powers;
        _corrade.Groups.UpdateRole(currentrole);
        yield break;
    }

    protected override void Dispose(bool disposing)
    {
        // The null check covers instances built with the parameterless constructor.
        if (_configuration != null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    private void Configuration_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Keeps the field pointing at the configuration that raised the latest change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
