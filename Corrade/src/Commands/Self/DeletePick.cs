/*
 * Deletes one of the agent's own picks, chosen by name. ExecuteCommand reads the required "name"
 * argument and fetches the agent's picks within the command timeout. It takes the first pick whose
 * name matches exactly and sends a delete for that pick's UUID. It yields no output and reports
 * failures as a CommandException. The constructor subscribes to configuration changes so the
 * handler keeps _configuration at the latest sender, and Dispose unsubscribes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using Corrade.Constants;
using Corrade.Serialization;
using Corrade.Grid;
using Corrade.Logging;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Self
{
    public class DeletePick : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public DeletePick()
        {
        }

        public DeletePick(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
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
            if(_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name
        {
            get { return "deletepick"; }
        }

        public override IEnumerable<string> Permissions
        {
            get { return new[] {"grooming"}; }
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
        {
            if (
                !args.GetAs("name", out string name))
                throw new CommandException(Error.EmptyPickName);

            // Picks come back as entries keyed by pick UUID, with the pick name as Value. An
            // unsuccessful lookup is reported as a timeout.
            var (success, picks) = await Services.GetAvatarPicks(_corrade, _corrade.Self.AgentID, millisecondsTimeout, _cancellationToken);
            if (!success)
                throw new CommandException(Error.TimeoutGettingPicks);

            // UUID.Zero stays as the not-found marker when no name matches. Matching is ordinal,
            // so "Home" does not match "home". When names are duplicated, only the first
            // enumerated pick is deleted.
            var pickUuid = UUID.Zero;
            if (picks.Any(o => string.Equals(o.Value, name, StringComparison.Ordinal)))
                pickUuid = picks.First(o => string.Equals(o.Value, name, StringComparison.Ordinal)).Key;

            if (pickUuid == UUID.Zero)
                throw new CommandException(Error.PickNotFound);

            // The delete is sent without waiting for any confirmation from the grid.
            _corrade.Self.PickDelete(pickUuid);
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
