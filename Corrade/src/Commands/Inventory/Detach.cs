/*
 * Implements the "detach" command, which takes a CSV list of attachments given by slot, inventory
 * path or UUID, resolves each entry to inventory items, announces each worn item through the
 * "outfit" notification, detaches it and finally rebakes the avatar. The current attachments are
 * read once, before the loop, and turned into a UUID-to-attachment-point map and a point-keyed
 * lookup that every entry shares. Entries that cannot be resolved, are not attachable or are not
 * currently worn are yielded back to the caller as they were given. The slot branch instead yields
 * the strings its helper collects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Events;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;

namespace Corrade.Commands.Inventory;

public class Detach : Command
{
    private readonly CancellationToken _cancellationToken;

    private readonly Corrade _corrade;
    private readonly Logging.Log _log;
    /// <summary>
    /// Not readonly because the PropertyChanged handler swaps in the sender whenever the
    /// configuration raises a change.
    /// </summary>
    private CorradeConfiguration.CorradeConfiguration _configuration;

    public Detach()
    {
    }

    public Detach(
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
        // Dispose removes this subscription.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // The parameterless constructor leaves the configuration null, so it must be checked
        // before unsubscribing.
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }

    public override string Name => "detach";

    public override IEnumerable<string> Permissions => ["grooming"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        // Both parameters are checked before any grid query, so a missing one fails without side
        // effects.
        if (!args.GetAs("attachments", out CSV csvAttachments))
            throw new CommandException(Error.EmptyAttachments);
        if (!args.GetAs("type", out string type))
            throw new CommandException(Error.NoTypeProvided);
        // Get all attachments.
        var attachments =
            global::Corrade.Grid.Inventory.GetAttachments(_corrade, millisecondsTimeout);

        // Maps each worn item's UUID to the text of its attachment point. If the same UUID shows
        // up under two points, the filter and TryAdd keep only the first point seen.
        var attachmentUUIDToNameMappingDictionary = new ConcurrentDictionary<UUID, string>();
        foreach (var attachment in attachments.Where(attachment =>
                     !attachmentUUIDToNameMappingDictionary.ContainsKey(attachment.Item2.UUID)))
            attachmentUUIDToNameMappingDictionary.TryAdd(attachment.Item2.UUID, attachment.Item3.ToString());

        // Create a lookup table for attachment points.
        var lookUpTable =
            attachments.ToLookup(attachment => attachment.Item3, attachment => attachment.Item2);

        // Deanimate the agent if requested.
        if (args.GetAs("deanimate", out bool deanimate) && deanimate)
            await Grid.Helpers.Deanimate(args, _corrade, _cancellationToken);

        foreach (var value in csvAttachments)
        {
            // Rebuilt for every CSV value, so items from one entry are never detached again for
            // the next.
            var items = new List<InventoryItem>();
            switch (type)
            {
                case "slot":
                    // Filled by the helper during the call and then yielded as-is after the
                    // matching items are collected.
                    var slotItems = new List<string>();
                    items.AddRange(Grid.Helpers.GetInventorySlotItems(_corrade, value,
                        global::Corrade.Constants.Grid.ATTACHMENT_POINTS, lookUpTable, slotItems, millisecondsTimeout));
                    foreach (var slotItem in slotItems)
                        yield return slotItem;

                    break;
                case "path":
                    var pathItem = global::Corrade.Grid.Inventory.FindInventory(_corrade, value, '/', '\\',
                        millisecondsTimeout, null, StringComparison.Ordinal);
                    // Links are followed to their target item. An unresolvable or non-attachable
                    // result yields the input value, and continue skips detaching for that entry.
                    if (!global::Corrade.Grid.Inventory.ResolveItemLink(pathItem, _corrade, millisecondsTimeout,
                            out var resolvedPathItem) || !global::Corrade.Grid.Inventory.IsAttachable(resolvedPathItem))
                    {
                        yield return value;
                        continue;
                    }
                    items.Add(resolvedPathItem);
                    break;
                case "UUID":
                    var item = await global::Corrade.Grid.Inventory.GetInventoryBase(_corrade, value, millisecondsTimeout,
                        _cancellationToken);
                    if (!global::Corrade.Grid.Inventory.ResolveItemLink(item, _corrade, millisecondsTimeout,
                            out var resolvedItem) || !global::Corrade.Grid.Inventory.IsAttachable(resolvedItem))
                    {
                        yield return value;
                        continue;
                    }
                    items.Add(resolvedItem);
                    break;
                default:
                    // Thrown while handling the first value, so a requested deanimate may already
                    // have run.
                    throw new CommandException(Error.UnknownType);
            }

            // An empty result, such as a slot with nothing in it, yields nothing further for this
            // value.
            if (!items.Any()) continue;
            foreach (var item in items)
            {
                // An item missing from the map is not currently worn. It is reported back and
                // skipped, and a worn item's point text becomes the notification's Slot.
                if (!attachmentUUIDToNameMappingDictionary.TryGetValue(item.UUID,
                        out var hashedAttachmentUUID))
                {
                    yield return value;
                    continue;
                }
                // Cancellation, disposal and null-reference failures in the notification are
                // swallowed, so the detach below still runs.
                try
                {
                    await _corrade.NotificationAssemblies.Execute(
                        "outfit",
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
                            Slot = hashedAttachmentUUID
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

                // Detachment happens only after the notification has been attempted, one item at a
                // time.
                await global::Corrade.Grid.Inventory.Detach(_corrade, item, millisecondsTimeout,
                    _cancellationToken);
            }
        }

        // Runs once after all values, even when nothing was detached. A failure throws after the
        // unresolved values have already been yielded.
        if (!await global::Corrade.Grid.Services.Rebake(_corrade, millisecondsTimeout,
                _cancellationToken))
            throw new CommandException(Error.CouldNotRebake);
    }
}
