/*
 * Implements a land-permission command that reads a parcel UUID from script input and fetches that
 * parcel's information through the grid services, using the caller's timeout and the stored
 * cancellation token. It then streams the requested fields back as CSV strings. The constructor
 * subscribes to configuration change notifications so the stored configuration follows the latest
 * sender, and Dispose unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Runtime.CompilerServices;
using Corrade.Serialization;
#nullable enable

namespace Corrade.Commands.ParcelCommands
{
    public class GetParcelInfoData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        /// <summary>
        /// Not readonly, because the property-changed handler replaces it.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public GetParcelInfoData()
        {
        }

        // Primary Constructor
        public GetParcelInfoData(Corrade corrade,
                                        CorradeConfiguration.CorradeConfiguration configuration,
                                        Logging.Log log,
                                        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Add event handler for configuration changed
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // Remove event handlers
            if (_configuration != null)
            {
                // Unsubscribing stops the configuration from holding this command through its
                // handler and calling into it after disposal.
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }
        
        public override string Name => "getparcelinfodata";

        public override IEnumerable<string> Permissions => new[]
        {
            "land"
        };

        protected override async IAsyncEnumerable<string?> ExecuteCommand(CorradeConfiguration.Group group,
            Serialization.ScriptInput args,
            int millisecondsTimeout)
        {
            // A missing or unparsable "parcel" value aborts before any grid request is made.
            if (!args.GetAs("parcel", out OpenMetaverse.UUID parcel))
            {
                throw new CommandException(Error.NoParcelUUIDProvided);
            }

            var parcelInfo = await Grid.Services.GetParcelInfo(_corrade, parcel, millisecondsTimeout, _cancellationToken);
            // Item1 is the success flag, and Item2 carries the parcel information serialized
            // below.
            if (!parcelInfo.Item1)
            {
                throw new CommandException(Error.CouldNotGetParcelInfo);
            }

            // When no "data" field list is supplied, an empty CSV is passed to the serializer
            // instead of failing.
            if (!args.GetAs("data", out Serialization.CSV data))
            {
                data = new Serialization.CSV();
            }

            // Each string the serializer produces is yielded in turn, so callers consume the
            // results lazily.
            foreach (string csvResult in Serialization.ScriptSerializer.ObjectToCSV(parcelInfo.Item2, data))
            {
                yield return csvResult;
            }


            yield break;
        }

        /// <summary>
        /// Updates the configuration when it changes.
        /// </summary>
        /// <param name="sender">The configuration</param>
        /// <param name="e">The event arguments.</param>
        void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The sender is cast without a check, so a sender of any other type throws
            // InvalidCastException.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
        }
    }
}
