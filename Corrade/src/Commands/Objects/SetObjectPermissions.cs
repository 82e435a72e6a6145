/*
 * Implements the "setobjectpermissions" command. It reads the range, item and permissions
 * arguments and finds the named object within that range through FindObject. It then picks the
 * connected simulator whose handle matches the object's region handle and applies the permissions
 * to the object's local ID through SetPrimitivePermissions. A missing item, an object not found,
 * no matching simulator or unparseable permissions each end the command with a CommandException
 * carrying its own Error. The configuration reference is refreshed by a PropertyChanged handler
 * that the constructor subscribes and Dispose removes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CorradeConfiguration;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using Error = Corrade.Error;
using System.Threading;

namespace Corrade.Commands.Objects
{
    public class SetObjectPermissions : Command
    {
        /// <summary>
        /// Passed on to FindObject so that a running object search can be cancelled.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public SetObjectPermissions()
        {
        }

        public SetObjectPermissions(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Dispose removes this subscription; without that, the configuration object would keep
            // this command alive through the handler.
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

        public override string Name => "setobjectpermissions";

        public override IEnumerable<string> Permissions => ["interact"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // Get range of item.
            if (!args.GetAs("range", out float range))
            {
                // With no range argument, the search radius falls back to the camera's far
                // distance.
                range = _corrade.Self.Movement.Camera.Far;
            }

            if (!args.GetAs("item", out string item))
            {
                throw new CommandException(Error.NoItemSpecified);
            }

            var (result, primitive) = await _corrade.FindObject(item, range, millisecondsTimeout, _cancellationToken);
            if (!result)
            {
                throw new CommandException(Error.ObjectNotFound);
            }

            // The command only proceeds if the client is currently connected to the simulator
            // holding the object.
            var region = _corrade.Network.Simulators.FirstOrDefault(o => o.Handle == primitive.RegionHandle);
            if (region == null)
            {
                throw new CommandException(Error.RegionNotFound);
            }

            // Permissions are parsed after the object lookup, so an invalid value is only reported
            // once the search has already run.
            if (!args.GetAs("permissions",
                    out OpenMetaverse.Permissions permissions))
            {
                throw new CommandException(Error.InvalidPermissions);
            }

            // The call takes a list of local IDs; here it holds just the found object's ID.
            _corrade.SetPrimitivePermissions(region, new List<uint> { primitive.LocalID }, permissions);

            // Nothing is yielded; finishing without an exception is the only sign of success.
            yield break;

        }

        private void Configuration_PropertyChanged(object sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The stored reference is replaced with the sender whichever property changed.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
