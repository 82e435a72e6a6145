/*
 * Attaches objects already rezzed in world to the agent's attachment points, given as a CSV that
 * maps point names to object UUIDs. Each object is looked up within a range, checked for
 * ownership, and attached, and the code then waits for an object update that carries the
 * attachment's inventory item ID. That item is found in inventory, an outfit notification is sent,
 * and the object UUID is streamed back to the caller. When the loop ends, the avatar is rebaked.
 * The configuration field is kept current through a property-changed subscription that is removed
 * on dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Events;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Inventory
{
    using Constants = global::Corrade.Constants;
    using Group = global::CorradeConfiguration.Group;
    using GridHelpers = global::Corrade.Grid.Helpers;
    using Inventory = global::Corrade.Grid.Inventory;
    using Services = global::Corrade.Grid.Services;
    using Log = global::Corrade.Logging.Log;

    public class BatchAttachObject : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public BatchAttachObject()
        {
        }

        public BatchAttachObject(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // This handler is removed in Dispose, so the instance should be disposed to drop the
            // subscription.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }


        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves the configuration null, so there may be nothing
            // to unsubscribe.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "batchattachobject";

        public override IEnumerable<string> Permissions => new[] { "inventory" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // Without a range argument, the search distance is the camera's far plane.
            var range = args.GetAs("range", out float d) ? d : _corrade.Self.Movement.Camera.Far;
            if (!args.GetAs("attachments", out CSV argAttachments))
                throw new CommandException(Error.EmptyAttachments);
            var rotation = args.GetAs("rotation", out Quaternion r) ? r : Quaternion.Identity;
            // The lookup groups object UUIDs under their attachment point name, so one point can
            // list several objects.
            var attachments =
                argAttachments.ToKeyValue().ToLookup(attachment => attachment.Key, attachment => attachment.Value);
            // The existing attachments are keyed by inventory item UUID, and duplicates collapse
            // to the first entry through GroupBy and First.
            var currentAttachments = new ConcurrentDictionary<UUID, string>(
                Inventory.GetAttachments(_corrade, millisecondsTimeout)
                    .GroupBy(attachment => attachment.Item2.UUID)
                    .ToDictionary(group => group.Key,
                        group => group.First().Item3.ToString()));
            // The lookup's Count is its number of distinct point names, and on Second Life the sum
            // with current attachments must not exceed 38.
            if (GridHelpers.IsSecondLife(_corrade) &&
                (attachments.Count + currentAttachments.Count) > 38)
                throw new CommandException(Error.AttachmentsWouldExceedMaximumAttachmentLimit);
            if (args.GetAs("deanimate", out bool wFlag) && wFlag)
                await GridHelpers.Deanimate(args, _corrade, _cancellationToken);
            foreach (var grouping in attachments)
            {
                // Unknown attachment point names are skipped without any error or output.
                if (!Constants.Grid.ATTACHMENT_POINTS.ContainsKey(grouping.Key))
                    continue;
                foreach (var uuid in attachments[grouping.Key])
                {
                    (var result, var attachment) =
                        await Services.FindPrimitive(_corrade, uuid, range, millisecondsTimeout, _cancellationToken);
                    // Objects that are not found, or not owned by this agent, are skipped and
                    // produce no output.
                    if (!result ||
                        attachment.OwnerID != _corrade.Self.AgentID)
                        continue;
                    // Whichever of the update handler (true) or the timeout (false) completes
                    // first decides the result, and TrySetResult ignores the later one.
                    var taskCompletionSource = new TaskCompletionSource<bool>();
                    var inventoryItemUUID = UUID.Zero;
                    var simulator =
                        _corrade.Network.Simulators.FirstOrDefault(s => s.Handle == attachment.RegionHandle);
                    // The continuation runs whether the delay finishes or is cancelled, because
                    // ContinueWith has no continuation options here, so cancellation also resolves
                    // the wait as false.
                    Task.Delay(millisecondsTimeout, _cancellationToken)
                        .ContinueWith(_ => taskCompletionSource.TrySetResult(false), CancellationToken.None);
                    // The handler is subscribed before AttachObject is sent, so an update that
                    // arrives quickly is not missed.
                    _corrade.Objects.ObjectUpdate += ObjectUpdate;

                    void ObjectUpdate(object sender, PrimEventArgs e)
                    {
                        // Updates are ignored if they come from another simulator, have no cached
                        // primitive, arrive before the agent has a local ID, or lack name values.
                        if (_corrade.Network.CurrentSim != e.Simulator ||
                            !_corrade.Network.CurrentSim.ObjectsPrimitives.TryGetValue(e.Prim.LocalID,
                                out var updatedPrimitive) ||
                            _corrade.Self.LocalID == 0 ||
                            updatedPrimitive.NameValues is null)
                            return;
                        if (e.Prim.ID != attachment.ID)
                            return;
                        // The AttachItemID name value holds the inventory item UUID of the
                        // attached object.
                        inventoryItemUUID = (UUID)updatedPrimitive.NameValues
                            .Where(o => string.Equals(o.Name, "AttachItemID"))
                            .Select(p => p.Value.ToString().Trim())
                            .FirstOrDefault();
                        taskCompletionSource.TrySetResult(true);
                    }

                    _corrade.Objects.AttachObject(simulator, attachment.LocalID,
                        Constants.Grid.ATTACHMENT_POINTS[grouping.Key],
                        rotation);
                    // On timeout the handler is detached and this object is skipped without being
                    // yielded.
                    if (!await taskCompletionSource.Task)
                    {
                        _corrade.Objects.ObjectUpdate -= ObjectUpdate;
                        continue;
                    }

                    _corrade.Objects.ObjectUpdate -= ObjectUpdate;
                    // Only the folder for object assets is searched, recursively, and an item that
                    // is not found aborts the whole command.
                    var ItemsFolderUUID = _corrade.Inventory.FindFolderForType(AssetType.Object);
                    var inventoryItem = Inventory.GetInventoryRecursive(_corrade, ItemsFolderUUID,
                        millisecondsTimeout)
                        .FirstOrDefault(o => o.UUID.Equals(inventoryItemUUID));
                    if (!(inventoryItem is InventoryItem attachmentItem))
                        throw new CommandException(Error.InventoryItemNotFound);
                    try
                    {
                        // Notification failures of these three kinds are swallowed, so the
                        // attachment is still reported.
                        await _corrade.NotificationAssemblies.Execute(
                            "outfit",
                            new OutfitEventArgs
                            {
                                Action = "attach",
                                Name = attachmentItem.Name,
                                Description = attachmentItem.Description,
                                Item = attachmentItem.UUID,
                                Asset = attachmentItem.AssetUUID,
                                Entity = attachmentItem.AssetType,
                                Creator = attachmentItem.CreatorID,
                                Permissions = attachmentItem.Permissions,
                                Inventory = attachmentItem.InventoryType,
                                Replace = false,
                                Slot = Constants.Grid.ATTACHMENT_POINTS[grouping.Key].ToString()
                            });
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (NullReferenceException)
                    {
                    }

                    // A UUID is yielded only after the attach is confirmed and its item is found.
                    yield return uuid.ToString();
                }
            }

            // The rebake runs once after all attachments, so if it fails the exception comes after
            // the results have already been streamed.
            if (!await Services.Rebake(_corrade, millisecondsTimeout, _cancellationToken))
                throw new CommandException(Error.CouldNotRebake);
        }


        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The sender is taken as the current configuration instance.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
