/*
 * Lists the agent's temporary attachments as a flat sequence of strings, two per attachment:
 * attachment point, then primitive ID, with no item name or path. The command is registered as
 * gettemporaryattachments under the grooming permission and tracks configuration changes the same
 * way as the other appearance commands.
 */
using System.Collections.Generic;
using System.Threading;
using CorradeConfiguration;
using Corrade.Serialization;
using Corrade.Grid;

namespace Corrade.Commands.Appearance
{
    public class GetTemporaryAttachments : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        public GetTemporaryAttachments()
        {
        }

        public GetTemporaryAttachments(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log,
            cancellationToken)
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
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "gettemporaryattachments";

        public override IEnumerable<string> Permissions => ["grooming"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // This lookup is called without the timeout that the other attachment commands pass. A
            // null result is reported as CouldNotRetrieveAttachments before anything is yielded.
            var itemValue =
                Grid.Inventory.GetTemporaryAttachments(_corrade)
                ?? throw new CommandException(Error.CouldNotRetrieveAttachments);
            // Each pair yields two consecutive strings, so consumers must read the output in steps
            // of two; for example, three attachments give six strings.
            foreach (var (primitive, attachmentPoint) in itemValue)
            {
                yield return attachmentPoint.ToString();
                yield return primitive.ID.ToString();
            }
        }
        
        /// <summary>
        /// Replaces the stored configuration with the object that raised the change. Dispose
        /// removes this handler whenever a configuration was set.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
