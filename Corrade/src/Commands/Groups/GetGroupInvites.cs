/*
 * Lists each group invite held in the tracked-assemblies store as a flat stream of alternating key
 * and value strings, seven pairs per invite. The constructor subscribes to the configuration's
 * PropertyChanged event so the cached configuration follows the latest sender. Dispose detaches
 * that handler before the base class disposes.
 */
using System.Collections.Generic;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Commands.Groups
{
    public class GetGroupInvites : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetGroupInvites()
        {
        }

        public GetGroupInvites(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Subscribing here means a null configuration throws at construction; the
            // parameterless constructor skips this step and leaves _configuration null.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "getgroupinvites";

        public override IEnumerable<string> Permissions => ["group"];

        protected override void Dispose(bool disposing)
        {
            // Protects instances built by the parameterless constructor, where no handler was ever
            // attached and _configuration is still null.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(
            CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            // Every invite yields the same keys in the same order, so callers can rebuild records
            // by reading pairs; with no tracked invites the sequence is empty.
            foreach (var invite in _corrade.TrackedAssemblies.List<Tracking.GroupInvite>())
            {
                yield return "firstname";
                yield return invite.FirstName;
                yield return "lastname";
                yield return invite.LastName;
                yield return "agent";
                yield return invite.AgentID.ToString();
                yield return "group";
                yield return invite.Group.Name;
                yield return "id";
                yield return invite.Group.ID.ToString();
                yield return "session";
                yield return invite.SessionID.ToString();
                yield return "fee";
                // Formatting with the en-US culture keeps the fee's text independent of the host's
                // locale.
                yield return invite.Group.MembershipFee.ToString(OpenMetaverse.Types.Utils.EnUsCulture);
            }
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The cast assumes the event is raised by a CorradeConfiguration instance; any other
            // sender type throws InvalidCastException inside the handler.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
