/*
 * Lists the agent's attachments as a flat sequence of strings, with three strings per attachment
 * in this order: attachment point, item name, primitive ID. The command is registered as
 * getattachments and needs the grooming permission. The configuration reference is kept current
 * through a PropertyChanged subscription that Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CorradeConfiguration;
using Corrade.Serialization;
using Corrade.Grid;

namespace Corrade.Commands.Appearance
{
    public class GetAttachments : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        /// <summary>
        /// This field is not readonly because Configuration_PropertyChanged replaces it with the
        /// sender whenever the configuration raises a change.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Logging.Log _log;

        /// <summary>
        /// This constructor sets no fields, so _configuration stays null and no handler is
        /// attached, which is why Dispose checks for null before unsubscribing.
        /// </summary>
        public GetAttachments()
        {
        }

        public GetAttachments(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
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

        public override string Name => "getattachments";

        public override IEnumerable<string> Permissions => ["grooming"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // A null result from the lookup becomes a CouldNotRetrieveAttachments error before
            // anything is yielded, so the caller gets an error rather than an empty list.
            var itemValue =
                Grid.Inventory.GetAttachments(_corrade, millisecondsTimeout)
                ?? throw new CommandException(Error.CouldNotRetrieveAttachments);

            foreach ((var primitive, var item, var attachmentPoint) in itemValue)
            {
                yield return attachmentPoint.ToString();
                // Forward slashes in the item name are escaped with a backslash, so an item named
                // Hat/Red is returned as Hat\/Red.
                yield return (item.Name).Replace(@"/", @"\/", StringComparison.OrdinalIgnoreCase);
                yield return primitive.ID.ToString();
            }
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
