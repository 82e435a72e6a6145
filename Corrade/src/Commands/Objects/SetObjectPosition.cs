/*
 * Implements the "setobjectposition" command. It parses the position argument first, so a bad
 * position fails before any search runs. It then reads range and item, finds the object with
 * FindObject and resolves the connected simulator whose handle equals the object's region handle.
 * It moves the object by its local ID through Objects.SetPosition. Each failed step throws a
 * CommandException with a matching Error. The configuration reference is refreshed by a
 * PropertyChanged handler that is subscribed in the constructor and removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CorradeConfiguration;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using Error = Corrade.Error;
using System.Threading;
using Corrade.Grid;

namespace Corrade.Commands.Objects
{
    public class SetObjectPosition : Command
    {
        /// <summary>
        /// Handed to FindObject so the object search can be cancelled.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public SetObjectPosition()
        {
        }

        public SetObjectPosition(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Must stay paired with the removal in Dispose, or the configuration keeps a reference
            // to this command.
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

        public override string Name => "setobjectposition";

        public override IEnumerable<string> Permissions => ["interact"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            // Position is validated before range, item or lookup, so malformed input is rejected
            // without searching.
            if (!args.GetAs("position",
                    out Vector3 position))
            {
                throw new CommandException(Error.InvalidPosition);
            }

            if (!args.GetAs("range", out float range))
            {
                // Without a range argument, the camera's far distance is used as the search
                // radius.
                range = _corrade.Self.Movement.Camera.Far;
            }

            if (!args.GetAs("item", out string item))
            {
                throw new CommandException(Error.NoItemSpecified);
            }

            var (result, primitive) = await _corrade.FindObject(item, range, millisecondsTimeout, _cancellationToken);
            if (!result)
                throw new CommandException(Error.ObjectNotFound);

            // Local IDs only have meaning within one simulator, so the object's own region must be
            // among the connected simulators.
            var region = _corrade.Network.Simulators.FirstOrDefault(o => o.Handle == primitive.RegionHandle);
            if (region == null)
            {
                throw new CommandException(Error.RegionNotFound);
            }

            // The position goes to the simulator unchanged, with no bounds check here.
            _corrade.Objects.SetPosition(
                    region,
                    primitive.LocalID,
                    position
                );
            // Yields no output; success is completing without an exception.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Replaces the stored configuration with the event sender on any property change.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
