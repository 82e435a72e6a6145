/*
 * Sends one group notice, optionally with an inventory attachment, to each group in a CSV list and
 * returns the groups it could not reach as a CSV string. ExecuteCommand checks its arguments and
 * fetches the avatar's current groups, then applies the length limits and, if asked, updates the
 * attachment's permissions, waiting for the server's reply. It then loops over the listed groups,
 * resolving names to UUIDs and checking membership and the SendNotices power. For each group that
 * gets that far, it activates the group for the check and the send and then restores the
 * previously active group. The configuration reference is kept current through PropertyChanged,
 * which is subscribed in the constructor and removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Groups;

public class BatchNotice : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Log _log;
    /// <summary>
    /// Not readonly because Configuration_PropertyChanged replaces it with the sender on each
    /// change.
    /// </summary>
    private CorradeConfiguration.CorradeConfiguration _configuration;

    /// <summary>
    /// Leaves every field unset, which is why Dispose tests _configuration for null.
    /// </summary>
    public BatchNotice()
    {
    }

    public BatchNotice(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken)
        : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // Detached again in Dispose so the configuration's event no longer holds this command.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    public override string Name => "batchnotice";

    public override IEnumerable<string> Permissions => new[] { "group" };

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        ScriptInput args,
        int millisecondsTimeout)
    {
        if (!args.GetAs("groups", out string groups))
            throw new CommandException(Error.NoGroupsProvided);

        (bool success, IDictionary<UUID, string> currentGroups) = await Services.GetCurrentGroups(_corrade,
            millisecondsTimeout,
            _cancellationToken);

        // The membership map fetched here is reused for every group in the loop.
        if (!success)
            throw new CommandException(Error.CouldNotGetCurrentGroups);

        // Enforce absolute maximum message lengths.
        if (args.GetAs("message", out string message) &&
            Grid.Helpers.IsSecondLife(_corrade) &&
            message.Length > 512)
            throw new CommandException(Error.TooManyCharactersForNoticeMessage);

        if (!args.GetAs("subject", out string subject))
            throw new CommandException(Error.NoSubjectProvided);

        // The subject and message limits only apply on Second Life, so a 64-character subject
        // fails there but passes on other grids.
        if (Grid.Helpers.IsSecondLife(_corrade) &&
            subject.Length > 63)
            throw new CommandException(Error.TooManyCharactersForNoticeSubject);

        // A single notice object is shared by every group in the loop below.
        GroupNotice groupNotice = new GroupNotice
        {
            Message = message,
            OwnerID = _corrade.Self.AgentID,
            Subject = subject
        };

        // Set attachment.
        if (args.GetAs(_corrade, "item", millisecondsTimeout, out InventoryItem item,
                out bool notfound))
        {
            // The attached item must be both transferable and copyable.
            if (!item.Permissions.OwnerMask.HasFlag(PermissionMask.Transfer) ||
                !item.Permissions.OwnerMask.HasFlag(PermissionMask.Copy))
                throw new CommandException(Error.NoPermissionsForItem);

            // Check if any permissions have been requested and if we can adjust the attachment.
            if (args.GetAs("permissions", out Permissions permissions))
            {
                // The requested permissions replace the item's own and are pushed to the server
                // before the item is attached.
                item.Permissions = permissions;
                TaskCompletionSource<bool> itemUpdatedSuccess = new TaskCompletionSource<bool>();
                _corrade.Inventory.RequestUpdateItem(item, state => { itemUpdatedSuccess.TrySetResult(state); });

                // Fails if the delay wins the race, whether through timeout or cancellation, or if
                // the server callback reports false.
                if (await Task.WhenAny(itemUpdatedSuccess.Task,
                        Task.Delay(millisecondsTimeout, _cancellationToken)) != itemUpdatedSuccess.Task ||
                    !await itemUpdatedSuccess.Task)
                    throw new CommandException(Error.CouldNotUpdateInventoryItem);
            }

            groupNotice.AttachmentID = item.UUID;
        }

        // The attachment is optional; the command aborts only when no item was obtained and the
        // lookup reports notfound.
        if (item is null && notfound)
            throw new CommandException(Error.InventoryItemNotFound);

        // Holds the entries exactly as the caller wrote them, so a caller can match them against
        // its input.
        List<string> failedGroups = new List<string>();

        // Empty CSV entries are skipped, and each remaining entry may be either a UUID or a group
        // name.
        foreach (string groupName in new CSV(groups).Where(g => !string.IsNullOrEmpty(g)))
        {
            // If this is not a group UUID, try and resolve the name to a UUID.
            if (!UUID.TryParse(groupName, out UUID groupUUID))
            {
                (bool resolved, UUID resolvedGroupUUID, Exception exception) = await Resolvers.GroupNameToUUID(
                        _corrade, groupName,
                        millisecondsTimeout, _cancellationToken
                    );

                if (!resolved)
                {
                    failedGroups.Add(groupName);
                    continue;
                }

                groupUUID = resolvedGroupUUID;
            }

            // Check that the avatar is in the group.
            if (!currentGroups.ContainsKey(groupUUID))
            {
                failedGroups.Add(groupName);
                continue;
            }

            // Save the current group.
            UUID currentGroupUUID = _corrade.Self.ActiveGroup;
            // The group saved above is restored on both paths that follow, so the avatar's active
            // group is unchanged after each pass.
            _corrade.Groups.ActivateGroup(groupUUID);

            // Check if the avatar has the power to send notices.
            if (!await Services.HaveGroupPowers(_corrade, groupUUID, GroupPowers.SendNotices,
                    millisecondsTimeout, _cancellationToken))
            {
                // Restore the saved group before skipping, so this failure does not leave the
                // target group active.
                _corrade.Groups.ActivateGroup(currentGroupUUID);
                failedGroups.Add(groupName);
                continue;
            }

            // The send is not awaited, so a group is only listed as failed for the checks above,
            // not for delivery.
            _corrade.Groups.SendGroupNotice(groupUUID, groupNotice);
            _corrade.Groups.ActivateGroup(currentGroupUUID);
        }

        // An empty list here means that no group failed any of the checks.
        yield return (string)new CSV(failedGroups);
    }

    private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The sender is taken as the new configuration without checking which property changed.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
