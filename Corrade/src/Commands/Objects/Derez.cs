/*
 * Takes an in-world object into inventory on behalf of a group. ExecuteCommand reads the search
 * range, the destination folder, the derez type and the required item, then locates the primitive
 * and sends a derez request for it. The target folder's inventory node is then flagged as stale.
 * The handler for configuration changes swaps in the updated configuration, and Dispose detaches
 * that handler.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;
using ThreadState = System.Threading.ThreadState;

namespace Corrade.Commands.Objects
{
    /// <summary>
    /// Command to take an in-world object into inventory.
    /// </summary>
    public class Derez : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        /// <summary>
        /// Not readonly, because the change handler replaces it with the sender.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// Parameterless constructor
        /// </summary>
        public Derez() {
        }

        /// <summary>
        /// Constructor with dependency injection
        /// </summary>
        public Derez(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken) {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Dispose removes this subscription so the configuration does not keep the command
            // alive.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing) {
            // The parameterless constructor leaves the configuration null, so the handler is only
            // detached when one was set.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;

            base.Dispose(disposing);
        }

        public override string Name => "derez";
        public override IEnumerable<string> Permissions => new string[] { "inventory" };

        /// <summary>
        /// Produces no output lines; the request is sent without waiting for the server to confirm
        /// it.
        /// </summary>
        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout) {
            float range;
            if (!args.GetAs("range", out range))
                range = _corrade.Self.Movement.Camera.Far;
            var inventoryFolder = _corrade.Inventory.FindFolderForType(AssetType.Object);
            // A folder argument that resolves overrides the default objects folder.
            if (args.GetAs(_corrade, "folder", millisecondsTimeout, out InventoryFolder folder, out _))
                inventoryFolder = folder.UUID;
            DeRezDestination destination;
            if (!args.GetAs("type", out destination))
                destination = DeRezDestination.AgentInventoryTake;
            string item;
            if (!args.GetAs("item", out item))
                throw new CommandException(Error.NoItemSpecified);
            (bool IsValid, Primitive Item) localTarget;
            localTarget = await _corrade.FindPrimitive(item, range, millisecondsTimeout, _cancellationToken);
            if (!localTarget.IsValid)
                throw new CommandException(Error.PrimitiveNotFound);
            // A fresh random UUID serves as the transaction ID for this request.
            _corrade.Inventory.RequestDeRezToInventory(localTarget.Item.LocalID, destination, inventoryFolder, UUID.Random());
            var node = _corrade.Inventory.Store.GetNodeFor(inventoryFolder);
            // Flags the cached folder as stale so that later reads refresh it to include the new
            // item.
            if (node != null)
                node.NeedsUpdate = true;
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

    }
}
