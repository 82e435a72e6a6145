/*
 * Answers the RLV getpathnew query by chatting, on the channel given in the rule's parameter, the
 * paths inside the #RLV inventory folder of items the agent has on. Manifest first locates the
 * #RLV folder under the inventory root. It then gathers candidate items, either from the rule's
 * option through GetOptionPath or, with no option, from the sender's attachments through
 * GetInventoryPath. Each candidate becomes a path relative to that folder, paths with a
 * dot-prefixed segment are dropped, and the rest are joined with commas. Each early exit replies
 * with an empty message instead of staying silent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Grid;
using Corrade.Logging;
using CorradeConfiguration;
using Corrade.Structures;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.RLV.Inventory
{
    public class GetPathNew : Behaviour
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetPathNew()
        {
        }

        public GetPathNew
        (
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken
        ) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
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

        public override string Name
        {
            get { return "getpathnew"; }
        }

        public override BehaviourCategory Category
        {
            get { return BehaviourCategory.Inventory; }
        }

        public override async Task Manifest(string message, RLVRule rule, UUID senderID)
        {
            // Bail if parameter is not numerical or less than 1.
            if (!int.TryParse(rule.Param, NumberStyles.Integer, Utils.EnUsCulture, out var channel) || channel < 1)
            {
                return;
            }


            // The folder name is matched with ordinal, case-sensitive comparison and '/' as
            // separator, searching from the root folder of the local inventory store.
            var currentOutfitFolder = global::Corrade.Grid.Inventory.FindInventory
            (
                _corrade,
                "#RLV",
                '/',
                null,
                Constants.Corrade.servicesTimeout,
                _corrade.Inventory.Store.RootFolder,
                StringComparison.Ordinal
            );

            // A missing #RLV folder, or a match that is an item rather than a folder, gives an
            // empty reply.
            if (!(currentOutfitFolder is InventoryFolder RLVFolder))
            {
                _corrade.Self.Chat(string.Empty, channel, ChatType.Normal);
                return;
            }


            var outfitComponentList = new List<InventoryBase>();

            if (!string.IsNullOrEmpty(rule.Option))
            {
                // GetOptionPath is a lazy iterator, so its grid lookups only run as this loop
                // enumerates it; the same holds for GetInventoryPath below.
                foreach (var inventoryBase in GetOptionPath(_corrade, rule, RLVFolder))
                {
                    outfitComponentList.Add(inventoryBase);
                }
            }
            else
            {
                foreach (var inventoryBase in GetInventoryPath(_corrade, senderID))
                {
                    outfitComponentList.Add(inventoryBase);
                }
            }

            if (outfitComponentList.Count == 0)
            {
                _corrade.Self.Chat(string.Empty, channel, ChatType.Normal);
                return;
            }

            var pathList = new List<string>();
            foreach (var inventoryBase in outfitComponentList)
            {
                // Paths are built relative to the #RLV folder with '/' between segments and '\\'
                // passed as the second character argument; an empty result means no usable path,
                // and the item is skipped.
                var path = global::Corrade.Grid.Inventory.GetInventoryPath(inventoryBase, _corrade,
                    RLVFolder, '/', '\\');
                if (string.IsNullOrEmpty(path)) continue;
                // Any segment starting with a dot excludes the whole path; for example,
                // "Hats/.private/Cap" is dropped while "Hats/Red" is kept.
                if (path.Split(new[] {'/'}, StringSplitOptions.None).Any(pathPart =>
                    pathPart.StartsWith(".")))
                {
                    continue;
                }

                pathList.Add(path);
            }

            if (pathList.Count == 0)
            {
                _corrade.Self.Chat(string.Empty, channel, ChatType.Normal);
                return;
            }


            // Paths are joined with ','. For example,
            // "Hats/Red" and "Shoes" give "Hats/Red,Shoes".
            _corrade.Self.Chat(string.Join(",", pathList), channel, ChatType.Normal);
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        /// <summary>
        /// Yields the inventory items behind attachments whose object ID equals the sender's ID.
        /// For each match, the cached store entry is yielded when present, and the item fetched
        /// from the grid for the agent is yielded in every case.
        /// </summary>
        private static IEnumerable<InventoryBase> GetInventoryPath
        (
            Corrade corrade,
            UUID senderID
        )
        {
            foreach (var (attachment, attachedItem, attachmentPoint) in
                     global::Corrade.Grid.Inventory.GetAttachments(corrade, Constants.Corrade.servicesTimeout))
            {
                if (attachment.ID != senderID)
                {
                    continue;
                }

                if (corrade.Inventory.Store.Contains(attachedItem.UUID))
                {
                    yield return corrade.Inventory.Store[attachedItem.UUID];
                }

                var attachedItemData = corrade.Inventory.FetchItem(
                    attachedItem.UUID,
                    corrade.Self.AgentID,
                    Constants.Corrade.servicesTimeout);

                yield return attachedItemData;
            }
        }

        /// <summary>
        /// Resolves the option in a fixed order: a UUID, then an attachment point name, then a
        /// wearable type name; an option matching none of these yields nothing.
        /// </summary>
        private static IEnumerable<InventoryBase> GetOptionPath
        (
            Corrade corrade,
            RLVRule rule,
            InventoryFolder RLVFolder
        )
        {
            // A UUID option is compared against attached object IDs and against worn wearable item
            // UUIDs, and both lists are scanned in full; the yield break stops a parsed UUID from
            // also being tried as a name.
            if (UUID.TryParse(rule.Option, out var itemUUID))
            {
                foreach (var (attachment, attachmentInventoryItem, _) in
                         global::Corrade.Grid.Inventory.GetAttachments(corrade, Constants.Corrade.servicesTimeout))
                {
                    if (attachment.ID != itemUUID)
                    {
                        continue;
                    }

                    yield return attachmentInventoryItem;
                }

                foreach (var wearable in global::Corrade.Grid.Inventory.GetWearables(corrade, Constants.Corrade.servicesTimeout))
                {
                    if (wearable.UUID != itemUUID)
                    {
                        continue;
                    }

                    yield return wearable;
                }

                yield break;
            }

            // An attachment point name yields the item of every attachment at that point, with the
            // cached entry first when present and then the fetched copy.
            if (Constants.RLV.RLVAttachmentsByName.TryGetValue(rule.Option, out var RLVattachment))
            {
                foreach (var (_, attachmentInventoryItem, attachmentPoint) in
                         global::Corrade.Grid.Inventory.GetAttachments(corrade, Constants.Corrade.servicesTimeout))
                {
                    if (attachmentPoint != RLVattachment.AttachmentPoint)
                    {
                        continue;
                    }

                    if (corrade.Inventory.Store.Contains(attachmentInventoryItem.UUID))
                    {
                        yield return corrade.Inventory.Store[attachmentInventoryItem.UUID];
                    }

                    var attachedItemData = corrade.Inventory.FetchItem(
                        attachmentInventoryItem.UUID,
                        corrade.Self.AgentID,
                        Constants.Corrade.servicesTimeout);

                    yield return attachedItemData;
                }

                yield break;
            }

            if (!Constants.RLV.RLVWearablesByName.TryGetValue(rule.Option, out var RLVWearable))
            {
                yield break;
            }

            // A wearable type name searches the whole #RLV tree recursively, so it returns every
            // wearable of that type stored there, without checking whether it is worn.
            foreach (var item in global::Corrade.Grid.Inventory.GetInventoryRecursive(corrade, RLVFolder.UUID,
                         Constants.Corrade.servicesTimeout))
            {
                if (!(item is InventoryWearable wearable))
                {
                    continue;
                }

                if (wearable.WearableType != RLVWearable.WearableType)
                {
                    continue;
                }

                yield return wearable;
            }
        }
    }
}
