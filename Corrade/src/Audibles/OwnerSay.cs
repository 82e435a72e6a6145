/*
 * Handles owner-say chat, which can carry an RLV command, a script command or plain text. Muted
 * sources are dropped first. A message beginning with "@" raises an "RLV" notification and goes to
 * the RLV parser, but only when RLV is enabled in the current configuration. Any other message is
 * parsed as script input and run as a command when it yields a "command" key. Messages that fit
 * neither path raise an "ownersay" notification and are appended to the owner-say chat log.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.ChatLogs;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.RLV;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Audibles
{
    public class OwnerSay : Audible
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public OwnerSay(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;

            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override ChatType Type => ChatType.OwnerSay;

        public override async Task Execute(ChatEventArgs e, params object[] args)
        {
            if (_corrade.MuteCache.Get(e.OwnerID) is not null ||
                _corrade.MuteCache.Get(e.SourceID) is not null ||
                _corrade.MuteCache.Get(e.FromName).Any())
            {
                _log.Info(
                    new LogMessage(
                        Strings.Object_or_avatar_is_muted, e.FromName, e.SourceID));
                return;
            }

            // An "@" prefix marks an RLV command, but it is treated as one only while RLV is
            // enabled.
            if (e.Message.StartsWith("@"))
            {
                // With RLV disabled, an "@" message is handled like any other non-command text: it
                // is notified and logged, and never parsed.
                if (!_configuration.RLV.Enable)
                {
                    // Failures of these three kinds are swallowed so that the log append below
                    // still runs.
                    try
                    {
                        await _corrade.NotificationAssemblies.Execute("ownersay", [e]);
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

                    await _corrade.ChatAssemblies.Append<ChatLogs.OwnerSay>([e]);
                    return;
                }

                try
                {
                    await _corrade.NotificationAssemblies.Execute("RLV", [e]);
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

                // The range drops the leading "@", so "@detach=n" reaches the parser as
                // "detach=n". RLV messages are not appended to the chat log.
                await _corrade.RLVParser.Execute(e.Message[1..], e.SourceID);
            }
            else
            {
                // The input is disposed when this else block ends, after any command has finished.
                using var input = new ScriptInput(_corrade, _configuration);
                // A failed parse and a parse without a "command" key both make the message plain
                // chat. The short-circuit skips the key lookup when parsing fails.
                if (!input.Process(e.Message) || !input.ContainsKey("command"))
                {
                    try
                    {
                        await _corrade.NotificationAssemblies.Execute("ownersay", [e]);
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

                    await _corrade.ChatAssemblies.Append<ChatLogs.OwnerSay>([e]);
                    return;
                }

                // Commands go only to the command handlers here; they are neither notified nor
                // logged.
                await _corrade.CommandAssemblies.Execute(input);
            }
        }


        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
