/*
 * Answers a script command that lists avatars near the bot and turns each into CSV lines.
 * ExecuteCommand reads the "entity" argument and picks one of three gatherers: a fixed range, the
 * parcel at a position, or the whole current region. Each gatherer finds avatars within a radius
 * of the bot, asks the bot to refresh their data, and only then yields them. Each avatar is
 * serialized with the fields named in "data". The configuration reference is replaced on every
 * property change and unsubscribed on dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Grid;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;
using OpenMetaverse.Types;

namespace Corrade.Commands.Avatars
{
    public class GetAvatarsData : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        /// <summary>
        /// Not readonly because Configuration_PropertyChanged replaces it with the event's sender.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        private Logging.Log _log;

        /// <summary>
        /// Leaves every field at its default, so _configuration stays null and Dispose skips the
        /// unsubscribe.
        /// </summary>
        public GetAvatarsData()
        {
        }

        public GetAvatarsData(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Logging.Log log,
            CancellationToken cancellationToken)
            : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Paired with the removal in Dispose so the configuration's event does not keep
            // calling this command after disposal.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // Guards against an instance built with the parameterless constructor, where no
            // handler was ever added.
            if (_configuration != null)
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            base.Dispose(disposing);
        }

        public override string Name => "getavatarsdata";

        public override IEnumerable<string> Permissions => ["interact"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // The success flag is not checked; any value that matches none of the three cases ends
            // in UnknownEntity.
            args.GetAs("entity", out string entity);

            // Without a "data" argument an empty CSV is passed on to ObjectToCSV as the field
            // selection.
            if (!args.GetAs("data", out CSV data))
            {
                data = new CSV();
            }

            switch (entity)
            {
                case "range":
                    // WithCancellation passes the token to the enumerator, and the gatherers also
                    // use _cancellationToken in their own awaits.
                    await foreach (var rangeAvatar in GetRangeAvatars(args, millisecondsTimeout)
                                       .WithCancellation(_cancellationToken))
                    {
                        // One avatar can give several CSV strings; they are yielded in order, so
                        // the output is a flat sequence across all avatars.
                        foreach (var rangeAvatarCSV in ScriptSerializer.ObjectToCSV(rangeAvatar, data))
                            yield return rangeAvatarCSV;
                    }

                    break;
                case "parcel":
                    await foreach (var parcelAvatar in GetParcelAvatars(args, millisecondsTimeout)
                                       .WithCancellation(_cancellationToken))
                    {
                        foreach (var parcelAvatarCSV in ScriptSerializer.ObjectToCSV(parcelAvatar, data))
                            yield return parcelAvatarCSV;
                    }

                    break;
                case "region":
                    await foreach (var regionAvatar in GetRegionAvatars(millisecondsTimeout)
                                       .WithCancellation(_cancellationToken))
                    {
                        foreach (var regionAvatarCSV in ScriptSerializer.ObjectToCSV(regionAvatar, data))
                            yield return regionAvatarCSV;
                    }

                    break;
                default:
                    throw new CommandException(Error.UnknownEntity);
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        private async IAsyncEnumerable<Avatar> GetRegionAvatars(int millisecondsTimeout)
        {
            // The search radius for the whole region is the farthest parcel corner from the bot,
            // taken over every parcel, so the sphere reaches every parcel's corners. The two mixed
            // corners use Z = 0. For example, with the bot at (0,0,0) and a parcel spanning
            // (0,0,0) to (256,256,0), the radius is about 362 m. The region's parcels are
            // downloaded first, as the simulator holds only those fetched before.
            if (!await _corrade.RequestAllSimParcels(_corrade.Network.CurrentSim, millisecondsTimeout,
                    _cancellationToken))
                throw new CommandException(Error.TimeoutGettingParcels);
            var range = _corrade.Network.CurrentSim.Parcels.Copy().Values.Select(parcel => new[]
            {
                Vector3.Distance(_corrade.Self.SimPosition, parcel.AABBMin),
                Vector3.Distance(_corrade.Self.SimPosition, parcel.AABBMax),
                Vector3.Distance(_corrade.Self.SimPosition,
                    new Vector3(parcel.AABBMin.X, parcel.AABBMax.Y, 0)),
                Vector3.Distance(_corrade.Self.SimPosition,
                    new Vector3(parcel.AABBMax.X, parcel.AABBMin.Y, 0))
            }.Max()).Max();

            // Materialized once so that the avatars updated below are exactly the ones yielded.
            var regionAvatars = _corrade.GetAvatars(range, _cancellationToken).ToArray();

            // All avatars are refreshed before the first one is yielded, so callers see updated
            // data.
            await _corrade.UpdateAvatars(millisecondsTimeout, [.. regionAvatars],
                cancellationToken: _cancellationToken);

            foreach (var regionAvatar in regionAvatars)
                yield return regionAvatar;
        }

        private async IAsyncEnumerable<Avatar> GetParcelAvatars(ScriptInput args, int millisecondsTimeout)
        {
            // The position defaults to the bot's own position. A "region" name is matched without
            // regard to case, and no match gives null, which ends in RegionNotFound.
            var position = args.GetAs("position", out Vector3 p) ? p : _corrade.Self.SimPosition;
            var simulator = _corrade.Network.CurrentSim;

            if (args.GetAs("region", out string region))
                simulator = _corrade.Network.Simulators.FirstOrDefault(sim =>
                    string.Equals(sim.Name, region, StringComparison.OrdinalIgnoreCase));

            if (simulator == null)
                throw new CommandException(Error.RegionNotFound);

            var getParcelAtPosition =
                await _corrade.GetParcelAtPosition(simulator, position, millisecondsTimeout,
                    _cancellationToken);

            // Item1 is the success flag and Item2 the parcel found at the position.
            if (!getParcelAtPosition.Item1)
                throw new CommandException(Error.CouldNotFindParcel);

            // The radius is the farthest parcel corner from the bot. For example, with the bot at
            // (10,10,0) and a parcel from (0,0,0) to (64,64,0), the four distances are about 14.1,
            // 76.4, 54.9 and 54.9, so the radius is about 76.4 m.
            var maxDistance = new[]
            {
                Vector3.Distance(_corrade.Self.SimPosition,
                    getParcelAtPosition.Item2.AABBMin),
                Vector3.Distance(_corrade.Self.SimPosition,
                    getParcelAtPosition.Item2.AABBMax),
                Vector3.Distance(_corrade.Self.SimPosition,
                    new Vector3(getParcelAtPosition.Item2.AABBMin.X, getParcelAtPosition.Item2.AABBMax.Y, 0)),
                Vector3.Distance(_corrade.Self.SimPosition,
                    new Vector3(getParcelAtPosition.Item2.AABBMax.X, getParcelAtPosition.Item2.AABBMin.Y, 0))
            }.Max();

            // The sphere covers the whole parcel but also reaches beyond it, so IsVectorInParcel
            // keeps only the avatars whose position lies inside the parcel.
            var parcelAvatars = _corrade.GetAvatars(maxDistance, _cancellationToken)
                .Where(avatar => Grid.Helpers.IsVectorInParcel(avatar.Position, getParcelAtPosition.Item2))
                .ToList();

            // Only the filtered avatars are refreshed, and they are all refreshed before any is
            // yielded.
            await _corrade.UpdateAvatars(millisecondsTimeout, parcelAvatars, cancellationToken: _cancellationToken);

            foreach (var avatar in parcelAvatars)
                yield return avatar;
        }

        private async IAsyncEnumerable<Avatar> GetRangeAvatars(ScriptInput args, int millisecondsTimeout)
        {
            // Without a "range" argument the bot's camera far distance sets the radius.
            var range = args.GetAs("range", out float r) ? r : _corrade.Self.Movement.Camera.Far;

            // Materialized so that the same set is updated and then yielded.
            var rangeAvatars = _corrade.GetAvatars(range, _cancellationToken).ToArray();

            await _corrade.UpdateAvatars(millisecondsTimeout, [.. rangeAvatars],
                cancellationToken: _cancellationToken);

            foreach (var rangeAvatar in rangeAvatars)
                yield return rangeAvatar;
        }
    }
}
