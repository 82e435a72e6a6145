/*
 * Looks up a group's details and streams them as CSV values. ExecuteCommand resolves the target
 * group through Grid.Helpers.ResolveTargetGroup and asks Grid.Services.RequestGroup for that
 * group's details within the timeout. It throws GroupNotFound when the request reports failure;
 * otherwise it yields each value ObjectToCSV produces. The constructor stores the configuration
 * and subscribes to its change event, and Dispose removes that subscription when a configuration
 * is held.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Serialization;
using Corrade.Logging;
using CorradeConfiguration;

#endregion

namespace Corrade.Commands.Groups
{
    public class GetGroupData : Command, IDisposable
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetGroupData()
        {
        }

        public GetGroupData(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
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

        public override string Name => nameof(GetGroupData).ToLowerInvariant();

        public override IEnumerable<string> Permissions =>
        [
            "group"
        ];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            Serialization.ScriptInput args, int millisecondsTimeout)
        {
            // When no "data" argument is given, an empty CSV is passed to ObjectToCSV instead.
            if (!args.GetAs("data", out Serialization.CSV data))
                data = new Serialization.CSV();

            string item = null;

            var groupUUID = await Grid.Helpers.ResolveTargetGroup(args, _corrade, group, millisecondsTimeout,
                _cancellationToken);

            item = null;

            // The call returns a success flag together with the details, and the details are only
            // serialized when the flag is true.
            var (succeeded, groupDetails) = await Grid.Services.RequestGroup(_corrade, groupUUID, millisecondsTimeout,
                _cancellationToken);
            if (!succeeded)
                throw new CommandException(Error.GroupNotFound);

            // Values are yielded one at a time, so the caller receives them as ObjectToCSV
            // produces them.
            foreach (var o in Serialization.ScriptSerializer.ObjectToCSV(groupDetails, data))
            {
                item = o;
                yield return item;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
