/*
 * Moves a batch of in-world primitives: pairs of object id and position are read from the item
 * argument, each id is resolved to a primitive within a search range, and the accepted pairs are
 * gathered per primitive before any move is sent. Each accepted id is streamed back as soon as its
 * pair is accepted, so the caller receives ids before any position request goes out.
 */
using System;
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
using OpenMetaverse.Types;

namespace Corrade.Commands.Objects
{
    public class BatchSetPrimitivePositions : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private global::Corrade.Logging.Log _log;

        public BatchSetPrimitivePositions()
        {
        }

        public BatchSetPrimitivePositions(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            global::Corrade.Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log,
            cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Removes the handler that the four-argument constructor attached, so the configuration
        /// object stops calling into a disposed command.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "batchsetprimitivepositions";

        public override IEnumerable<string> Permissions => ["interact"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args, int millisecondsTimeout)
        {
            // Get the item.
            if (!args.GetAs("item", out CSV item))
            {
                // A missing item argument gives an empty list, so nothing is searched, moved or
                // yielded.
                item = new CSV();
            }

            // Get the range.
            if (!args.GetAs("range", out float range))
            {
                // Without a range, the search reaches as far as the agent camera's far distance.
                range = _corrade.Self.Movement.Camera.Far;
            }

            var processedUUIDs = new HashSet<string>();
            var primitivePositionMap = new Dictionary<Primitive, Vector3>();
            // A pair is skipped without being reported if its id finds no primitive in range or
            // its position does not parse as a vector.
            foreach (var (objectUUID, position) in item.ToKeyValue())
            {
                var (found, primitive) =
                    await _corrade.FindPrimitive(objectUUID, range, millisecondsTimeout, _cancellationToken);
                if (!found) continue;
                var pos = Vector3.Zero;
                if (!Vector3.TryParse(position, ref pos))
                {
                    continue;
                }

                // Each primitive is keyed once; a repeated id that finds the same primitive
                // keeps the later position.
                primitivePositionMap[primitive] = pos;
                // The set reports each input id at most once: with id A given twice, positions P1
                // then P2, A is yielded on the first accepted pair and only P2 is later sent.
                if (!processedUUIDs.Contains(objectUUID))
                {
                    yield return objectUUID;
                    processedUUIDs.Add(objectUUID);
                }
            }

            // Moves start only after every pair has been searched, one request per primitive, sent
            // to the first simulator whose handle equals the primitive's region handle.
            foreach (var (primitive, pos) in primitivePositionMap)
            {
                var simulator =
                    _corrade.Network.Simulators.FirstOrDefault(
                        region => region.Handle.Equals(primitive.RegionHandle));
                _corrade.Objects.SetPosition(simulator, primitive.LocalID, pos);
            }
        }

        /// <summary>
        /// Keeps the stored configuration pointed at whichever configuration object raised the
        /// change.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
