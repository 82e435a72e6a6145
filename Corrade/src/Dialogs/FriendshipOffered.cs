/*
 * Handles a friendship offer by caching the sender's name and ID, splitting the name into first
 * and last parts, and recording the offer with its session ID in the tracked assemblies. If the
 * name cannot be split, an error is logged and nothing is tracked. The tracked entry carries the
 * session ID of the offer.
 */
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Dialogs
{
    public class FriendshipOffered : Dialog
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public FriendshipOffered(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            // Subscribe for configuration change.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        public override InstantMessageDialog Type => InstantMessageDialog.FriendshipOffered;

        public override async Task Execute(InstantMessageEventArgs e, params object[] args)
        {
            // The sender is cached under the raw name before splitting, so this happens even when
            // the split below fails.
            await _corrade.AgentCache.Add(e.IM.FromAgentName, e.IM.FromAgentID);

            (string firstname, string lastname) fullName;
            // On failure nothing is tracked, so the offer is not recorded at all.
            if (!Grid.Helpers.TryGetFullName(e.IM.FromAgentName, out fullName))
            {
                _log.Error(new LogMessage(Strings.Failed_resolving_full_name, e.IM.FromAgentName));
                return;
            }

            // The IM session ID is stored alongside the agent.
            _corrade.TrackedAssemblies.Add(new Tracking.FriendshipOffer
            {
                AgentID = e.IM.FromAgentID,
                FirstName = fullName.firstname,
                LastName = fullName.lastname,
                SessionID = e.IM.IMSessionID
            });
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }  
}
