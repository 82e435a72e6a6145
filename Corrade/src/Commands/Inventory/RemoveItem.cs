/*
 * Implements the "removeitem" command. It resolves the "item" argument to an inventory node and
 * deletes it, then flags the affected folder node in the local inventory store for refresh. A
 * folder is emptied through RemovePath, which walks its subtree with an explicit stack. Any other
 * node is deleted directly. Each deletion goes through the AIS client when it reports itself
 * available, and otherwise through the inventory manager's RemoveItem call. On the AIS path, the
 * local store node is removed only inside the success callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using Corrade.Extensions;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;
using InventoryItem = OpenMetaverse.InventoryItem;
using Logger = Corrade.Logging.Log;

namespace Corrade.Commands.Inventory
{
    public class RemoveItem : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logger _log;

        public RemoveItem()
        {
        }

        public RemoveItem(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Logger log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Subscribing here keeps _configuration pointing at the latest configuration object,
            // and Dispose removes the handler so the command does not stay attached to the
            // configuration's event.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "removeitem";

        public override IEnumerable<string> Permissions => new[] { "inventory" };

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Replaces the cached configuration with the sender whenever any property changes,
        /// whichever property it was.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            // The command fails with InventoryItemNotFound when the "item" argument cannot be
            // resolved within the timeout; the second out value is discarded.
            if (!args.GetAs(_corrade, "item", millisecondsTimeout, out InventoryBase inventoryBase, out bool _))
            {
                throw new CommandException(Error.InventoryItemNotFound);
            }

            // Chooses the store node to flag for refresh, which is normally the item's parent. A
            // parentless node that is the root or library folder flags itself, and any other
            // parentless node leaves this at UUID.Zero.
            var itemToSearch = UUID.Zero;

            if (inventoryBase.ParentUUID == UUID.Zero)
            {
                if (inventoryBase.UUID == _corrade.Inventory.Store.RootFolder.UUID)
                {
                    itemToSearch = _corrade.Inventory.Store.RootFolder.UUID;
                }
                else if (inventoryBase.UUID == _corrade.Inventory.Store.LibraryFolder.UUID)
                {
                    itemToSearch = _corrade.Inventory.Store.LibraryFolder.UUID;
                }
            }
            else
            {
                itemToSearch = inventoryBase.ParentUUID;
            }

            switch (inventoryBase)
            {
                // If we received a folder, recursively remove all content.
                case InventoryFolder inventoryFolder:
                    await RemovePath(group, args, inventoryFolder, millisecondsTimeout);
                    break;
                // Otherwise remove the singular item.
                default:
                    if (!_corrade.AisClient.IsAvailable)
                    {
                        _corrade.Inventory.RemoveItem(inventoryBase.UUID);
                    }
                    else
                    {
                        // On AIS, a failed deletion raises CouldNotDeleteInventoryItem from inside
                        // the callback, and the local store node is removed only after a success.
                        await _corrade.AisClient.RemoveItem(inventoryBase.UUID,
                            (success, _) =>
                            {
                                if (!success)
                                {
                                    throw new CommandException(Error.CouldNotDeleteInventoryItem);
                                }

                                _corrade.Inventory.Store.RemoveNodeFor(inventoryBase);
                            }).ConfigureAwait(false);
                    }

                    break;
            }

            // Update inventory node.
            var node = _corrade.Inventory.Store.GetNodeFor(itemToSearch);
            // Flagging is skipped when the store returns no node for the chosen UUID.
            if (node != null)
            {
                node.NeedsUpdate = true;
            }

            // The command yields no output values; finishing without an exception is its success
            // signal.
            yield break;
        }

        /// <summary>
        /// Depth-first walk: each popped folder's contents are read from the local store,
        /// subfolders are pushed for later visits, and every other node is deleted. Unlike the
        /// single-item path, a failed AIS deletion here raises nothing. The node simply stays in
        /// the store and the walk continues with the next node.
        /// </summary>
        private async Task RemovePath(CorradeConfiguration.Group group, ScriptInput args, InventoryFolder root,
            int millisecondsTimeout)
        {
            var stack = new Stack<InventoryFolder>();

            stack.Push(root);

            while (stack.Count > 0)
            {
                // Fetch the folder.
                var invFolder = stack.Pop();

                // next look at the folder's items and add folders to the search
                foreach (var node in _corrade.Inventory.Store.GetContents(invFolder))
                {
                    switch (node)
                    {
                        case InventoryFolder folder:
                            stack.Push(folder);
                            continue;
                        default:
                            // Availability is checked again for each item, so one walk can mix AIS
                            // and manager deletions if availability changes partway through.
                            if (!_corrade.AisClient.IsAvailable)
                            {
                                _corrade.Inventory.RemoveItem(node.UUID);
                            }
                            else
                            {
                                await _corrade.AisClient.RemoveItem(node.UUID,
                                    (success, _) =>
                                    {
                                        if (success)
                                        {
                                            // Remove the inventory base from the inventory store.
                                            _corrade.Inventory.Store.RemoveNodeFor(node);
                                        }
                                    }).ConfigureAwait(false);
                            }
                            break;
                    }
                }
            }
        }
    }
}
