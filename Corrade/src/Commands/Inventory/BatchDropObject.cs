/*
 * Detaches and drops the avatar's worn attachments, chosen by slot name, inventory path or item
 * UUID. The current attachments are read once to build maps from item UUID to slot name and to
 * primitive local ID, plus a lookup by attachment point. Each listed entity is then resolved to
 * inventory items, and only items found among the worn attachments are announced to the outfit
 * notification and dropped. Unknown slots, unresolvable entities and each dropped entity are
 * yielded back to the caller. A rebake runs once after all entities have been handled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks.Dataflow;
using Corrade.Constants;
using Corrade.Events;
using Corrade.Extensions;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;

namespace Corrade.Commands.Inventory
{
    public class BatchDropObject : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        /// <summary>
        /// Not readonly, because the PropertyChanged handler replaces it with the sender.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// With this constructor the fields keep their defaults, so _configuration stays null;
        /// Dispose guards against that.
        /// </summary>
        public BatchDropObject()
        {
        }

        public BatchDropObject(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Subscribes so that _configuration follows later configuration changes; Dispose
            // removes the handler.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "batchdropobject";

        /// <summary>
        /// Callers need the "inventory" permission to run this command.
        /// </summary>
        public override IEnumerable<string> Permissions =>
            new[]
            {
                "inventory"
            };

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args, int millisecondsTimeout)
        {
            // Both "attachments" and "type" are required; each missing one throws before any
            // attachment is read.
            if (!args.GetAs("attachments", out CSV attachmentsCSV))
            {
                throw new CommandException(Error.EmptyAttachments);
            }

            if (!args.GetAs("type", out string type))
            {
                throw new CommandException(Error.NoTypeProvided);
            }

            IEnumerable<(OpenMetaverse.Primitives.Primitive primitive, InventoryItem item, AttachmentPoint point)>
                attachments = Grid.Inventory.GetAttachments(_corrade, millisecondsTimeout);

            ConcurrentDictionary<UUID, string> availableAttachments =
                new();
            ConcurrentDictionary<UUID, uint> availablePrimitives =
                new();
            foreach (
                (OpenMetaverse.Primitives.Primitive primitive, InventoryItem item, AttachmentPoint point) attachment in
                attachments)
            {
                // The first occurrence of an item UUID wins and later duplicates are ignored, so
                // the two dictionaries always hold the same keys.
                if (!availableAttachments.ContainsKey(attachment.item.UUID))
                {
                    availableAttachments.TryAdd(attachment.item.UUID, attachment.point.ToString());
                    availablePrimitives.TryAdd(attachment.item.UUID, attachment.primitive.LocalID);
                }
            }

            // Unlike the dictionaries, the lookup keeps every item per point, duplicates included,
            // for slot matching.
            ILookup<AttachmentPoint, InventoryItem> attachmentsLookup = attachments.ToLookup(
                attachment => attachment.point,
                attachment => attachment.item);

            // Deanimation happens only when "deanimate" is present and true.
            if (args.GetAs("deanimate", out bool deanimate) && deanimate)
            {
                await Grid.Helpers.Deanimate(args, _corrade, _cancellationToken);
            }

            foreach (string entity in attachmentsCSV)
            {
                // Rebuilt for each entity, so items from one entry never carry over to the next.
                List<InventoryItem> attachmentItems = [];

                switch (type)
                {
                    case "slot":
                        // Collects slot names that did not match, and each one is yielded back as
                        // a failed entry.
                        List<string> unknownSlots = [];
                        attachmentItems.AddRange(Grid.Helpers.GetInventorySlotItems(_corrade, entity,
                            Constants.Grid.ATTACHMENT_POINTS,
                            attachmentsLookup, unknownSlots, millisecondsTimeout));
                        foreach (string slot in unknownSlots)
                        {
                            yield return slot;
                        }

                        break;

                    case "path":
                        InventoryBase inventoryBase1 =
                            Grid.Inventory.FindInventory(_corrade, entity, '/',
                                '\\', millisecondsTimeout);
                        // A link that cannot be resolved or an item that is not attachable makes
                        // the entity be yielded and skipped.
                        if (!Grid.Inventory.ResolveItemLink(inventoryBase1, _corrade, millisecondsTimeout,
                                out InventoryItem inventoryItem1) || !Grid.Inventory.IsAttachable(inventoryItem1))
                        {
                            yield return entity;
                            break;
                        }

                        attachmentItems.Add(inventoryItem1);
                        break;

                    case "UUID":
                        InventoryBase inventoryBase2 = await Grid.Inventory.GetInventoryBase(_corrade, entity, millisecondsTimeout, _cancellationToken);
                        if (!Grid.Inventory.ResolveItemLink(inventoryBase2, _corrade, millisecondsTimeout,
                                out InventoryItem inventoryItem2) || !Grid.Inventory.IsAttachable(inventoryItem2))
                        {
                            yield return entity;
                            break;
                        }

                        attachmentItems.Add(inventoryItem2);
                        break;

                    // This throws only when the loop reaches it, so an empty attachments list with
                    // a bad type still goes on to the rebake.
                    default:
                        throw new CommandException(Error.UnknownType);
                }

                if (!attachmentItems.Any())
                    continue;

                foreach (InventoryItem item in attachmentItems)
                {
                    // Items that are not currently worn are skipped without any output; this check
                    // also guarantees that availablePrimitives has the key used below.
                    if (!availableAttachments.TryGetValue(item.UUID, out string slot))
                        continue;

                    // OperationCanceledException, ObjectDisposedException and
                    // NullReferenceException from the notification are swallowed, so the drop
                    // still happens.
                    try
                    {
                        await _corrade.NotificationAssemblies.Execute("outfit",
                            new OutfitEventArgs
                            {
                                Action = "detach",
                                Name = item.Name,
                                Description = item.Description,
                                Item = item.UUID,
                                Asset = item.AssetUUID,
                                Entity = item.AssetType,
                                Creator = item.CreatorID,
                                Permissions = item.Permissions,
                                Inventory = item.InventoryType,
                                Slot = slot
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

                    // Drops the worn primitive by its local ID in the current simulator.
                    _corrade.Objects.DropObject(_corrade.Network.CurrentSim,
                        availablePrimitives[item.UUID]);

                    // Yielded once per dropped item, so a slot holding two attachments yields its
                    // entity twice.
                    yield return entity;
                }
            }

            // The rebake runs even when nothing was dropped; if it fails, the exception comes
            // after all results have already been yielded.
            if (!await Services.Rebake(_corrade, millisecondsTimeout, _cancellationToken))
            {
                throw new CommandException(Error.CouldNotRebake);
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Keeps the latest configuration instance sent by the change notification.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
