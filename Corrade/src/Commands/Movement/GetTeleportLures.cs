/*
 * Lists the teleport lures held in the tracked collection as a flat sequence of key and value
 * strings. Each TeleportLure returned by TrackedAssemblies.List adds four key/value pairs in a
 * fixed order, so a caller can split the output into groups of eight strings. When no lures are
 * tracked, the command yields nothing. Configuration tracking and disposal follow the same
 * subscribe-then-unsubscribe pattern as the other movement commands.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;
using Corrade.Logging;
using CorradeConfiguration;
using Corrade.Tracking;
using OpenMetaverse;
using static Corrade.Commands.Command;
using Command = Corrade.Commands.Command;
using Corrade.Serialization;

namespace Corrade.Commands.Movement
{
    public class GetTeleportLures : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;
        
        /// <summary>
        /// Creates an instance without dependencies; Dispose tolerates the null configuration this
        /// leaves.
        /// </summary>
        public GetTeleportLures()
        {
        }
        
        public GetTeleportLures(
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
            if (_configuration != null)
            {
                _configuration.PropertyChanged -=
                    Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "getteleportlures";

        public override IEnumerable<string> Permissions => new[] { "movement" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // The tracked list is requested once when the loop starts, and no values from args are
            // read.
            foreach (
                TeleportLure lure in
                _corrade.TrackedAssemblies.List<TeleportLure>()
                )
            {
                // Each key comes before its value. For example, one lure yields firstname, its
                // first name, lastname, its last name, agent, its agent UUID, session, and its
                // session UUID.
                yield return "firstname";
                yield return lure.FirstName;
                yield return "lastname";
                yield return lure.LastName;
                yield return "agent";
                // UUIDs are turned into text with ToString, which gives the hyphenated GUID form.
                yield return lure.AgentID.ToString();
                yield return "session";
                yield return lure.SessionID.ToString();
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The cast assumes the event is raised by the configuration object itself.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
