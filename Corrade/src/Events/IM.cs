/*
 * Routes incoming instant messages. Each message is logged, then dropped if its sender ID, session
 * ID or sender name appears in the mute cache. Dialog types that have a registered dialog handler
 * go to that handler. Of the remaining messages, only those addressed to this agent continue: text
 * that parses as script input and contains a "command" key is passed to command handling.
 * Everything else goes to the "objectim" notification and is appended to the instant-message chat
 * log. Cancellation, disposal and null reference errors end handling quietly.
 */
using System;
using System.Linq;
using System.Threading;
using Corrade.ChatLogs;
using Corrade.Constants;
using Corrade.Logging;
using Strings = Corrade.Properties.Strings;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Events;

public class IM : Event
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Log _log;
    /// <summary>
    /// This field is replaced by the configuration that raises PropertyChanged, and the current
    /// value is passed to ScriptInput for each message.
    /// </summary>
    private CorradeConfiguration.CorradeConfiguration? _configuration;

    public IM(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _log = log;
        _configuration = configuration;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
        _corrade.Self.IM += OnIM;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        _corrade.Self.IM -= OnIM;
        base.Dispose(disposing);
    }

    private void Configuration_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration?)sender;
    }

    private async void OnIM(object? sender, InstantMessageEventArgs e)
    {
        try
        {
            // The message is logged before the mute check, so muted chatter is still logged at
            // debug level.
            _log.Debug(new LogMessage(Strings.Handling_incoming_chatter, e.IM.FromAgentName, e.IM.FromAgentID, e.IM.Message));

            // Check if sender is muted or object muted.
            if (_corrade.MuteCache.Get(e.IM.FromAgentID) is not null ||
                _corrade.MuteCache.Get(e.IM.IMSessionID) is not null ||
                _corrade.MuteCache.Get(e.IM.FromAgentName).Any())
            {
                _log.Info(new LogMessage(Strings.Object_or_avatar_is_muted, e.IM.FromAgentName,
                    e.IM.FromAgentID));
                return;
            }

            // Handle script dialog replies.
            if (_corrade.DialogAssemblies.Has(e.IM.Dialog))
            {
                await _corrade.DialogAssemblies.Execute(e.IM.Dialog, e);
                return;
            }

            // Messages addressed to any other agent stop here, without a notification or a chat
            // log entry.
            if (!e.IM.ToAgentID.Equals(_corrade.Self.AgentID)) return;

            // The ScriptInput is disposed when the handler returns, on every path after this line.
            using var scriptInput = new ScriptInput(_corrade, _configuration);
            // A message that fails to parse and one that parses but has no "command" key are both
            // treated as plain chatter.
            if (!scriptInput.Process(e.IM.Message) || !scriptInput.ContainsKey("command"))
            {
                // The notification is awaited before the chat log append, so the log entry is
                // written only after the notification finishes without throwing.
                await _corrade.NotificationAssemblies.Execute("objectim",
                    e);
                await _corrade.ChatAssemblies.Append<ChatLogs.InstantMessage>(e);
                return;
            }

            // Let another task handle the inbound command.
            await _corrade.CommandAssemblies.Execute(scriptInput);
        }
        catch (OperationCanceledException)
        {
            /* We were cancelled; do nothing. */
        }
        catch (ObjectDisposedException)
        {
            /* We were disposed; do nothing. */
        }
        catch (NullReferenceException)
        {
            /* We cannot find the message sender; do nothing. */
        }
    }
}
