/*
 * Sorts each incoming session message into one of four kinds and handles it. The kinds are group
 * chat (the session ID is a current group), conference chat, a direct instant message to this
 * agent, and local chat (the session ID is zero). Group and conference messages return after
 * handling, but a direct IM falls through, so a direct IM with a zero session ID is also handled
 * as local chat. Each kind caches the sender in AgentCache, raises its own notification and
 * appends to its own chat log. If a direct IM reports an ejection from a group, that group is also
 * removed from CurrentGroupsCache.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Cache;
using Corrade.ChatLogs;
using Corrade.Logging;
using OpenMetaverse;
using OpenMetaverse.Types;
using Corrade.Tracking;
using CorradeConfiguration;

namespace Corrade.Dialogs
{
    public class SessionSend : Dialog
    {
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;

        /// <summary>
        /// Captures the group name between the single quotes, lazily. For example, "You have been
        /// ejected from 'Builders' by the owner." yields Builders. The text must end with the full
        /// stop to match.
        /// </summary>
        private readonly Regex _ejectedFromGroupRegEx =
            new Regex(@"You have been ejected from '(.+?)' by .+?\.$", RegexOptions.Compiled);

        private readonly CancellationToken _cancellationToken;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public SessionSend(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null) _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }
        public override InstantMessageDialog Type => InstantMessageDialog.SessionSend;

        public override async Task Execute(InstantMessageEventArgs e, params object[] args)
        {
            // Current groups are fetched again for every message, waiting up to servicesTimeout
            // (60000 ms). If the fetch fails, the message is dropped before it is classified.
            var (success, currentGroups) =
                await Grid.Services.GetCurrentGroups(_corrade, Constants.Corrade.servicesTimeout, _cancellationToken);
            if (!success)
            {
                _log.Error(new LogMessage(Properties.Strings.Could_not_retrieve_current_groups), null);
                return;
            }
            
            // The name is split before classification, so a name that cannot be split drops every
            // kind of message, group and local chat included.
            if (!Grid.Helpers.TryGetFullName(e.IM.FromAgentName, out (string firstname, string lastname) name))
            {
                _log.Error(new LogMessage(Properties.Strings.Failed_resolving_full_name, e.IM.FromAgentName), null);
                return;
            }

            // A session ID found among the current groups' keys marks group chat. That key and its
            // value together build the CurrentGroup passed to the notification and to the chat
            // log.
            if (currentGroups.ContainsKey(e.IM.IMSessionID))
            {
                // Group message.
                _log.Debug(
                    new LogMessage(Properties.Strings.Received_message_from_configured_group, currentGroups[e.IM.IMSessionID], name.firstname, name.lastname, e.IM.Message));
                await _corrade.AgentCache.Add(name.firstname, name.lastname, e.IM.FromAgentID);
                try
                {
                    // Send notifications for incoming group IMs.
                    await _corrade.NotificationAssemblies.Execute("group", e,
                        new CurrentGroup(currentGroups[e.IM.IMSessionID], e.IM.IMSessionID));
                }
                catch (OperationCanceledException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                catch (NullReferenceException)
                {
                }

                await _corrade.ChatAssemblies.Append<GroupMessage>(e, new CurrentGroup(currentGroups[e.IM.IMSessionID], e.IM.IMSessionID));
                return;
            }

            // Because && binds tighter than ||, this reads as (SessionSend and not a group) or
            // (MessageFromAgent with a BinaryBucket longer than one byte). A one-byte bucket
            // therefore does not mark a conference.
            if (e.IM.Dialog.Equals(InstantMessageDialog.SessionSend) && !currentGroups.ContainsKey(e.IM.IMSessionID) ||
                e.IM.Dialog.Equals(InstantMessageDialog.MessageFromAgent) && e.IM.BinaryBucket.Length > 1)
            {
                // Conference message.
                await _corrade.AgentCache.Add(name.firstname, name.lastname, e.IM.FromAgentID);
                // The conference name is decoded from the BinaryBucket bytes.
                var session = Utils.BytesToString(e.IM.BinaryBucket);
                _log.Debug(
                    new LogMessage(Properties.Strings.Received_message_from_conference, session, name.firstname, name.lastname, e.IM.Message));

                var conference = new Conference
                {
                    Name = session, FirstName = name.firstname, LastName = name.lastname, AgentID = e.IM.FromAgentID, Message = e.IM.Message, SessionID = e.IM.IMSessionID
                };
                // For conferences, the same Conference object is tracked, notified and logged. The
                // other kinds pass the raw event instead.
                _corrade.TrackedAssemblies.Add(conference);

                try
                {
                    // Send notifications for incoming conference IMs.
                    await _corrade.NotificationAssemblies.Execute("conference", conference);
                }
                catch (OperationCanceledException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                catch (NullReferenceException)
                {
                }

                await _corrade.ChatAssemblies.Append<ConferenceMessage>(conference);
                return;
            }

            // Avatar IM.
            if (e.IM.ToAgentID.Equals(_corrade.Self.AgentID))
            {
                _log.Debug(
                    new LogMessage(Properties.Strings.Received_instant_message, name.firstname, name.lastname, e.IM.Message));
                await _corrade.AgentCache.Add(name.firstname, name.lastname, e.IM.FromAgentID);

                // If any getblacklist rule is active, the agent replies to the sender with the
                // configured RLV blacklist behaviours joined by commas. When no blacklist is set,
                // it sends a single space.
                if (_corrade.RLVRules
                    .Any(
                        o => o.Behaviour == "getblacklist"))
                {
                    _corrade.Self.InstantMessage(e.IM.FromAgentID,
                        _configuration.RLV?.Blacklist?.Behaviour == null
                            ? " "
                            : string.Join(",", _configuration.RLV?.Blacklist.Behaviour));
                }

                try
                {
                    await _corrade.NotificationAssemblies.Execute("message", e);
                }
                catch (OperationCanceledException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                catch (NullReferenceException)
                {
                }

                await _corrade.ChatAssemblies.Append<ChatLogs.InstantMessage>(e);

                // If the text does not match, Groups[1].Value is the empty string and the ejection
                // step is skipped.
                var ejectedFrom = _ejectedFromGroupRegEx.Match(e.IM.Message).Groups[1].Value;

                if (!string.IsNullOrEmpty(ejectedFrom))
                {
                    // The captured name is resolved to a group UUID. If that fails, the error is
                    // logged and the rest of the handler, including the local-chat check, is
                    // skipped.
                    var (resolved, groupuuid, exception) = await Grid.Resolvers.GroupNameToUUID(_corrade, ejectedFrom, Constants.Corrade.servicesTimeout, _cancellationToken);
                    if (!resolved)
                    {
                        _log.Error(new LogMessage(Properties.Strings.Could_not_retrieve_group_ID, exception), null);
                        return;
                    }

                    _corrade.CurrentGroupsCache.Remove(groupuuid);
                }
            }

            // This check runs after the IM branch, so a zero session ID is treated as local chat
            // whether or not the message was also a direct IM. The region name is read from the
            // current simulator at handling time.
            switch (e.IM.IMSessionID)
            {
                case var sessionUUID when sessionUUID.Equals(UUID.Zero):
                    // Local chat.
                    _log.Debug(
                        new LogMessage(Properties.Strings.Received_region_message, _corrade.Network.CurrentSim.Name, name.firstname, name.lastname, e.IM.Message));
                    await _corrade.AgentCache.Add(name.firstname, name.lastname, e.IM.FromAgentID);

                    try
                    {
                        // Send notifications for local chat
                        await _corrade.NotificationAssemblies.Execute("region", e);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (NullReferenceException)
                    {
                    }

                    await _corrade.ChatAssemblies.Append<RegionMessage>(e, _corrade.Network.CurrentSim);
                    break;
            }
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
