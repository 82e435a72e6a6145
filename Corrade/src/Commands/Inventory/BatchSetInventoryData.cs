/*
 * Updates a batch of inventory items from one set of CSV field values and streams back the name of
 * each item whose server update succeeded. For each entry in the "item" list, the code resolves
 * the inventory entry and skips anything that is not an item. It then applies the "data" values to
 * the item through the script serializer and requests the update from the server. After a
 * confirmed update, it flags the parent folder's cached node for refresh. The configuration
 * reference is kept current by a PropertyChanged handler, which is removed again on dispose.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Commands.Inventory
{
    public class BatchSetInventoryData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public BatchSetInventoryData()
        {
        }

        public BatchSetInventoryData(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "batchsetinventorydata";

        public override IEnumerable<string> Permissions => ["inventory"];

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args, int millisecondsTimeout)
        {
            // A missing "data" or "item" argument becomes an empty CSV rather than an error, so an
            // empty item list just ends the stream with nothing yielded.
            if (!args.GetAs("data", out CSV data))
            {
                data = [];
            }

            if (!args.GetAs("item", out CSV items))
            {
                items = [];
            }

            // Duplicate entries are each fetched and updated, but reported only once; for items
            // "a,a" both passes update "a" while only the first yields it.
            var itemsProcessed = new HashSet<string>();
            foreach (var item in items)
            {
                // Fetch inventory.
                OpenMetaverse.InventoryBase inventoryBase;
                // Entries that cannot be resolved, or that resolve to a folder or other non-item,
                // are skipped without an error.
                if ((inventoryBase = await Grid.Inventory.GetInventoryBase(_corrade, item, millisecondsTimeout,
                        _cancellationToken)) is not InventoryItem it)
                    continue;

                // Update the item using the data provided by the user.
                it = ScriptSerializer.ObjectFromCSV(it, data);

                // Update the item via the server.
                var itemUpdatedSuccess = new TaskCompletionSource<bool>();
                // TrySetResult keeps a callback that arrives after the timeout from throwing,
                // since the task may already be abandoned by then.
                void InventoryOnItemUpdated(bool state) => itemUpdatedSuccess.TrySetResult(state);
                _corrade.Inventory.RequestUpdateItem(it, InventoryOnItemUpdated);
                // The wait is bounded by the command timeout and cancellation, so a callback that
                // never fires skips the item instead of stalling the rest of the batch.
                if (await Task.WhenAny(itemUpdatedSuccess.Task,
                        Task.Delay(millisecondsTimeout, _cancellationToken)) != itemUpdatedSuccess.Task ||
                    !await itemUpdatedSuccess.Task)
                    continue;

                // Update inventory.
                var parentNode = _corrade.Inventory.Store.GetNodeFor(it.ParentUUID);
                // Request an update for the parent.
                if (parentNode is not null)
                    parentNode.NeedsUpdate = true;

                // Record item if not already passed.
                if (itemsProcessed.Contains(item))
                    continue;

                // Yielding before adding means the consumer sees each item as soon as its update
                // is confirmed; the set only guards later duplicates.
                yield return item;

                itemsProcessed.Add(item);
            }
        }

        /// <summary>
        /// Replaces the stored configuration with the instance that raised the change, so later
        /// reads see the sender's current object.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
