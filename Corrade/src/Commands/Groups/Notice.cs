/*
 * Implements the "notice" group command. It resolves a target group, checks that the bot is a
 * member, makes that group active, and then dispatches on the "action" argument. "send" posts a
 * new notice. "history" streams notices fetched from the grid, and "list" streams notices kept in
 * the tracked store, both as key/value strings. "accept" and "decline" answer an attachment offer,
 * with the offer chosen by notice, avatar or session. The previously active group is saved first
 * and reactivated as each branch ends. The configuration field is swapped on every PropertyChanged
 * event, and the handler is detached on dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;
using GridHelpers = Corrade.Grid.Helpers;
using GridServices = Corrade.Grid.Services;

namespace Corrade.Commands.Groups
{
    public class Notice : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        /// <summary>
        /// Not readonly, because Configuration_PropertyChanged replaces it with the sender of each
        /// change event.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// Leaves every field at its default, so _configuration is null here; Dispose checks for
        /// that before unsubscribing.
        /// </summary>
        public Notice()
        {
        }

        public Notice(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Paired with the unsubscribe in Dispose; without it the configuration object would
            // keep this command reachable through its event.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The null check covers instances built with the parameterless constructor, which
            // never subscribed.
            if (_configuration is not null) _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "notice";

        /// <summary>
        /// Callers must hold the "group" permission to run this command.
        /// </summary>
        public override IEnumerable<string> Permissions => ["group"];

        /// <summary>
        /// An async iterator, so nothing runs until the caller enumerates it. Output is a flat
        /// sequence that alternates key and value, for example "subject", "Meeting", "time", "...".
        /// </summary>
        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            // The group comes from the script arguments, falling back on the configured group as
            // Grid.Helpers decides.
            var groupUUID = await Grid.Helpers.ResolveTargetGroup(
                args, _corrade, group, millisecondsTimeout, _cancellationToken);

            // save the current group
            var effectiveGroupUUID = UUID.Zero;
            (var success, var currentGroups) = await GridServices.GetCurrentGroups(
                _corrade, millisecondsTimeout, _cancellationToken);
            // Failing here happens before the active group is switched, so there is nothing to
            // restore.
            if (!success)
                throw new CommandException(Error.CouldNotGetCurrentGroups);

            if (!currentGroups.ContainsKey(groupUUID))
                throw new CommandException(Error.NotInGroup);

            // Remembers the bot's current active group, so every branch below can switch back to
            // it after working under groupUUID.
            effectiveGroupUUID = _corrade.Self.ActiveGroup;
            _corrade.Groups.ActivateGroup(groupUUID);

            // The lookup result is ignored. Whatever ends up in action is matched, and anything
            // unmatched falls to the default branch and UnknownAction.
            args.GetAs("action", out string action);
            switch (action)
            {
                case "send":
                    try
                    {
                        await SendNotice(args, groupUUID, millisecondsTimeout);
                    }
                    finally
                    {
                        // The active group is restored whether or not the send succeeds.
                        _corrade.Groups.ActivateGroup(effectiveGroupUUID);
                    }
                    break;
                case "history":
                    (success, var groupNotices) =
                        await GridServices.GetGroupNotices(_corrade, groupUUID, millisecondsTimeout,
                            _cancellationToken);

                    if (!success)
                    {
                        _corrade.Groups.ActivateGroup(effectiveGroupUUID);
                        throw new CommandException(Error.TimeoutRetrievingGroupNotices);
                    }

                    // Each grid notice expands into six key/value pairs (twelve strings) in a
                    // fixed order. The timestamp is written to microseconds, with 'T' and 'Z'
                    // copied as literal characters by the custom format.
                    foreach (var o in groupNotices
                                 .SelectMany(groupNotice => new[]
                                 {
                                     "asset", groupNotice.AssetType.ToString(),
                                     "name", groupNotice.FromName,
                                     "attachments", groupNotice.HasAttachment.ToString(),
                                     "notice", groupNotice.NoticeID.ToString(),
                                     "subject", groupNotice.Subject,
                                     "time", groupNotice.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ")
                                 }))
                    {
                        yield return o;
                    }

                    // Runs only after the caller has consumed every pair. If enumeration stops
                    // early, this line is never reached.
                    _corrade.Groups.ActivateGroup(effectiveGroupUUID);
                    yield break;
                case "list":
                    // Reads notices already held in TrackedAssemblies rather than querying the
                    // grid. Each becomes ten key/value pairs, and groupUUID is not used to filter
                    // them.
                    foreach (var o in from groupNotice in _corrade.TrackedAssemblies.List<Tracking.GroupNotice>()
                             from o in new[]
                             {
                                 "agent", groupNotice.AgentID.ToString(),
                                 "firstname", groupNotice.FirstName,
                                 "lastname", groupNotice.LastName,
                                 "message", groupNotice.Message,
                                 "session", groupNotice.SessionID.ToString(),
                                 "subject", groupNotice.Subject,
                                 "group", groupNotice.Group.Name,
                                 "asset", groupNotice.AssetType.ToString(),
                                 "attachments", groupNotice.Attachment.ToString(),
                                 "folder", groupNotice.FolderID.ToString()
                             }
                             select o)
                    {
                        yield return o;
                    }

                    _corrade.Groups.ActivateGroup(effectiveGroupUUID);
                    yield break;
                // Both actions share one path, and action == "accept" turns the choice into the
                // boolean passed to the handlers.
                case "decline":
                case "accept":
                    // "entity" picks how the incoming offer is identified: by notice ID through
                    // the grid, or by avatar or session in the tracked store.
                    if (args.GetAs("entity", out string entity))
                        switch (entity)
                        {
                            // commands for incoming group notices
                            case "notice":
                                try
                                {
                                    await ProcessNoticeByNotice(
                                        args, groupUUID, action == "accept", millisecondsTimeout);
                                }
                                finally
                                {
                                    _corrade.Groups.ActivateGroup(effectiveGroupUUID);
                                }
                                yield break;
                            case "avatar":
                                try
                                {
                                    await ProcessNoticeByAvatar(args, action == "accept", millisecondsTimeout);
                                }
                                finally
                                {
                                    _corrade.Groups.ActivateGroup(effectiveGroupUUID);
                                }
                                yield break;
                            case "session":
                                try
                                {
                                    await ProcessNoticeBySession(args, action == "accept");
                                }
                                finally
                                {
                                    _corrade.Groups.ActivateGroup(effectiveGroupUUID);
                                }
                                yield break;
                            default:
                                _corrade.Groups.ActivateGroup(effectiveGroupUUID);
                                throw new CommandException(Error.UnknownEntity);
                        }

                    // Reached only when no "entity" argument was given.
                    _corrade.Groups.ActivateGroup(effectiveGroupUUID);
                    throw new CommandException(Error.UnknownEntity);
                default:
                    _corrade.Groups.ActivateGroup(effectiveGroupUUID);
                    throw new CommandException(Error.UnknownAction);
            }
        }

        /// <summary>
        /// Any property change replaces the stored configuration with the event sender; the cast
        /// throws if the sender is another type.
        /// </summary>
        private void Configuration_PropertyChanged(
            object sender, PropertyChangedEventArgs e) =>
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;

        /// <summary>
        /// Checks powers and length limits, optionally attaches an inventory item (updating its
        /// permissions first), then sends the notice to groupUUID.
        /// </summary>
        private async Task SendNotice(ScriptInput args, UUID groupUUID, int millisecondsTimeout)
        {
            // bail if no power
            var powered = await GridServices.HaveGroupPowers(
                _corrade, groupUUID, GroupPowers.SendNotices, millisecondsTimeout, _cancellationToken);

            // The power check comes first, so arguments are not validated for a bot that cannot
            // send notices anyway.
            if (!powered) throw new CommandException(Error.NoGroupPowerForCommand);

            // get the message
            // bail if the message is too many characters
            if (args.GetAs("message", out string message) && GridHelpers.IsSecondLife(_corrade) &&
                message.Length > 512)
                throw new CommandException(Error.TooManyCharactersForNoticeMessage);

            // get the subject
            if (!args.GetAs("subject", out string subject))
                throw new CommandException(Error.NoSubjectProvided);

            // bail if the subject is too many characters
            if (GridHelpers.IsSecondLife(_corrade) && subject.Length > 63)
                throw new CommandException(Error.TooManyCharactersForNoticeSubject);

            // If no message argument was supplied, Message gets whatever value GetAs left in
            // message.
            var notice = new GroupNotice
            {
                Message = message,
                OwnerID = _corrade.Self.AgentID,
                Subject = subject
            };

            if (args.GetAs(_corrade, "item", millisecondsTimeout, out InventoryItem inventoryItem,
                    out bool exists))
            {
                // Check if asset has both transfer and copy before attaching.
                if (!inventoryItem.Permissions.OwnerMask.HasFlag(PermissionMask.Transfer) ||
                    !inventoryItem.Permissions.OwnerMask.HasFlag(PermissionMask.Copy))
                    throw new CommandException(Error.NoPermissionsForItem);

                // Optional: the supplied permissions replace the item's permissions wholesale and
                // are pushed to the simulator before attaching.
                if (args.GetAs("permissions", out Permissions permissions))
                {
                    // Update item permissions.
                    inventoryItem.Permissions = permissions;

                    // Item update response returned by simulator.
                    var itemUpdatedSuccess = new TaskCompletionSource<bool>();

                    // The simulator callback completes the TaskCompletionSource with its success
                    // flag, turning the callback into something awaitable.
                    _corrade.Inventory.RequestUpdateItem(inventoryItem,
                        state => { itemUpdatedSuccess.TrySetResult(state); });

                    // Await response from simulator.
                    var completed = await Task.WhenAny(itemUpdatedSuccess.Task,
                        Task.Delay(millisecondsTimeout, _cancellationToken));
                    // If the timeout elapses first, or the token cancels the delay (which also
                    // completes WhenAny), the update counts as failed.
                    if (completed != itemUpdatedSuccess.Task)
                        throw new CommandException(Error.CouldNotUpdateInventoryItem);
                    // Already completed at this point, so this only unwraps the boolean the
                    // simulator reported.
                    var result = await itemUpdatedSuccess.Task;

                    // bail if the item information could not be updated
                    if (!result)
                        throw new CommandException(Error.CouldNotUpdateInventoryItem);
                }

                // Only the item's UUID is attached; its permissions were checked or updated above.
                notice.AttachmentID = inventoryItem.UUID;
            }

            // Reached when an item was named but not resolved; a missing "item" argument just
            // sends the notice without an attachment.
            if (inventoryItem is null && exists)
                throw new CommandException(Error.InventoryItemNotFound);

            // Fire-and-forget: no reply from the grid is awaited, so a rejected notice is not
            // reported here.
            _corrade.Groups.SendGroupNotice(groupUUID, notice);
        }

        /// <summary>
        /// Looks up a tracked notice by its session key and answers its sender with an accepted or
        /// declined dialog. The tracked FolderID is passed as the binary bucket.
        /// </summary>
        private async Task ProcessNoticeBySession(ScriptInput args, bool accept)
        {
            // get the requested session
            if (!args.GetAs("session", out UUID session))
                throw new CommandException(Error.NoSessionSpecified);

            if (!_corrade.TrackedAssemblies.TryGet(session, out Tracking.GroupNotice groupNotice))
                throw new CommandException(Error.NoNoticeFound);

            // Replies to the notice's sender within its IM session. The bucket carries the 16
            // bytes of the destination folder UUID.
            _corrade.Self.InstantMessage(_corrade.Self.Name,
                groupNotice.AgentID,
                string.Empty,
                groupNotice.SessionID,
                accept ? InstantMessageDialog.GroupNoticeInventoryAccepted : InstantMessageDialog.GroupNoticeInventoryDeclined,
                InstantMessageOnline.Online,
                _corrade.Self.SimPosition,
                _corrade.Network.CurrentSim.RegionID,
                groupNotice.FolderID.GetBytes()
            );
        }

        /// <summary>
        /// Finds the first tracked notice sent by the resolved agent. If one agent has several
        /// tracked notices, only the first in list order is answered.
        /// </summary>
        private async Task ProcessNoticeByAvatar(ScriptInput args, bool accept, int millisecondsTimeout)
        {
            var target = await Grid.Helpers.ResolveAgentUUID(
                args, _corrade, millisecondsTimeout, _cancellationToken);

            var groupNotice = _corrade.TrackedAssemblies.List<Tracking.GroupNotice>()
                .FirstOrDefault(tracked => tracked.AgentID == target);

            if (groupNotice == null) throw new CommandException(Error.NoNoticeFound);

            _corrade.Self.InstantMessage(_corrade.Self.Name,
                groupNotice.AgentID,
                string.Empty,
                groupNotice.SessionID,
                accept ? InstantMessageDialog.GroupNoticeInventoryAccepted : InstantMessageDialog.GroupNoticeInventoryDeclined,
                InstantMessageOnline.Online,
                _corrade.Self.SimPosition,
                _corrade.Network.CurrentSim.RegionID,
                groupNotice.FolderID.GetBytes()
            );
        }

        /// <summary>
        /// Fetches the notice from the grid by its ID, then answers the offer using the default
        /// inventory folder for the attachment's asset type.
        /// </summary>
        private async Task ProcessNoticeByNotice(
            ScriptInput args,
            UUID groupUUID, bool accept, int millisecondsTimeout)
        {
            if (!args.GetAs("notice", out UUID notice))
                throw new CommandException(Error.NoNoticeProvided);

            (var success, var instantMessage) =
                await GridServices.GetGroupNotice(_corrade, groupUUID, notice, millisecondsTimeout,
                    _cancellationToken);

            if (!success)
                throw new CommandException(Error.NoNoticeFound);

            // The bucket must be longer than 18 bytes, and a first byte of 0 means there is no
            // attachment. For example, a 12-byte bucket is rejected here.
            if (instantMessage.BinaryBucket.Length <= 18 ||
                instantMessage.BinaryBucket[0] == 0)
                throw new CommandException(Error.NoticeDoesNotContainAttachment);

            // The second byte goes through sbyte, so values above 127 become negative; for
            // example, 0xFF becomes asset type -1.
            var assetType = (AssetType)(sbyte)instantMessage.BinaryBucket[1];
            var folderUUID = _corrade.Inventory.FindFolderForType(assetType);

            // UUID.Zero means FindFolderForType found no default folder for this asset type.
            if (folderUUID == UUID.Zero)
            {
                _log.Error(new LogMessage(new object[] { Strings.Could_not_find_default_folder, assetType }));
                throw new CommandException(Error.DefaultFolderNotFound);
            }

            // Accept the inventory offer into folderUUID
            _corrade.Self.InstantMessage(_corrade.Self.Name,
                instantMessage.FromAgentID,
                string.Empty,
                instantMessage.IMSessionID,
                accept ? InstantMessageDialog.GroupNoticeInventoryAccepted : InstantMessageDialog.GroupNoticeInventoryDeclined,
                InstantMessageOnline.Online,
                _corrade.Self.SimPosition,
                _corrade.Network.CurrentSim.RegionID,
                folderUUID.GetBytes()
            );
        }
    }
}
