/*
 * Looks up the resource usage of one object on a parcel and streams it back as CSV values. The
 * command picks a simulator by name or uses the current one, and requires estate-manager rights
 * there. It finds the parcel at the given position, or at the agent's own position, then resolves
 * a remote parcel ID to request land resource details. The resource reply arrives through a
 * callback that completes a task, which races a timeout. The parcel entry is matched by local ID
 * and the object by UUID or exact name, then its fields are serialized with the requested data
 * selection.
 */
#region

using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Grid;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Messages;
using OpenMetaverse.Types;

#endregion

namespace Corrade.Commands.ParcelCommands
{
    public class GetParcelObjectResourceDetailData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        /// <summary>
        /// Not readonly because the change handler replaces it with the instance that raised the
        /// event.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private global::Corrade.Logging.Log _log;

        public GetParcelObjectResourceDetailData()
        {
        }

        public GetParcelObjectResourceDetailData(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            global::Corrade.Logging.Log log, CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Update on configuration change.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Unsubscribing stops the configuration from keeping this command alive; the null check
        /// covers the parameterless constructor, which leaves the field unset.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        public override string Name => "getparcelobjectresourcedetaildata";

        public override System.Collections.Generic.IEnumerable<string> Permissions => new[]
        {
            "land"
        };

        protected override async IAsyncEnumerable<string> ExecuteCommand(
            CorradeConfiguration.Group group,
            ScriptInput args,
            int millisecondsTimeout)
        {
            IEnumerable<string> extendedResult;
            var region = string.Empty;
            global::OpenMetaverse.Simulator simulator;
            // Check if region is set.
            if (args.GetAs("region", out region))
            {
                // Region names match case-insensitively; a name not among the connected simulators
                // leaves null and ends in RegionNotFound.
                simulator = _corrade.Network.Simulators.FirstOrDefault(o =>
                    string.Equals(o.Name, region, global::System.StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                simulator = _corrade.Network.CurrentSim;
            }

            if (simulator is null)
            {
                throw new CommandException(Error.RegionNotFound);
            }

            if (!simulator.IsEstateManager)
            {
                throw new CommandException(Error.NoEstatePowersForCommand);
            }

            Vector3 position;
            if (!args.GetAs("position", out position))
            {
                // Without a position, the agent's own simulator position is used, even when a
                // different region was named.
                position = _corrade.Self.SimPosition;
            }

            var getParcelAtPosition = await _corrade.GetParcelAtPosition(simulator, position, millisecondsTimeout, _cancellationToken);
            // Item1 is the success flag and Item2 the parcel, whose LocalID later selects the
            // entry in the resources reply.
            if (!getParcelAtPosition.Item1)
            {
                throw new CommandException(Error.CouldNotFindParcel);
            }

            // Resources are requested by this global parcel ID rather than the local one;
            // UUID.Zero means none was resolved.
            var parcelID = await _corrade.Parcels.RequestRemoteParcelIDAsync(
                position, simulator.Handle, simulator.ID, _cancellationToken);
            if (parcelID == UUID.Zero)
            {
                throw new CommandException(Error.CouldNotFindParcel);
            }

            var resourcesCompletionSource = new TaskCompletionSource<bool>();
            LandResourcesInfo landResourcesInfo = null;
            // The callback stores the info before completing the task, so it is already set once
            // the await returns true.
            _corrade.Parcels.GetParcelResources(parcelID, true,
                (success, info) =>
                {
                    landResourcesInfo = info;
                    resourcesCompletionSource.TrySetResult(success);
                });
            // Whichever finishes first wins, because both sides use TrySetResult. On cancellation
            // the delay is cancelled, but the continuation still runs and sets false.
            _ = Task.Delay(millisecondsTimeout, _cancellationToken).ContinueWith(
                _ => resourcesCompletionSource.TrySetResult(false), CancellationToken.None);
            if (!await resourcesCompletionSource.Task)
            {
                // A false result caused by cancellation surfaces as a cancellation exception
                // rather than a resources error.
                _cancellationToken.ThrowIfCancellationRequested();
                throw new CommandException(Error.CouldNotGetLandResources);
            }
            // The reply can list several parcels, so only the one at the requested position is
            // kept.
            var parcelResourcesDetail = landResourcesInfo.Parcels.FirstOrDefault(o => o.LocalID.Equals(getParcelAtPosition.Item2.LocalID));
            if (parcelResourcesDetail is null)
            {
                throw new CommandException(Error.CouldNotGetParcelResources);
            }

            string item;
            if (!args.GetAs(nameof(item), out item))
            {
                throw new CommandException(Error.NoItemSpecified);
            }

            UUID itemUUID;
            var uuid = UUID.TryParse(item, out itemUUID);
            // An item such as "Chair" does not parse as a UUID, so it is matched by case-sensitive
            // exact name. If several objects match, the first one is used.
            var objectResourcesDetail = uuid
                ? parcelResourcesDetail.Objects.FirstOrDefault(o => o.ID == itemUUID)
                : parcelResourcesDetail.Objects.FirstOrDefault(o =>
                    string.Equals(o.Name, item, global::System.StringComparison.Ordinal));

            if (objectResourcesDetail is null)
            {
                throw new CommandException(Error.ObjectNotFound);
            }

            CSV data;
            if (!args.GetAs("data", out data))
            {
                data = new CSV();
            }
            extendedResult = ScriptSerializer.ObjectToCSV(objectResourcesDetail, data);
            // Values are yielded one at a time to the async stream.
            foreach (var element in extendedResult)
            {
                yield return element;
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
