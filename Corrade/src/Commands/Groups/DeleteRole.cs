/*
 * Deletes a named role from a group. It resolves the target group, then checks in turn that the
 * bot is in it, holds the DeleteRole power, can find the role, and that the role is neither
 * UUID.Zero nor the group's owner role. It then removes every member from the role before deleting
 * the role itself. The command yields null between network steps, and the stored configuration is
 * refreshed through a PropertyChanged subscription that Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Constants;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Commands.Groups;

/// <summary>
/// Implements the deleterole Corrade command.
/// </summary>
public class DeleteRole : Command
{
	/// <summary>
	/// We need to keep track of changes to the configuration.
	/// </summary>
	private CorradeConfiguration.CorradeConfiguration _configuration;

	private readonly CancellationToken _cancellationToken;
	private readonly Corrade _corrade;
	private Logging.Log _log;

	public DeleteRole()
	{
	}

	public DeleteRole(
		Corrade corrade,
		CorradeConfiguration.CorradeConfiguration configuration,
		Logging.Log log,
		CancellationToken cancellationToken
	) : base(corrade, configuration, log, cancellationToken)
	{
		_corrade = corrade;
		_configuration = configuration;
		_log = log;
		_cancellationToken = cancellationToken;
		// The configuration object holds a reference to this handler until Dispose detaches it.
		_configuration.PropertyChanged += Configuration_PropertyChanged;
	}

	protected override void Dispose(bool disposing)
	{
		// The parameterless constructor never subscribes and leaves this field null, so the guard
		// avoids a null dereference.
		if (_configuration != null)
		{
			_configuration.PropertyChanged -= Configuration_PropertyChanged;
		}

		base.Dispose(disposing);
	}

	public override string Name => "deleterole";

	public override IEnumerable<string> Permissions => ["group"];

	/// <summary>
	/// Executes the command and returns the output array.
	/// </summary>
	protected override async IAsyncEnumerable<string> ExecuteCommand(
		CorradeConfiguration.Group group,
		ScriptInput args,
		int millisecondsTimeout
	)
	{
		var groupUUID = await Grid.Helpers.ResolveTargetGroup
		(
		args,
		_corrade,
		group,
		millisecondsTimeout,
		_cancellationToken
		);

		yield return null;
		var groups = await Grid.Services.GetCurrentGroups(_corrade, millisecondsTimeout, _cancellationToken);
		if (!groups.Item1)
			throw new CommandException(Error.CouldNotGetCurrentGroups);

		// The current groups come back as a dictionary keyed by group UUID, so membership is a key
		// lookup.
		if (!groups.Item2.ContainsKey(groupUUID))
			throw new CommandException(Error.NotInGroup);

		yield return null;
		if (!await Grid.Services.HaveGroupPowers(_corrade, groupUUID, GroupPowers.DeleteRole, millisecondsTimeout, _cancellationToken))
			throw new CommandException(Error.NoGroupPowerForCommand);

		yield return null;
		var groupRoles = await Grid.Services.GetGroupRoles
		(
		_corrade,
		groupUUID,
		millisecondsTimeout,
		_cancellationToken
		);
		if (!groupRoles.Item1)
			throw new CommandException(Error.TimeoutGettingGroupRoles);

		if (!args.GetAs("role", out string roleName))
			throw new CommandException(Error.NoRoleNameSpecified);

		yield return null;
		var (found, roleUUID) = await Grid.Resolvers.RoleNameToUUID
		(
		_corrade,
		roleName,
		groupUUID,
		millisecondsTimeout,
		_cancellationToken
		);
		if (!found)
			throw new CommandException(Error.RoleNotFound);

		// A role that resolves to UUID.Zero is refused here, before any group details are fetched.
		if (roleUUID == UUID.Zero)
			throw new CommandException(Error.CannotDeleteTheEveryoneRole);

		yield return null;
		var (item1, group1) = await Grid.Services.RequestGroup(_corrade, groupUUID, millisecondsTimeout, _cancellationToken);
		if (!item1)
			throw new CommandException(Error.GroupNotFound);

		// The owner role is compared by UUID against the group record fetched just above.
		if (group1.OwnerRole == roleUUID)
			throw new CommandException(Error.CannotRemoveOwnerRole);

		yield return null;
		var (success, groupIdGroupMemberList) =
			await Grid.Services.GetGroupRolesMembers(_corrade, groupUUID, millisecondsTimeout, _cancellationToken);
		if (!success)
			throw new CommandException(Error.TimeoutGettingGroupRolesMembers);

		// The sequence is materialized at most once, because Any and the loop below both enumerate
		// it.
		var roleMembers = groupIdGroupMemberList as KeyValuePair<UUID, UUID>[] ?? groupIdGroupMemberList.ToArray();
		// Check if the role to be removed has members.
		if (roleMembers.Any(roleMember => roleMember.Key == roleUUID))
		{
			// RemoveMember is required only when the role has at least one member. An empty role
			// needs only the DeleteRole power.
			yield return null;
			// Check that we have eject powers.
			if (!await Grid.Services.HaveGroupPowers(_corrade, groupUUID, GroupPowers.RemoveMember, millisecondsTimeout, _cancellationToken))
				throw new CommandException(Error.NoGroupPowerForCommand);
		}

		// Only pairs whose key equals the target role are acted on. For example, a role with two
		// members produces two RemoveFromRole calls before DeleteRole runs.
		foreach (var (memberRoleUUID, itemUUID) in roleMembers)
			if (memberRoleUUID == roleUUID)
				_corrade.Groups.RemoveFromRole(groupUUID, memberRoleUUID, itemUUID);

		_corrade.Groups.DeleteRole(groupUUID, roleUUID);
	}

	private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		// Any property change replaces the stored reference with the object that raised the event.
		_configuration = (CorradeConfiguration.CorradeConfiguration) sender;
	}
}
