/*
 * Relays local chat heard from the simulator to the chat-handling assemblies, unless the speaker
 * is muted. The constructor subscribes to the client's chat event and to configuration changes,
 * and Dispose removes both before base disposal. Each message is logged at debug level, then
 * checked against the mute cache by source ID, and only then dispatched to AudibleAssemblies keyed
 * by the chat type.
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
using Strings = Corrade.Properties.Strings;

namespace Corrade.Events
{
    public class ChatFromSimulator : Event
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        /// <summary>
        /// Reassigned by Configuration_PropertyChanged to whichever configuration object raised a
        /// change.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public ChatFromSimulator(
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

            // Chat starts arriving as soon as construction returns; only Dispose stops it.
            _corrade.Self.ChatFromSimulator += OnChatFromSimulator;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            _corrade.Self.ChatFromSimulator -= OnChatFromSimulator;
            base.Dispose(disposing);
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        /// <summary>
        /// async void, so no caller awaits this; the two catches keep cancellation or disposal
        /// during a dispatch from escaping the handler, and that message is then silently dropped.
        /// </summary>
        private async void OnChatFromSimulator(object sender, ChatEventArgs e)
        {
            try
            {
                _log.Debug(new LogMessage(Strings.Received_local_chat_message, e.FromName, e.SourceID, e.Message));
                // A non-null cache entry for the sender means muted: the message is logged at info
                // level and returns here, so muted sources never reach the assemblies.
                if (_corrade.MuteCache.Get(e.SourceID) is not null)
                {
                    _log.Info(new LogMessage(Strings.Object_or_avatar_is_muted, e.FromName, e.SourceID));
                    return;
                }

                // The chat type selects which audible assemblies run, and the full args go along
                // so they see sender, ID and text.
                await _corrade.AudibleAssemblies.Execute(e.Type, e);
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
