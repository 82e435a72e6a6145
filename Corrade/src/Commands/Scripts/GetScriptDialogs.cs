/*
 * Lists every script dialog the agent is currently tracking, as one flat sequence of alternating
 * keys and values. ExecuteCommand walks the ScriptDialog entries from _corrade.TrackedAssemblies.
 * For each dialog it yields message, firstname, lastname, agent, channel, name, item and id, each
 * followed by its value, and then the button key followed by all button labels. The constructor
 * subscribes to configuration changes and Dispose unsubscribes.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Constants;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Scripts
{
    public class GetScriptDialogs : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetScriptDialogs()
        {
        }

        public GetScriptDialogs(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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
            // This guards instances built by the parameterless constructor, where _configuration
            // stays null and unsubscribing would throw.
            if (_configuration is not null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "getscriptdialogs";

        public override IEnumerable<string> Permissions =>
            new[] { "interact" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, Serialization.ScriptInput args,
            int millisecondsTimeout)
        {
            // With no tracked dialogs the loop yields nothing, so the result is an empty sequence
            // rather than an error.
            foreach (var scriptDialog in _corrade.TrackedAssemblies.List<Tracking.ScriptDialog>())
            {
                yield return "message";
                yield return scriptDialog.Message;
                yield return "firstname";
                yield return scriptDialog.FirstName;
                yield return "lastname";
                yield return scriptDialog.LastName;
                yield return "agent";
                yield return scriptDialog.AgentID.ToString();
                yield return "channel";
                // The fixed culture makes the channel text the same whatever the host locale is.
                yield return scriptDialog.Channel.ToString(Utils.EnUsCulture);
                yield return "name";
                yield return scriptDialog.Name;
                yield return "item";
                yield return scriptDialog.Item.ToString();
                yield return "id";
                yield return scriptDialog.ID.ToString();
                // button is the only key with a varying number of values. Buttons Yes and No yield
                // button, Yes, No, while a dialog without buttons yields button alone, so the
                // labels run until the next message key or the end of the sequence.
                yield return "button";
                foreach (var button in scriptDialog.Button)
                    yield return button;
            }
        }

        private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
