/*
 * Finds a primitive by name within a range, checks that its region is one of the client's
 * connected simulators, then reads the primitive's task inventory and asks for one script, or
 * every script, to be started or stopped. Execution yields null to the caller before the search
 * and again before the inventory work. The configuration reference is kept current through a
 * PropertyChanged handler that is detached on dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Group = CorradeConfiguration.Group;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Packets;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;
using Parallel = System.Threading.Tasks.Parallel;
using Primitive = OpenMetaverse.Primitives.Primitive;

namespace Corrade.Commands.Scripts
{
    /// <summary>
    /// Command that switches the running state of scripts inside an in-world object.
    /// </summary>
    public class SetScriptRunning : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        /// <summary>
        /// Not readonly because the change handler swaps in the sender on every property change.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public SetScriptRunning()
        {
        }

        public SetScriptRunning(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log, CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Subscribed only in this constructor, so an instance built with the parameterless
            // constructor has no handler to detach.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The null check covers instances built without a configuration, which never
            // subscribed.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;

            base.Dispose(disposing);
        }

        public override string Name => "setscriptrunning";

        public override IEnumerable<string> Permissions => new[] { "interact" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            if (!args.GetAs("all", out bool all))
                all = false;

            // Without a range, the search reaches as far as the camera's far distance.
            if (!args.GetAs("range", out float range))
                range = _corrade.Self.Movement.Camera.Far;

            if (!args.GetAs("item", out string itemName))
                throw new CommandException(Error.NoItemSpecified);

            yield return null;

            // The returned primitive is used only when success is true.
            var (success, primitive) = await Grid.Services.FindPrimitive(_corrade, itemName, range, millisecondsTimeout,
                _cancellationToken);
            if (!success)
                throw new CommandException(Error.PrimitiveNotFound);

            // The simulator is needed only to confirm that the primitive's region is connected; it
            // is not used afterwards.
            var simulator = _corrade.Network.Simulators.FirstOrDefault(o => o.Handle.Equals(primitive.RegionHandle));
            if (simulator == null)
                throw new CommandException(Error.RegionNotFound);

            // "all" defaults to false, so the single-script path needs an "entity" argument while
            // the all-scripts path ignores it.
            if (all)
            {
                yield return null;
                await SetAllScriptsRunning(args, primitive, millisecondsTimeout);
            }
            else
            {
                yield return null;
                await SetSingleScriptRunning(args, primitive, millisecondsTimeout);
            }
        }

        private void Configuration_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        private async Task SetSingleScriptRunning(ScriptInput args, Primitive primitive, int millisecondsTimeout)
        {
            if (!args.GetAs("entity", out string entity))
                throw new CommandException(Error.UnknownEntity);

            // A null task inventory is reported as an error rather than treated as empty.
            var itemsToStart = _corrade.Inventory.GetTaskInventory(primitive.ID, primitive.LocalID, millisecondsTimeout) ??
                               throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved);

            // A value that parses as a UUID is matched only against item UUIDs; otherwise the name
            // match is ordinal and case-sensitive, so "Door" does not find "door".
            var inventoryBase = !UUID.TryParse(entity, out var entityUUID)
                ? itemsToStart.FirstOrDefault(item => string.Equals(item.Name, entity, StringComparison.Ordinal))
                : itemsToStart.FirstOrDefault(item => item.UUID == entityUUID);

            // Entries that are not inventory items fail here before the script type check.
            if (inventoryBase == null || inventoryBase is not InventoryItem inventoryItem)
                throw new CommandException(Error.UnknownInventoryType);

            // Both source and compiled script assets are accepted.
            if (!inventoryItem.AssetType.Equals(AssetType.LSLText) &&
                !inventoryItem.AssetType.Equals(AssetType.LSLBytecode))
                throw new CommandException(Error.ItemIsNotAScript);

            // The result of GetAs is ignored, so a missing action leaves action null and ends in
            // the UnknownAction branch.
            args.GetAs("action", out string action);

            switch (action)
            {
                case "start":
                {
                    // The request is sent without waiting for any reply, so success here means
                    // only that it was issued.
                    _corrade.Inventory.RequestSetScriptRunning(primitive.ID, inventoryItem.UUID, true);                                        
                    break;
                }
                case "stop":
                {
                    _corrade.Inventory.RequestSetScriptRunning(primitive.ID, inventoryItem.UUID, false);                    
                    break;
                }
                default:
                    throw new CommandException(Error.UnknownAction);
            }
        }

        /// <summary>
        /// Applies the same action to every script item in the primitive's task inventory.
        /// </summary>
        private async Task SetAllScriptsRunning(ScriptInput args, Primitive primitive, int millisecondsTimeout)
        {
            var itemsToStart =
                _corrade.Inventory.GetTaskInventory(primitive.ID, primitive.LocalID, millisecondsTimeout) ??
                throw new CommandException(Error.TaskInventoryCouldNotBeRetrieved);

            // The action is read once, since reading takes it out of the input; an unknown action
            // throws only once a script item is reached, so an object with no scripts finishes
            // without error.
            args.GetAs("action", out string action);

            foreach (var item in itemsToStart)
            {
                // Only InventoryLSL entries are acted on; all other items are skipped.
                if (item is not InventoryLSL inventoryLSL)
                    continue;

                switch (action)
                {
                    case "start":
                    {
                        _corrade.Inventory.RequestSetScriptRunning(primitive.ID, inventoryLSL.UUID, true);                        
                        break;
                    }
                    case "stop":
                    {
                        _corrade.Inventory.RequestSetScriptRunning(primitive.ID, inventoryLSL.UUID, false);                        
                        break;
                    }
                    default:
                        // Because the action is the same on every pass, an unknown action throws
                        // at the first script, before any request has been sent.
                        throw new CommandException(Error.UnknownAction);
                }
            }
        }
    }
}
