/*
 * Implements the getobjectlink command: it finds the object named by item within a range, checks
 * that its region is one of the connected simulators, then gathers the primitives in range whose
 * ParentID equals that object's LocalID. Those primitives are refreshed through UpdatePrimitives
 * and reported as a flat stream that alternates each primitive's UUID with its name. A failure at
 * any lookup stage ends the enumeration with a CommandException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Primitives;

namespace Corrade.Commands.Objects
{
    public class GetObjectLink : Command
    {
        readonly System.Threading.CancellationToken _cancellationToken;
        readonly Corrade _corrade;
        /// <summary>
        /// Replaced by the change handler with the configuration that raised the event.
        /// </summary>
        CorradeConfiguration.CorradeConfiguration _configuration;
        Logging.Log _log;

        public GetObjectLink()
        {
        }

        public GetObjectLink(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
            System.Threading.CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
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

        public override string Name => "getobjectlink";

        public override IEnumerable<string> Permissions => new[] { "interact" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            Serialization.ScriptInput args,
            int millisecondsTimeout)
        {
            if (!args.GetAs("range", out float range))
            {
                range = _corrade.Self.Movement.Camera.Far;
            }

            if (!args.GetAs("item", out string item))
            {
                throw new CommandException(Error.NoItemSpecified);
            }

            (bool found, Primitive primitive) = await Services.FindObject(_corrade, item, range, millisecondsTimeout,
                _cancellationToken);
            if (!found)
            {
                throw new CommandException(Error.ObjectNotFound);
            }

            // The simulator is used only to reject objects whose region handle matches no
            // connected region.
            var simulator = _corrade.Network.Simulators.FirstOrDefault(region => region.Handle == primitive.RegionHandle);
            if (simulator == null)
            {
                throw new CommandException(Error.RegionNotFound);
            }

            var rootNodes = new List<Primitive>();
            // Only primitives returned for the same range are scanned; a primitive matches when
            // its ParentID is the found object's LocalID.
            foreach (var p in _corrade.GetPrimitives(range, _cancellationToken))
            {
                if (p.ParentID == primitive.LocalID)
                {
                    rootNodes.Add(p);
                }
            }

            var primitives = _corrade.UpdatePrimitives(millisecondsTimeout, rootNodes, _cancellationToken);

            // Each primitive yields two strings, its ID and then its name, so two matches give the
            // caller four values and no matches give nothing.
            await foreach (var p in primitives)
            {
                yield return p.ID.ToString();

                // Properties can still be null after the update; the empty string keeps each ID
                // paired with a name slot.
                if (p.Properties == null)
                {
                    yield return string.Empty;
                    continue;
                }

                yield return p.Properties.Name;
            }
        }

        void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
