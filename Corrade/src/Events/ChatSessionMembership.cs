/*
 * Forwards members joining and leaving chat sessions to the notification assemblies under the
 * "chatterbox" key. The constructor hooks both membership events on the client's Self object plus
 * configuration changes, and Dispose unhooks all three before base disposal. Both handlers pass
 * their event args through unchanged, so the args type is the only thing that differs between an
 * arrival and a departure.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Corrade.Constants;
using Corrade.Helpers;
using Corrade.Helpers.Tasks;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Events
{
    public class ChatSessionMembership : Event
    {
        private readonly Corrade _corrade;
        private readonly Log _log;
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Reassigned by Configuration_PropertyChanged to the configuration object that raised the
        /// change.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public ChatSessionMembership(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _log = log;
            _configuration = configuration;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;

            // The two subscriptions here are matched by the two removals in Dispose; adding
            // another event means adding its removal there too.
            _corrade.Self.ChatSessionMemberAdded += Self_ChatSessionMemberAdded;
            _corrade.Self.ChatSessionMemberLeft += Self_ChatSessionMemberLeft;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            _corrade.Self.ChatSessionMemberAdded -= Self_ChatSessionMemberAdded;
            _corrade.Self.ChatSessionMemberLeft -= Self_ChatSessionMemberLeft;
            base.Dispose(disposing);
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        /// <summary>
        /// async void: the raiser does not wait for it, and cancellation, disposal or
        /// null-reference failures inside the dispatch are absorbed, so that departure notice is
        /// lost instead of crashing the handler.
        /// </summary>
        private async void Self_ChatSessionMemberLeft(object sender, ChatSessionMemberLeftEventArgs e)
        {
            try
            {
                await _corrade.NotificationAssemblies.Execute("chatterbox", e);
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
        }

        /// <summary>
        /// Same key and same catches as the member-left handler, so downstream code can tell an
        /// arrival from a departure only by the args type.
        /// </summary>
        private async void Self_ChatSessionMemberAdded(object sender, ChatSessionMemberAddedEventArgs e)
        {
            try
            {
                await _corrade.NotificationAssemblies.Execute("chatterbox", e);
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
        }
    }
}
