/*
 * Pauses a simulator the bot is connected to. By default that is the current region; a "region"
 * argument selects one of the connected simulators by name. The command fails when no simulator
 * matches or when the bot is not estate manager there. Unlike the terrain commands, region
 * ownership alone is not accepted. It produces no output lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Corrade.Constants;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade
{
    namespace Commands
    {
        namespace SimulatorCommands
        {
            public class SimulatorPause : Command
            {
                private readonly CancellationToken _cancellationToken;
                private readonly Corrade _corrade;
                private readonly global::Corrade.Logging.Log _log;
                /// <summary>
                /// Replaced by Configuration_PropertyChanged on each configuration change.
                /// </summary>
                private CorradeConfiguration.CorradeConfiguration _configuration;

                public SimulatorPause()
                {
                }

                public SimulatorPause(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
                    global::Corrade.Logging.Log log, CancellationToken cancellationToken) : base(corrade, configuration, log,
                    cancellationToken)
                {
                    _corrade = corrade;
                    _configuration = configuration;
                    _log = log;
                    _cancellationToken = cancellationToken;
                    // Matched by the unsubscribe in Dispose, which is skipped for instances built
                    // with the parameterless constructor.
                    _configuration.PropertyChanged += Configuration_PropertyChanged;
                }

                protected override void Dispose(bool disposing)
                {
                    if (_configuration != null)
                        _configuration.PropertyChanged -= Configuration_PropertyChanged;
                    base.Dispose(disposing);
                }

                public override string Name => "simulatorpause";

                public override IEnumerable<string> Permissions => ["land"];

                protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
                    int millisecondsTimeout)
                {
                    OpenMetaverse.Simulator sim = _corrade.Network.CurrentSim;
                    // The name match ignores case and takes the first match; an unmatched name
                    // makes sim null rather than falling back to the current region.
                    if (args.GetAs("region", out string region))
                        sim = _corrade.Network.Simulators.FirstOrDefault(
                            o => string.Equals(o.Name, region, StringComparison.OrdinalIgnoreCase));

                    // Reached when the named region is not among the connected simulators.
                    if (sim is null)
                        throw new CommandException(Error.RegionNotFound);

                    // Checked on the selected simulator, not the current one, so naming another
                    // region requires estate powers there.
                    if (!sim.IsEstateManager)
                        throw new CommandException(Error.NoEstatePowersForCommand);
                    // The pause request goes directly to the chosen simulator object.
                    sim.Pause();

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
