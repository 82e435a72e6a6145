/*
 * Implements the getobjectdata command: it reads the requested fields, a search range and an
 * object identifier from the script input, looks the object up, and streams the serialized values
 * of that object back one string at a time. Because the method is an async iterator, the lookup
 * and the serialization run only once the caller enumerates, so a CommandException surfaces during
 * enumeration rather than at the call.
 */
using System;
using System.Collections.Generic;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Serialization;
using OpenMetaverse.Primitives;

namespace Corrade.Commands.Objects
{
    public class GetObjectData : Command
    {
        readonly System.Threading.CancellationToken _cancellationToken;
        readonly Corrade _corrade;
        /// <summary>
        /// Not readonly because the change handler replaces it with the configuration that raised
        /// the event.
        /// </summary>
        CorradeConfiguration.CorradeConfiguration _configuration;
        Logging.Log _log;

        public GetObjectData()
        {
        }

        /// <summary>
        /// Subscribes to configuration change notifications; Dispose removes the handler, so
        /// instances built through this constructor should be disposed.
        /// </summary>
        public GetObjectData(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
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

        public override string Name => "getobjectdata";

        public override IEnumerable<string> Permissions => new[] { "interact" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            Serialization.ScriptInput args,
            int millisecondsTimeout)
        {
            // A missing data argument gives an empty field list, which is passed unchanged to the
            // serializer.
            if (!args.GetAs("data", out CSV headers))
            {
                headers = new CSV();
            }

            if (!args.GetAs("range", out float range))
            {
                // Without an explicit range, the search radius falls back to the agent camera's
                // far distance.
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

            foreach (var data in ScriptSerializer.ObjectToCSV(primitive, headers))
            {
                yield return data;
            }
        }

        void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
