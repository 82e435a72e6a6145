/*
 * Sets the region's water height, terrain raise and lower limits, and sun settings in one estate
 * call. Only an estate manager or the region owner may run it. Each setting comes from a named
 * argument when present. Otherwise water height and the fixed-sun flag are copied from the current
 * region, while the limits, estate-sun flag and sun position take constant defaults. As a result,
 * omitting those four arguments resets them rather than keeping their present values.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Constants;
using Corrade.Helpers.Bits;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade
{
    namespace Commands
    {
        namespace SimulatorCommands
        {
            public class SetRegionTerrainVariables : Command
            {
                private readonly CancellationToken _cancellationToken;
                private readonly Corrade _corrade;
                private readonly global::Corrade.Logging.Log _log;
                /// <summary>
                /// Reassigned by Configuration_PropertyChanged, so it cannot be readonly.
                /// </summary>
                private CorradeConfiguration.CorradeConfiguration _configuration;

                public SetRegionTerrainVariables()
                {
                }

                public SetRegionTerrainVariables(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
                    global::Corrade.Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log,
                    cancellationToken)
                {
                    _corrade = corrade;
                    _configuration = configuration;
                    _log = log;
                    _cancellationToken = cancellationToken;
                    // Removed again in Dispose; the parameterless constructor never subscribes,
                    // which is why Dispose checks for null.
                    _configuration.PropertyChanged += Configuration_PropertyChanged;
                }

                protected override void Dispose(bool disposing)
                {
                    if (_configuration != null)
                        _configuration.PropertyChanged -= Configuration_PropertyChanged;
                    base.Dispose(disposing);
                }

                public override string Name => "setregionterrainvariables";

                public override IEnumerable<string> Permissions => ["land"];

                protected override async IAsyncEnumerable<string> ExecuteCommand(
                    CorradeConfiguration.Group group, ScriptInput args, int millisecondsTimeout)
                {
                    // The command is refused only when the bot is neither estate manager nor
                    // region owner.
                    if (!_corrade.Network.CurrentSim.IsEstateManager &&
                        !_corrade.Network.CurrentSim.SimOwner.Equals(_corrade.Self.AgentID))
                        throw new CommandException(Error.NoEstatePowersForCommand);

                    // Defaulting to the region's present water height means that leaving it out
                    // does not move the water.
                    if (!args.GetAs("waterheight", out float waterHeight))
                        waterHeight = _corrade.Network.CurrentSim.WaterHeight;

                    // The raise limit defaults to 4 and the lower limit to -4, not to the region's
                    // current limits.
                    if (!args.GetAs("terrainraiselimit",
                            out float terrainRaiseLimit))
                        terrainRaiseLimit = 4f;

                    if (!args.GetAs("terrainlowerlimit",
                            out float terrainLowerLimit))
                        terrainLowerLimit = -4f;

                    // Defaults to true when the argument is absent or cannot be read as a bool.
                    if (!args.GetAs("useestatesun", out bool useEstateSun))
                        useEstateSun = true;

                    // Read from the region's SunFixed flag, so the fixed-sun state is kept when
                    // the argument is not given.
                    if (!args.GetAs("fixedsun", out bool fixedSun))
                        fixedSun = _corrade.Network.CurrentSim.Flags.IsMaskFlagSet(RegionFlags.SunFixed);

                    // A constant default of 6, not the region's current sun position.
                    if (!args.GetAs("sunposition", out float sunPosition))
                        sunPosition = 6f;

                    // The argument order must match the signature: water, raise, lower, estate
                    // sun, fixed sun, sun position.
                    _corrade.Estate.SetTerrainVariables(waterHeight, terrainRaiseLimit, terrainLowerLimit, useEstateSun,
                        fixedSun, sunPosition);

                    yield break;
                }

                private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
                {
                    _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
                }
            }
        }
    }
}
