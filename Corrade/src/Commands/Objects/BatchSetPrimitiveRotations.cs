/*
 * Rotates a batch of in-world primitives: pairs of object id and rotation from the item argument
 * are resolved to primitives within a search range, and rotations that parse as quaternions are
 * gathered per primitive. One rotation request is then sent for each primitive. The accepted ids
 * are yielded only after every request has been sent, so the caller sees results only once the
 * work has been issued.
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
    public class BatchSetPrimitiveRotations : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private global::Corrade.Logging.Log _log;

        public BatchSetPrimitiveRotations()
        {
        }

        public BatchSetPrimitiveRotations(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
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
        /// Detaches the handler attached by the four-argument constructor before the base class
        /// disposes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "batchsetprimitiverotations";

        public override IEnumerable<string> Permissions => ["interact"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args, int millisecondsTimeout)
        {
            // Get the item.
            if (!args.GetAs("item", out CSV item))
            {
                // A missing item argument gives an empty list, so no rotation is sent and nothing
                // is yielded.
                item = new CSV();
            }

            // Get the range.
            if (!args.GetAs("range", out float range))
            {
                // Without a range, the search reaches as far as the agent camera's far distance.
                range = _corrade.Self.Movement.Camera.Far;
            }

            var processedUUIDs = new HashSet<string>();
            var primitiveRotationMap = new Dictionary<Primitive, Quaternion>();
            // A pair is dropped without being reported when its id finds no primitive in range.
            foreach (var (objectUUID, rot) in item.ToKeyValue())
            {
                var (found, primitive) =
                    await _corrade.FindPrimitive(objectUUID, range, millisecondsTimeout, _cancellationToken);
                if (!found) continue;
                // Identity is only a starting value: a successful parse overwrites it and a failed
                // parse skips the pair, so identity is never sent by default.
                var rotation = Quaternion.Identity;
                if (!Quaternion.TryParse(rot, ref rotation))
                {
                    continue;
                }

                // Each primitive is keyed once; a repeated id that finds the same primitive
                // keeps the later rotation.
                primitiveRotationMap[primitive] = rotation;
                // Collects each accepted input id once, so an id given twice is reported once even
                // though only its later rotation reaches the map.
                if (!processedUUIDs.Contains(objectUUID))
                {
                    processedUUIDs.Add(objectUUID);
                }
            }

            // Each primitive gets one request, sent to the first simulator whose handle equals the
            // primitive's region handle.
            foreach (var (primitive, rotation) in primitiveRotationMap)
            {
                var simulator =
                    _corrade.Network.Simulators.FirstOrDefault(
                        region => region.Handle.Equals(primitive.RegionHandle));
                _corrade.Objects.SetRotation(simulator, primitive.LocalID, rotation);
            }

            // Ids are reported in the set's enumeration order, which is not guaranteed to follow
            // the input order.
            foreach (var objectUUID in processedUUIDs)
            {
                yield return objectUUID;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Keeps the stored configuration pointed at whichever configuration object raised the
            // change.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
