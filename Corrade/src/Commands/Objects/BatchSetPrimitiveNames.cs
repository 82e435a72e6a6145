/*
 * Renames many in-world primitives at once from a CSV of pairs, each giving a primitive to find
 * and its new name. Each primitive is looked up within a range, which defaults to the camera's far
 * distance. A pair is dropped if its primitive or region can't be resolved, or if its name is too
 * long on Second Life. The remaining renames are grouped by simulator so each region gets one
 * SetNames request. The command then yields each distinct key that was queued.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using CorradeConfiguration;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade.Commands.Objects
{
    public class BatchSetPrimitiveNames : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public BatchSetPrimitiveNames()
        {
        }

        public BatchSetPrimitiveNames(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The configuration's event keeps a reference to this handler, so Dispose must
            // unsubscribe or the configuration keeps the command alive.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "batchsetprimitivenames";
        public override IEnumerable<string> Permissions => ["interact"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            // A missing "item" gives an empty CSV, so nothing is renamed and nothing is yielded.
            if (!args.GetAs("item", out CSV items))
            {
                items = new CSV();
            }

            if (!args.GetAs("range", out float range))
            {
                range = _corrade.Self.Movement.Camera.Far;
            }

            var primitiveNames = new HashSet<string>();
            var primitives = new List<(Primitive, Simulator, string)>();
            // Each pair's key is the primitive to look up and its value is the name to give it.
            foreach (var item in items.ToKeyValue())
            {
                Primitive primitive;

                // Every path ends in break, so this loop runs once per item, and each early break
                // drops only that item and moves on to the next.
                while (true)
                {
                    (bool result, Primitive primitive) findPrimitiveResult =
                        await _corrade.FindPrimitive(item.Key, range, millisecondsTimeout, _cancellationToken);
                    if (!findPrimitiveResult.result)
                    {
                        break;
                    }

                    primitive = findPrimitiveResult.primitive;

                    // On Second Life a 64-character name drops the item, while a 63-character name
                    // passes.
                    if (Grid.Helpers.IsSecondLife(_corrade) && item.Value.Length > 63)
                    {
                        break;
                    }

                    // SetNames is sent per simulator, so a primitive whose region handle matches
                    // no connected simulator can't be renamed.
                    var simulator = _corrade.Network.Simulators.FirstOrDefault(sim =>
                        sim.Handle.Equals(primitive.RegionHandle));

                    if (simulator == null)
                    {
                        break;
                    }

                    primitives.Add((primitive, simulator, item.Value));

                    // A key listed twice queues two renames but is reported once.
                    if (!primitiveNames.Contains(item.Key))
                    {
                        primitiveNames.Add(item.Key);
                    }

                    break;
                }
            }

            // Both Selects walk the same list in order, so the i-th local ID gets the i-th name.
            foreach (var simulator in primitives.GroupBy(o => o.Item2).ToDictionary(o => o.Key, o => o.ToList()))
            {
                _corrade.Objects.SetNames(simulator.Key, simulator.Value.Select(o => o.Item1.LocalID).ToArray(),
                    simulator.Value.Select(o => o.Item3).ToArray());
            }

            // Only found and accepted keys are yielded, and HashSet order need not match input
            // order.
            foreach (var item in primitiveNames)
            {
                yield return item;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender is cast without a check, so any other sender type throws here.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
