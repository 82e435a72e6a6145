/*
 * Splits off a rectangle of land in a simulator, chosen by name or taken as the current one, after
 * loading every parcel of that simulator. The rectangle's corners come from optional southwest and
 * northeast vectors and default to the whole 0–255 region; they are rounded and put in order.
 * Unless the agent is an estate manager, each parcel overlapping the rectangle must be the agent's
 * own or grant the divide/join group power. The configuration reference follows property changes
 * and is unsubscribed on dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Constants;
using Corrade.Helpers;
using Corrade.Helpers.Bits;
using Corrade.Serialization;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Grid;
using Corrade.Structures;
using OpenMetaverse;

namespace Corrade
{
    namespace Commands.ParcelCommands
    {
        public class ParcelDivide : Command
        {
            private readonly CancellationToken _cancellationToken;
            private readonly Corrade _corrade;
            /// <summary>
            /// Not readonly because Configuration_PropertyChanged replaces it with the sender.
            /// </summary>
            private CorradeConfiguration.CorradeConfiguration _configuration;
            private Log _log;

            public ParcelDivide()
            {
            }

            public ParcelDivide(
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
                _configuration.PropertyChanged += Configuration_PropertyChanged;
            }

            protected override void Dispose(bool disposing)
            {
                // The parameterless constructor leaves this null, so Dispose must not unsubscribe
                // blindly.
                if (_configuration != null)
                {
                    _configuration.PropertyChanged -= Configuration_PropertyChanged;
                }

                base.Dispose(disposing);
            }

            public override string Name => "parceldivide";

            public override IEnumerable<string> Permissions =>
                new[] { "land" };

            protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
                int millisecondsTimeout)
            {
                var simulator = _corrade.Network.CurrentSim;
                string region;
                // A name that matches no simulator gives null from FirstOrDefault and fails below
                // rather than falling back to the current one.
                if (args.GetAs("region", out region))
                {
                    simulator = _corrade.Network.Simulators.FirstOrDefault(
                        o => string.Equals(o.Name, region, StringComparison.OrdinalIgnoreCase));
                }

                if (simulator == null)
                {
                    throw new CommandException(Error.RegionNotFound);
                }

                // The overlap check reads simulator.Parcels, so all parcels must be loaded first.
                if (!await Services.RequestAllSimParcels(
                        _corrade, simulator, millisecondsTimeout, _cancellationToken))
                {
                    throw new CommandException(Error.TimeoutGettingParcels);
                }

                Vector3 southWest;
                if (!args.GetAs("southwest", out southWest))
                {
                    // Only X and Y are used; Z is ignored.
                    southWest = new Vector3(0f, 0f, 0f);
                }

                Vector3 northEast;
                if (!args.GetAs("northeast", out northEast))
                {
                    northEast = new Vector3(255f, 255f, 0f);
                }

                // Convert.ToInt32 rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
                var x1 = Convert.ToInt32(southWest.X);
                var y1 = Convert.ToInt32(southWest.Y);
                var x2 = Convert.ToInt32(northEast.X);
                var y2 = Convert.ToInt32(northEast.Y);
                // Corners given in either order work: southwest (200,10) with northeast (50,100)
                // yields x1=50, x2=200, y1=10, y2=100.
                if (x1 > x2)
                {
                    BitTwiddling.XORSwap(ref x1, ref x2);
                }

                if (y1 > y2)
                {
                    BitTwiddling.XORSwap(ref y1, ref y2);
                }

                if (!simulator.IsEstateManager)
                {
                    // The overlap test is strict, so a parcel spanning 0..64 does not match when
                    // x1 is 64; only shared area counts, not touching edges. The test runs over a
                    // copy of the parcel dictionary.
                    foreach (var parcel in simulator.Parcels.Copy().Values.Where(
                                 p => Math.Max(p.AABBMin.X, x1) < Math.Min(p.AABBMax.X, x2) &&
                                      Math.Max(p.AABBMin.Y, y1) < Math.Min(p.AABBMax.Y, y2)))
                    {
                        // The first parcel that fails stops the command before any subdivision is
                        // requested.
                        if (parcel.OwnerID != _corrade.Self.AgentID &&
                            !await Services.HaveGroupPowers(_corrade,
                                parcel.GroupID, GroupPowers.LandDivideJoin, millisecondsTimeout, _cancellationToken))
                        {
                            throw new CommandException(Error.NoGroupPowerForCommand);
                        }
                    }
                }

                _corrade.Parcels.ParcelSubdivide(simulator, x1, y1, x2, y2);
                // The command returns no output values.
                yield break;
            }

            private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
            }
        }
    }
}
