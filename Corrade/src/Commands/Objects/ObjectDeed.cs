/*
 * Deeds an object found near the bot to a group by sending a deed request to the region that holds
 * it. Arguments are read from the script input and any lookup failure becomes a CommandException.
 * The command sends the request and returns without yielding any output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OpenMetaverse;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;

namespace Corrade.Commands.Objects
{
    public class ObjectDeed : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        /// <summary>
        /// Replaced with the sender whenever the configuration raises PropertyChanged. The
        /// parameterless constructor leaves it null.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public ObjectDeed()
        {
        }

        public ObjectDeed(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        ///     Releases the unmanaged resources used by the ObjectDeed and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">
        ///     true to release both managed and unmanaged resources; false to release only unmanaged
        ///     resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor never subscribes and leaves this field null, so the
            // check keeps disposal from throwing.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "objectdeed";

        public override IEnumerable<string> Permissions =>
            new[] { "interact" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            // The group is resolved before any argument is validated. A request with no item still
            // pays for this lookup before it fails.
            var targetFolderUUID =
                await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout, _cancellationToken)
                    .ConfigureAwait(false);
            if (!args.GetAs(
                    nameof(Strings.range),
                    out float range))
            {
                // With no range given, the search radius falls back to the camera's far distance.
                range = _corrade.Self.Movement.Camera.Far;
            }

            if (!args.GetAs(
                    nameof(Strings.item),
                    out string item))
            {
                throw new CommandException(Error.NoItemSpecified);
            }

            var (target, primitive) = await Grid.Services.FindObject(_corrade, item, range, millisecondsTimeout,
                _cancellationToken).ConfigureAwait(false);
            if (!target)
            {
                throw new CommandException(Error.ObjectNotFound);
            }

            // The deed has to go to the simulator that owns the object, so it is matched by region
            // handle among the connected simulators.
            var Simulator =
                _corrade.Network.Simulators.FirstOrDefault(o => o.Handle.Equals(primitive.RegionHandle));
            if (Simulator is null)
            {
                throw new CommandException(Error.RegionNotFound);
            }

            // The request is sent without waiting for a reply, so success here means only that the
            // request was issued.
            _corrade.Objects.DeedObject(Simulator, primitive.LocalID, targetFolderUUID);

            yield break;
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Keeps the latest configuration instance that raised the event.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
