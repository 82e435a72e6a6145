/*
 * Handles region-say-to chat. Muted sources are dropped, and the message is then parsed as script
 * input. Parsed input with a "command" key is run as a command. Anything else raises a
 * "regionsayto" notification with "local" as an extra argument. No path in this handler appends to
 * a chat log.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Audibles
{
    public class RegionSayTo : Audible
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Logging.Log _log;
        private CorradeConfiguration.CorradeConfiguration _configuration;

        public RegionSayTo(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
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

        public override ChatType Type => ChatType.RegionSayTo;

        public override async Task Execute(ChatEventArgs e, params object[] args)
        {
            if (_corrade.MuteCache.Get(e.OwnerID) is not null ||
                _corrade.MuteCache.Get(e.SourceID) is not null ||
                _corrade.MuteCache.Get(e.FromName).Any())
            {
                _log.Info(new LogMessage(Strings.Object_or_avatar_is_muted,
                    e.FromName, e.SourceID));
                return;
            }

            using var input = new ScriptInput(_corrade, _configuration);
            // A failed parse and a missing "command" key both lead to the notification branch.
            // Process runs first, so the key check sees the parsed result.
            if (!input.Process(e.Message) || !input.ContainsKey("command"))
            {
                // Each swallowed failure returns at once, which has the same effect as finishing
                // the branch because nothing follows the try block.
                try
                {
                    await _corrade.NotificationAssemblies.Execute("regionsayto", [e, "local"]);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (NullReferenceException)
                {
                    return;
                }

                return;
            }

            await _corrade.CommandAssemblies.Execute(input);
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The sender becomes the current configuration, which is handed to ScriptInput for the
            // next message.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
