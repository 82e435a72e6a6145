/*
 * Rotates an in-world object: ExecuteCommand reads a rotation, an optional search range and an
 * item from the script input, and resolves the item to a primitive with Services.FindObject. It
 * then finds the connected simulator for that primitive's region and sets the rotation there. A
 * missing argument, an unfound object or an unmatched region throws a CommandException before any
 * rotation is set. A PropertyChanged handler keeps the configuration reference current; the
 * constructor subscribes it and Dispose removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Corrade.Grid;
using Corrade.Logging;
using CorradeConfiguration;
using Corrade.Serialization;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;

namespace Corrade.Commands.Objects
{
    public class SetObjectRotation : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        /// <summary>
        /// Leaves every field at its default, so _configuration stays null and no handler is
        /// subscribed.
        /// </summary>
        public SetObjectRotation()
        {
        }

        public SetObjectRotation(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // This null check covers instances built with the parameterless constructor, which
            // never subscribed.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => nameof(SetObjectRotation).ToLowerInvariant();

        public override IEnumerable<string> Permissions => new[] { "interact" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            Serialization.ScriptInput args, int millisecondsTimeout)
        {
            if (!args.GetAs("rotation", out Quaternion rotation))
                throw new CommandException(Error.InvalidRotation);

            // Without a range, the search reaches as far as the camera's far distance.
            if (!args.GetAs("range", out float range))
                range = _corrade.Self.Movement.Camera.Far;

            if (!args.GetAs("item", out string item))
                throw new CommandException(Error.NoItemSpecified);

            Primitive primitive;
            (var status, primitive) = await Services.FindObject(_corrade, item, range, millisecondsTimeout, _cancellationToken);
            if (!status)
                throw new CommandException(Error.ObjectNotFound);

            // Picks the first connected simulator whose handle equals the primitive's region
            // handle.
            var region = _corrade.Network.Simulators.FirstOrDefault(o => o.Handle == primitive.RegionHandle);
            if (region == null)
                throw new CommandException(Error.RegionNotFound);
                
            _corrade.Objects.SetRotation(region, primitive.LocalID, rotation);

            // Yields no values, so success is signalled only by finishing without an exception.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Replaces the held configuration with whichever instance raised the event.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
