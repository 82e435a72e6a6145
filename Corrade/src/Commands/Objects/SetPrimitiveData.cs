/*
 * Two script commands that find a primitive in range by name or UUID and overwrite some of its
 * state with values from a CSV. One edits an item in the primitive's task inventory, the other
 * edits its light settings. Each command resolves the primitive through Services.FindPrimitive and
 * merges the CSV over the existing object with ObjectFromCSV. It then sends the merged object back
 * to the grid and yields no output. Both classes keep their configuration reference current
 * through PropertyChanged and unsubscribe on dispose.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Primitives;

#endregion

namespace Corrade.Commands.Objects
{
    public class SetPrimitiveInventoryData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public SetPrimitiveInventoryData()
        {
        }

        public SetPrimitiveInventoryData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Log log, CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // This subscription is removed only in Dispose, so an instance that is never disposed
            // stays referenced by the configuration.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "setprimitiveinventorydata";
        public override IEnumerable<string> Permissions => new[] { "interact" };

        protected override async IAsyncEnumerable<string> ExecuteCommand([NotNull] CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // Without a "data" argument an empty CSV is merged, leaving only what ObjectFromCSV
            // does with no pairs.
            if (!args.GetAs("data", out CSV data)) data = new CSV();
            // The default search radius is the avatar camera's far distance.
            if (!args.GetAs("range", out float range)) range = _corrade.Self.Movement.Camera.Far;
            if (!args.GetAs("item", out string item))
                throw new CommandException(Error.NoItemSpecified);
            var (success, primitive) = await Services.FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken);
            if (!success)
                throw new CommandException(Error.PrimitiveNotFound);

            // "entity" names the task inventory item, either by UUID or by its exact name.
            if (!args.GetAs("entity", out string entity))
                throw new CommandException(Error.UnknownEntity);

            // A null result from GetTaskInventory, for example after the timeout, becomes
            // TaskInventoryCouldNotBeRetrieved.
            List<InventoryBase> taskInventory =
                _corrade.Inventory.GetTaskInventory(primitive.ID, primitive.LocalID, millisecondsTimeout) ??
                throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved);

            // The first entry whose UUID or ordinal, case-sensitive name matches is taken, so
            // among duplicate names the earliest wins. If that first match is not an
            // InventoryItem, such as a folder, the command fails even when a later entry would
            // match.
            if (!(taskInventory.FirstOrDefault(inventory => (UUID.TryParse(entity, out UUID entityUUID) && inventory.UUID == entityUUID) || string.Equals(
                    inventory.Name, entity,
                    StringComparison.Ordinal)) is InventoryItem inventoryItem))
                throw new CommandException(Error.InventoryItemNotFound);

            // The CSV fields are overlaid onto the item found, so fields absent from the CSV keep
            // their current values.
            inventoryItem = inventoryItem.ObjectFromCSV(data);
            // The update is addressed by the primitive's LocalID, not its UUID.
            _corrade.Inventory.UpdateTaskInventory(primitive.LocalID, inventoryItem);
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender replaces the stored configuration, so later reads see the object that
            // raised the change.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }


        #region IDisposable Support

        protected override void Dispose(bool disposing)
        {
            // The null check guards the unsubscribe for instances built with the parameterless
            // constructor, which never set _configuration.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        #endregion
    }

    public class SetPrimitiveLightData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public SetPrimitiveLightData()
        {
        }

        public SetPrimitiveLightData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Log log, CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "setprimitivelightdata";
        public override IEnumerable<string> Permissions => new[] { "interact" };

        protected override async IAsyncEnumerable<string> ExecuteCommand([NotNull] CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            if (!args.GetAs("range", out float range)) range = _corrade.Self.Movement.Camera.Far;
            if (!args.GetAs("item", out string item))
                throw new CommandException(Error.NoItemSpecified);
            var (success, primitive) = await Services.FindPrimitive(_corrade, item, range, millisecondsTimeout, _cancellationToken);
            if (!success)
                throw new CommandException(Error.PrimitiveNotFound);

            // SetLight needs the simulator that hosts the primitive, so it is matched by region
            // handle among the connected simulators.
            Simulator sim =
                _corrade.Network.Simulators.FirstOrDefault(o => o.Handle.Equals(primitive.RegionHandle)) ??
                throw new CommandException(Error.RegionNotFound);

            // Parse input data.
            if (!args.GetAs("data", out CSV data)) data = new CSV();

            // Reset to default, if the primitive light is not set.
            if (primitive.Light == null)
                primitive.Light = new Primitive.LightData();
            // Update the primitive's light setting from the parsed input.
            primitive.Light = primitive.Light.ObjectFromCSV(data);

            // The whole merged light block is sent, including fields the CSV did not change.
            _corrade.Objects.SetLight(sim, primitive.LocalID, primitive.Light);
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }


        #region IDisposable Support

        /// <summary>
        /// This mirrors the inventory command's Dispose, detaching the handler before base
        /// disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        #endregion
    }
}
