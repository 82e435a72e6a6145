/*
 * Reports the agent's current movement state to a script as CSV strings. An optional "data" list
 * of fields and the live Self.Movement object are handed to ScriptSerializer.ObjectToCSV, and each
 * resulting string is streamed back. When built with its dependencies the command subscribes to
 * configuration changes, and it unsubscribes on disposal.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;
using Corrade.Serialization;
using static Corrade.Commands.Command;
using Command = Corrade.Commands.Command;

namespace Corrade.Commands.Movement
{
    public class GetMovementData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;
        
        /// <summary>
        /// Leaves every field unset, so _configuration stays null and no event handler is attached.
        /// </summary>
        public GetMovementData()
        {
        }
        
        public GetMovementData(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken
        ) : base(corrade, configuration, log, cancellationToken)

        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The null check covers instances made with the parameterless constructor, which never
            // subscribed.
            if (_configuration != null)
            {
                _configuration.PropertyChanged -=
                    Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "getmovementdata";

        public override IEnumerable<string> Permissions => new[] {"movement"};

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // When the caller gives no "data" argument, an empty CSV is passed on instead, and
            // ScriptSerializer handles what that empty selection produces.
            if (!args.GetAs("data", out CSV data))
            {
                data = new CSV();
            }

            foreach (
                string serialized in
                ScriptSerializer.ObjectToCSV(
                    _corrade.Self.Movement,
                    data
                )
           )
            {
                // Each string is yielded as the loop reaches it, so the caller receives them in
                // the order the serializer returns them.
                yield return serialized;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Keeps the field pointing at whichever configuration raised the change.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
