/*
 * Fetches land information for a group and returns it as CSV strings, restricted by the fields the
 * caller names. The optional data argument supplies that selection. A grid helper resolves the
 * target group from the arguments and the calling group. The retrieval then runs through Services
 * with the caller's timeout and the shared cancellation token. As in GetGroupInvites, the
 * configuration field tracks PropertyChanged senders until Dispose detaches the handler.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Commands.Groups
{
    public class GetGroupLandInfoData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;

        public GetGroupLandInfoData()
        {
        }

        public GetGroupLandInfoData(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // A null configuration throws here, while the parameterless constructor never
            // subscribes and leaves _configuration null.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        public override string Name => "getgrouplandinfodata";

        public override IEnumerable<string> Permissions => ["group"];

        protected override void Dispose(bool disposing)
        {
            // Instances from the parameterless constructor have no handler to remove, so the null
            // check skips the unsubscribe.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        protected override async IAsyncEnumerable<string> ExecuteCommand(
            CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            // When GetAs cannot supply a data value, an empty CSV is used so the serializer still
            // receives a non-null field selection.
            if (!args.GetAs("data", out CSV data))
            {
                data = new CSV();
            }

            var aux = await Grid.Helpers.ResolveTargetGroup(args, _corrade,
                group, millisecondsTimeout, _cancellationToken);

            var (success, data_) = await Services.GetGroupLandInfoData(_corrade,
                aux, millisecondsTimeout, _cancellationToken);
            // success is checked before data_ is used; on failure the command throws
            // CommandException and yields no entries.
            if (!success)
            {
                throw new CommandException(Error.CouldNotRetrieveGroupLandInfoData);
            }
            // ObjectToCSV turns the retrieved object into strings filtered by data, and each
            // string is yielded to the caller as the loop reaches it.
            foreach (var entry in ScriptSerializer.ObjectToCSV(
                         data_, data))
            {
                yield return entry;
            }
        }

        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Keeps _configuration pointing at whichever configuration instance last raised
            // PropertyChanged.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
