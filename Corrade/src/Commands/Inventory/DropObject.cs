/*
 * Implements the "dropobject" command, which drops one of the avatar's worn attachments into the
 * current region. It takes the avatar's attachments and indexes them by inventory item UUID into
 * attachment point names and primitive local IDs. It then resolves the requested item by slot,
 * path or UUID and drops the matching primitive by its local ID. Afterwards it raises an "outfit"
 * detach notification and rebakes the avatar, failing the command if the rebake does not succeed.
 * A PropertyChanged subscription made in the constructor keeps the configuration field current and
 * is removed on dispose.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Constants;
using Corrade.Events;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Primitives;

#endregion

namespace Corrade.Commands.Inventory
{
    public class DropObject : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public DropObject()
        {
        }

        public DropObject(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The handler replaces _configuration with the event's sender, so Dispose unsubscribes
            // from whichever configuration instance the field holds at that time.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor never sets _configuration, so it can be null here.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "dropobject";

        public override IEnumerable<string> Permissions => new[] {"inventory"};

        protected override async IAsyncEnumerable<string> ExecuteCommand(
            CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            #region Parse parameters

            // Both parameters are required, and the meaning of item depends on type: an attachment
            // point name, an inventory path or an item UUID.
            if (!args.GetAs("item", out string item))
                throw new CommandException(Error.NoItemSpecified);
            if (!args.GetAs("type", out string type))
                throw new CommandException(Error.NoTypeProvided);

            #endregion

            // The same attachment sequence feeds the UUID-keyed dictionaries and the per-point
            // lookup below.
            IEnumerable<(Primitive primitive, InventoryItem inventoryItem, AttachmentPoint point)>
                attachments = _corrade.GetAttachments(millisecondsTimeout);

            var attachmentPoints =
                new ConcurrentDictionary<UUID, string>();
            var attachmentLocalIDs = new ConcurrentDictionary<UUID, uint>();

            foreach (var attachment in attachments)
            {
                // If an item UUID appears more than once, only its first occurrence is kept, so
                // its first primitive's point and LocalID win.
                if (attachmentPoints.ContainsKey(attachment.inventoryItem.UUID))
                    continue;
                attachmentPoints.TryAdd(attachment.inventoryItem.UUID,
                    attachment.point.ToString());
                if (attachmentLocalIDs.ContainsKey(attachment.inventoryItem.UUID))
                    continue;
                attachmentLocalIDs.TryAdd(attachment.inventoryItem.UUID,
                    attachment.primitive.LocalID);
            }

            // Groups worn items by attachment point so the "slot" branch can find what is worn at
            // a named point.
            ILookup<AttachmentPoint, InventoryItem> attachmentsLookup = attachments.ToLookup(
                attachment => attachment.point,
                attachment => attachment.inventoryItem);

            // Deanimation is optional and runs before the item is resolved, so it still happens if
            // the command later fails.
            if (args.GetAs("deanimate", out bool deanimate) && deanimate)
            {
                await Grid.Helpers.Deanimate(args, _corrade, _cancellationToken);
            }

            var errors = new List<string>();
            var inventoryItems = new List<InventoryItem>();
            switch (type)
            {
                case "slot":
                    // The helper resolves the items worn at the named slot and records names it
                    // cannot resolve in errors.
                    inventoryItems.AddRange(Grid.Helpers.GetInventorySlotItems(_corrade, item,
                            Constants.Grid.ATTACHMENT_POINTS, attachmentsLookup, errors, millisecondsTimeout));
                    break;
                case "path":
                    var inventoryBase = _corrade.FindInventory(item, '/', '\\',
                        millisecondsTimeout);
                    // A missing entry, a folder or a non-attachable item is recorded in errors
                    // instead of throwing, which leaves the list empty so the not-found check
                    // below fails the command.
                    if (!(inventoryBase is InventoryItem item1) || !item1.IsAttachable())
                    {
                        errors.Add(item);
                        break;
                    }
                    inventoryItems.Add(item1);
                    break;
                case "UUID":
                    var inventoryBaseItem = await _corrade.GetInventoryBase(item, millisecondsTimeout,
                        _cancellationToken);
                    if (!(inventoryBaseItem is InventoryItem item2) || !item2.IsAttachable())
                    {
                        errors.Add(item);
                        break;
                    }
                    inventoryItems.Add(item2);
                    break;
                default:
                    throw new CommandException(Error.UnknownType);
            }

            // Only the first resolved item is dropped, even when a slot yields several.
            var inventoryItem = inventoryItems.FirstOrDefault();

            if (inventoryItem is null)
                throw new CommandException(Error.InventoryItemNotFound);

            // The resolved item must be among the avatar's attachments. Both dictionaries are
            // filled in the same loop, so a hit here means the LocalID lookup on the next line
            // finds its key.
            if (!attachmentPoints.TryGetValue(inventoryItem.UUID,
                    out var attachmentPoint))
                throw new CommandException(Error.CouldNotRetrieveAttachments);

            _corrade.Objects.DropObject(_corrade.Network.CurrentSim, attachmentLocalIDs[inventoryItem.UUID]);

            try
            {
                // Cancellation, disposal and null-reference exceptions from the notification are
                // swallowed, so the rebake still runs after the drop has been sent.
                await _corrade.NotificationAssemblies.Execute("outfit",
                    new OutfitEventArgs
                    {
                        Action = "detach",
                        Name = inventoryItem.Name,
                        Description = inventoryItem.Description,
                        Item = inventoryItem.UUID,
                        Asset = inventoryItem.AssetUUID,
                        Entity = inventoryItem.AssetType,
                        Creator = inventoryItem.CreatorID,
                        Permissions = inventoryItem.Permissions,
                        Inventory = inventoryItem.InventoryType,
                        Slot = attachmentPoint
                    }
                );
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

            // A failed rebake fails the command, but the drop request has already been sent by
            // then.
            var success = await _corrade.Rebake(millisecondsTimeout, _cancellationToken);
            if (!success)
                throw new CommandException(Error.CouldNotRebake);

            // The command yields no output lines; success is signalled by finishing without an
            // exception.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender,
            PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
