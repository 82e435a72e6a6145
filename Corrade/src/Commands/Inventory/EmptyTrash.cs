/*
 * Implements the "emptytrash" command, which asks the shared Corrade inventory to empty its trash
 * and returns no result lines. The constructor keeps the stored configuration in step with the
 * sender of each change event, and Dispose removes that handler before calling the base disposal.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Serialization;

namespace Corrade.Commands.Inventory
{
    public class EmptyTrash : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        /// <summary>
        /// Leaves every field unset, so _configuration stays null here.
        /// </summary>
        public EmptyTrash()
        {
        }

        public EmptyTrash(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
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
            // Guards the unsubscribe for instances made by the parameterless constructor.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        public override string Name => "emptytrash";

        public override IEnumerable<string> Permissions => new[] {"inventory"};

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args, int millisecondsTimeout)
        {
            // The trash request is issued as a plain call and nothing from it is awaited or
            // reported.
            _corrade.Inventory.EmptyTrash();
            // Callers enumerating this command always receive an empty sequence.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A sender of another type makes this cast throw.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
