/*
 * Attaches inventory items to avatar attachment points from a CSV of point and item pairs. It
 * reads what is already worn so that, on Second Life, it can check the request against a limit of
 * 38 attachments. It can then deanimate, and for each item it can resolve it attaches the item and
 * raises an outfit notification. Items listed under unknown points, or that cannot be resolved as
 * attachable, are yielded back to the caller. A single rebake runs after all attach calls. A
 * PropertyChanged subscription made in the constructor and removed in Dispose keeps the
 * configuration reference current.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Constants;
using Corrade.Events;
using Corrade.Logging;
using Corrade.Notifications;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;

namespace Corrade.Commands.Inventory
{
    public class Attach : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        /// <summary>
        /// Not readonly because Configuration_PropertyChanged replaces it with the sender of each
        /// change.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public Attach()
        {
        }

        public Attach(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The null check lets an instance built with the parameterless constructor be
            // disposed, since that constructor never sets this field or subscribes.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        public override string Name => "attach";

        public override IEnumerable<string> Permissions => new[] { "grooming" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            if (!args.GetAs("attachments", out CSV data))
            {
                throw new CommandException(Error.EmptyAttachments);
            }
            // Groups the pairs by point name, so several items for one point share a key. Count on
            // this lookup counts distinct point names, not items.
            var attachments =
                data.ToKeyValue().ToLookup(attachment => attachment.Key,
                    attachment => attachment.Value);
            if (!args.GetAs("replace", out bool replace))
            {
                // Replacing is the default when the argument cannot be read as a boolean.
                replace = true;
            }
            // Keyed by inventory item UUID, so an item reported more than once is counted once in
            // the limit check.
            ConcurrentDictionary<UUID, string> collection = new();
            foreach ((Primitive primitive, InventoryItem inventoryItem, AttachmentPoint point) in Grid.Inventory.GetAttachments(_corrade, millisecondsTimeout))
            {
                if (collection.ContainsKey(inventoryItem.UUID))
                {
                    continue;
                }
                // Add the attachment object.
                collection.TryAdd(inventoryItem.UUID, point.ToString());
            }
            if (Grid.Helpers.IsSecondLife(_corrade))
            {
                if (replace)
                {
                    // When replacing, requested names that match an AttachmentPoint member are
                    // subtracted from the total. For example, with 30 worn items and request keys
                    // Chest, Skull and one unknown name, the total is 30 + 3 - 2 = 31, which
                    // passes.
                    if (collection.Count + attachments.Count - typeof(AttachmentPoint).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).Count(point => attachments.Contains(point.Name)) > 38)
                    {
                        throw new CommandException(Error.AttachmentsWouldExceedMaximumAttachmentLimit);
                    }
                }
                else if ((attachments.Count + collection.Count) > 38)
                {
                    throw new CommandException(Error.AttachmentsWouldExceedMaximumAttachmentLimit);
                }
            }
            // Deanimate if requested.
            if (args.GetAs("deanimate", out bool deanimate) && deanimate)
            {
                await Grid.Helpers.Deanimate(args, _corrade, _cancellationToken);
            }
            foreach (var slot in attachments)
            {
                // Return the items of anything that is not a valid attachment point.
                if (!Constants.Grid.ATTACHMENT_POINTS.ContainsKey(slot.Key))
                {
                    foreach (var attachment in attachments[slot.Key])
                    {
                        yield return attachment;
                    }
                    continue;
                }
                foreach (var attachment in attachments[slot.Key])
                {
                    // Get the item.
                    var inventoryBase = await Grid.Inventory.GetInventoryBase(_corrade, attachment, millisecondsTimeout,
                        _cancellationToken);
                    // If the inventory item could not be found or is not attachable, skip over to the next one.
                    if (!(inventoryBase is InventoryItem inventoryItem) || !Grid.Inventory.IsAttachable(inventoryBase))
                    {
                        yield return attachment;
                        continue;
                    }
                    await Grid.Inventory.Attach(_corrade, inventoryItem, Constants.Grid.ATTACHMENT_POINTS[slot.Key], replace, millisecondsTimeout, _cancellationToken);
                    try
                    {
                        await _corrade.NotificationAssemblies.Execute("outfit",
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
                                Slot = Constants.Grid.ATTACHMENT_POINTS[slot.Key].ToString(),
                                Replace = replace
                            });
                    }
                    catch (Exception ex) when (ex is OperationCanceledException
                                                 or ObjectDisposedException or NullReferenceException)
                    {
                        // Ignore these exceptions.
                    }
                }
            }
            // The rebake runs once after the loop. A failure throws after any skipped items have
            // already been yielded.
            if (!await Grid.Services.Rebake(_corrade, millisecondsTimeout, _cancellationToken))
            {
                throw new CommandException(Error.CouldNotRebake);
            }
        }
        
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Later uses see the configuration instance that raised the change.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
