/*
 * Sets descriptions on a batch of primitives. Each item and description pair from the "item" CSV
 * is resolved to a primitive within a range, filtered, and grouped by simulator, so each region
 * gets one SetDescriptions call. Identifiers are streamed back as they are accepted, before any
 * description is sent. The configuration field is kept current through a PropertyChanged
 * subscription made in the constructor and removed on disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade.Commands.Objects
{
    /// <summary>
    /// Command to set the object descriptions.
    /// </summary>
    public class BatchSetPrimitiveDescriptions : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public BatchSetPrimitiveDescriptions()
        {
            
        }

        public BatchSetPrimitiveDescriptions(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The handler replaces _configuration with the sender, so later reads see the newest
            // configuration; Dispose removes the subscription again.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "batchsetprimitivedescriptions";

        public override IEnumerable<string> Permissions => new[] {"interact"};

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args, int millisecondsTimeout)
        {
            // A missing item argument gives an empty CSV, so the command returns nothing and sends
            // no updates.
            if (!args.GetAs("item", out CSV items))
                items = new CSV();

            // Without a range, the search reaches as far as the camera's far distance.
            if (!args.GetAs("range", out float range))
                range = _corrade.Self.Movement.Camera.Far;

            var processedItems = new HashSet<string>();
            var primitives     = new List<(Primitive Primitive, Simulator Simulator, string Description)>();

            foreach (var (itemIdentifier, description) in items.ToKeyValue())
            {
                var (success, primitive) = await Grid.Services.FindPrimitive(_corrade, itemIdentifier, range,
                    millisecondsTimeout, _cancellationToken);
                if (!success) continue;

                // On Second Life, descriptions longer than 127 characters are dropped without any
                // identifier being returned.
                if (Grid.Helpers.IsSecondLife(_corrade) && description.Length > 127) continue;

                // The primitive's region must be one of the connected simulators, or the item is
                // skipped.
                var simulator = _corrade.Network.Simulators.FirstOrDefault(sim => sim.Handle == primitive.RegionHandle);
                if (simulator is null) continue;

                primitives.Add((primitive, simulator, description));
                // A repeated identifier is still queued with its description, but it is reported
                // back only once.
                if (processedItems.Contains(itemIdentifier))
                    continue;

                yield return itemIdentifier;
                processedItems.Add(itemIdentifier);
            }

            // Grouping by simulator sends one batch per region, with local IDs and descriptions
            // kept in matching order.
            foreach (var o in primitives.GroupBy(o => o.Simulator)
                                        .ToDictionary(o => o.Key, o => o.ToList()))
            {
                var (simulator, primitive) = o;
                _corrade.Objects.SetDescriptions(simulator, primitive.Select(o => o.Primitive.LocalID).ToArray(),
                    primitive.Select(o => o.Description).ToArray());
            }
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
