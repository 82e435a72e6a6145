/*
 * A command that returns the name of each simulator the client is connected to, one name per
 * yielded string, and requires the "land" permission. The constructor stores the client,
 * configuration, log and token and subscribes to the configuration's PropertyChanged event. Each
 * change replaces the stored configuration with the object that raised it, and Dispose removes the
 * handler before base disposal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Corrade.Serialization;
using CorradeConfiguration;
using Group = CorradeConfiguration.Group;

namespace Corrade.Commands.SimulatorCommands;

public class GetConnectedRegions : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    /// <summary>
    /// Leaves every field unset and subscribes to nothing, which is why Dispose checks the
    /// configuration for null.
    /// </summary>
    public GetConnectedRegions()
    {
    }

    public GetConnectedRegions(
        Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Logging.Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;

        // The handler stays attached until Dispose removes it.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // Null only when the parameterless constructor was used, so there is no handler to remove.
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Resolves to "getconnectedregions".
    /// </summary>
    public override string Name => nameof(GetConnectedRegions).ToLowerInvariant();

    public override IEnumerable<string> Permissions => new[] { "land" };

    protected override async IAsyncEnumerable<string> ExecuteCommand(Group group,
        ScriptInput args, int millisecondsTimeout)
    {
        // Order follows the Simulators collection, and an empty collection yields nothing; the
        // group, arguments and timeout are not read.
        foreach (var name in _corrade.Network.Simulators.Select(sim => sim.Name))
        {
            yield return name;
        }
    }

    private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The stored configuration becomes whichever instance raised the change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
