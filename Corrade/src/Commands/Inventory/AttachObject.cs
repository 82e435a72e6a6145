/*
 * Attaches an in-world object owned by the agent to its own avatar and returns the inventory item
 * ID that the attachment maps to. The command reads range, item, slot and rotation from the script
 * input and, on Second Life, checks the attachment count. It can optionally deanimate, then
 * locates the primitive and sends the attach request. An ObjectUpdate handler races a timeout to
 * read the attached prim's AttachItemID name value. That ID is looked up under the Object folder,
 * an outfit notification is raised and the avatar is rebaked before the UUID is yielded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Events;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;
using GridHelpers = Corrade.Grid.Helpers;
using GridInventory = Corrade.Grid.Inventory;
using GridServices = Corrade.Grid.Services;

namespace Corrade.Commands.Inventory
{
    public class AttachObject : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public AttachObject()
        {
        }

        public AttachObject(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) :
            base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The subscription keeps _configuration current; Dispose removes it so the
            // configuration does not keep this command reachable.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "attachobject";

        public override IEnumerable<string> Permissions =>
            new[] { "inventory" };

        protected override async IAsyncEnumerable<string>
            ExecuteCommand(CorradeConfiguration.Group group,
                ScriptInput args, int millisecondsTimeout)
        {
            // Without a range argument the search radius falls back to the camera's far distance.
            var range = args.GetAs("range", out float _range)
                ? _range
                : _corrade.Self.Movement.Camera.Far;
            if (!args.GetAs("item", out string item))
                throw new CommandException(Error.NoItemSpecified);
            if (!args.GetAs("slot",
                    out AttachmentPoint attachmentPoint))
                attachmentPoint = AttachmentPoint.Default;
            if (!args.GetAs("rotation", out Quaternion rotation))
                rotation = Quaternion.Identity;

            // Grouping by item UUID counts an item worn at several points only once, keeping the
            // Item3 text of its first entry.
            ConcurrentDictionary<UUID, string> attachmentsCopy =
                new(GridInventory.GetAttachments(_corrade,
                        millisecondsTimeout)
                    .GroupBy(attachment => attachment.Item2.UUID)
                    .ToDictionary(
                        group => group.Key,
                        group =>
                            group.First().Item3.ToString()));

            // The count includes the object about to be attached: with 38 existing attachments 1 +
            // 38 = 39 exceeds 38 and the command fails, while with 37 it proceeds.
            if (GridHelpers.IsSecondLife(_corrade) &&
                1 + attachmentsCopy.Count > 38)
                throw new CommandException(
                    Error.AttachmentsWouldExceedMaximumAttachmentLimit);

            if (args.GetAs("deanimate", out bool deanimate) &&
                deanimate)
            {
                await GridHelpers.Deanimate(args,
                        _corrade, _cancellationToken)
                    .ConfigureAwait(false);
            }

            var result = await GridServices.FindPrimitive
                (_corrade, item, range,
                    millisecondsTimeout, _cancellationToken)
                .ConfigureAwait(false);
            var found = result.Item1;
            var primitive = result.Item2;
            if (!found)
                throw new CommandException(Error.PrimitiveNotFound);

            // Only objects owned by the agent itself can be attached.
            if (!primitive.OwnerID.Equals(_corrade.Self.AgentID))
                throw new CommandException(
                    Error.MustBeOwnerOfObject);
            TaskCompletionSource<bool> taskCompletionSource = new();
            var inventoryItemUUID = UUID.Zero;
            // The handler ignores updates from other simulators, prims not in the current
            // simulator's object table, updates arriving while the agent's local ID is still 0,
            // prims without name values and any prim other than the one being attached.
            EventHandler<PrimEventArgs> ObjectUpdatedEventHandler = (sender, e) =>
            {
                if (!_corrade.Network.CurrentSim.Equals(
                        e.Simulator) || !_corrade.Network.CurrentSim
                        .ObjectsPrimitives.TryGetValue(
                            e.Prim.LocalID,
                            out Primitive currentPrim) ||
                    _corrade.Self.LocalID.Equals(0) ||
                    currentPrim.NameValues == null || !e.Prim.ID.Equals(primitive.ID)) return;
                // The first name value called AttachItemID, trimmed, is taken as the inventory
                // item that now backs the attachment.
                inventoryItemUUID = (UUID)
                    currentPrim.NameValues.Where(
                            o => string.Equals(o.Name,
                                "AttachItemID"))
                        .Select(p => p.Value.ToString().Trim())
                        .FirstOrDefault();
                // TrySetResult is used because further updates or the timeout may also try to
                // complete the same source, and only the first one counts.
                taskCompletionSource.TrySetResult(true);
            };
            // The attach request goes to the simulator whose handle matches the prim's region;
            // FirstOrDefault yields null when none matches.
            var simulator = _corrade.Network.Simulators
                .FirstOrDefault(s => s.Handle.Equals(primitive.RegionHandle));
            // The continuation runs whether the delay elapses or is cancelled, so both a timeout
            // and cancellation resolve the wait as false. It is passed CancellationToken.None so
            // the continuation itself is never skipped.
            Task.Delay(millisecondsTimeout, _cancellationToken)
                .ContinueWith(_ => taskCompletionSource.TrySetResult(false), CancellationToken.None);
            // Subscribing before sending the attach request avoids missing an update that arrives
            // immediately.
            _corrade.Objects.ObjectUpdate += ObjectUpdatedEventHandler;
            _corrade.Objects.AttachObject(
                    simulator, primitive.LocalID,
                    attachmentPoint, rotation);
            // The handler is removed on both the failure path and the success path below.
            if (!await taskCompletionSource.Task.ConfigureAwait(false))
            {
                _corrade.Objects.ObjectUpdate -=
                    ObjectUpdatedEventHandler;
                throw new CommandException(
                    Error.CouldNotGetPrimitiveProperties);
            }
            _corrade.Objects.ObjectUpdate -=
                ObjectUpdatedEventHandler;
            var inventoryBaseFolder =
                _corrade.Inventory.FindFolderForType(
                    AssetType.Object);

            // Only the tree under the folder for AssetType.Object is searched, so an item kept
            // elsewhere is reported as not found.
            var inventoryBase = GridInventory.GetInventoryRecursive(
                    _corrade, inventoryBaseFolder,
                    millisecondsTimeout)
                .FirstOrDefault(
                    o => o.UUID.Equals(inventoryItemUUID));
            if (inventoryBase is not InventoryItem inventoryItem)
                throw new CommandException(
                    Error.InventoryItemNotFound);
            // These three exception types from the notification step are swallowed, so a
            // notification failure does not undo or fail an attachment that already happened.
            try
            {
                await _corrade.NotificationAssemblies
                    .Execute("outfit",
                        new OutfitEventArgs
                        {
                            Action = "attach",
                            Name = inventoryItem.Name,
                            Description = inventoryItem.Description,
                            Item = inventoryItem.UUID,
                            Asset = inventoryItem.AssetUUID,
                            Entity = inventoryItem.AssetType,
                            Creator = inventoryItem.CreatorID,
                            Permissions = inventoryItem.Permissions,
                            Inventory = inventoryItem.InventoryType,
                            Replace = false,
                            Slot = attachmentPoint.ToString()
                        })
                    .ConfigureAwait(false);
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

            // A failed rebake fails the command even though the object is already attached.
            if (!await GridServices.Rebake(_corrade, millisecondsTimeout,
                        _cancellationToken)
                    .ConfigureAwait(false))
                throw new CommandException(
                    Error.CouldNotRebake);

            // The single result is the attached inventory item's UUID as text.
            yield return (string)inventoryItem.UUID;
        }

        private void Configuration_PropertyChanged(object sender,
            PropertyChangedEventArgs e)
        {
            // The changed configuration object replaces the stored reference, so later reads see
            // the sender.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
