/*
 * Handles a group invitation by fetching the group, resolving the sender's name to an agent ID,
 * caching both, recording the invite in the tracked assemblies and then raising an "invite"
 * notification. Each lookup that fails logs an error and stops before anything is tracked. The
 * notification runs after tracking, so a failed or cancelled notification still leaves the invite
 * recorded.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Properties;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Dialogs
{
    public class GroupInvitation : Dialog
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public GroupInvitation(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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

        public override InstantMessageDialog Type => InstantMessageDialog.GroupInvitation;

        public override async Task Execute(InstantMessageEventArgs e, params object[] args)
        {
            // The sender ID of the invitation message is passed as the group ID to request.
            var request = await Services.RequestGroup(_corrade, e.IM.FromAgentID,
                Constants.Corrade.servicesTimeout,
                _cancellationToken);

            if (!request.success)
            {
                _log.Error(new LogMessage(Strings.Could_not_retrieve_group));
                return;
            }

            await _corrade.GroupCache.Add(request.group);

            (string firstname, string lastname) fullName;
            // The group is already cached at this point even if the name cannot be split and the
            // method returns.
            if (!Grid.Helpers.TryGetFullName(e.IM.FromAgentName, out fullName))
            {
                _log.Error(new LogMessage(Strings.Failed_resolving_full_name, e.IM.FromAgentName));
                return;
            }

            // The agent ID comes from a name lookup on the split name rather than from the
            // message's sender ID.
            var getAgentUUID = await Resolvers.AgentNameToUUID(_corrade, fullName.firstname, fullName.lastname,
                Constants.Corrade.servicesTimeout, _cancellationToken);

            bool success;
            UUID agentUUID;
            (success, agentUUID) = getAgentUUID;
            
            if (!success)
            {
                _log.Error(new LogMessage(Strings.Could_not_retrieve_agent_ID));
                return;
            }

            // Caches the name under the ID returned by the lookup.
            await _corrade.AgentCache.Add(fullName.firstname, fullName.lastname, agentUUID);

            // Invite has been sent, we track the group invite for later reference
            var invite = new Tracking.GroupInvite
            {
                AgentID = agentUUID,
                FirstName = fullName.firstname,
                LastName = fullName.lastname,
                Group = request.group,
                SessionID = e.IM.IMSessionID,
                Fee = request.group.MembershipFee
            };
            // The membership fee comes from the fetched group record.
            _corrade.TrackedAssemblies.Add(invite);

            try
            {
                // Cancellation, disposal and null-reference exceptions raised by the notification
                // are swallowed, so they do not reach the dispatcher.
                await _corrade.NotificationAssemblies.Execute("invite", invite);
            }
            catch (System.OperationCanceledException)
            {
                // If the operation is cancelled, then we are done.
            }
            catch (System.ObjectDisposedException)
            {
            }
            catch (System.NullReferenceException)
            {
                // Null values for the arguments to the event can occur here.
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }   
}
