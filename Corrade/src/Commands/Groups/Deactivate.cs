/*
 * Implements the "deactivate" group command, which needs the "grooming" permission and calls
 * ActivateGroup with UUID.Zero, yielding no output. The constructor subscribes to the
 * configuration's change events, so the stored configuration is replaced by whichever object
 * raised one. Dispose unsubscribes before base disposal.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;

namespace Corrade.Commands.Groups;

public class Deactivate : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private Log _log;
    private CorradeConfiguration.CorradeConfiguration _configuration;

    /// <summary>
    /// Leaves every field at its default, so _configuration stays null.
    /// </summary>
    public Deactivate()
    {
    }

    public Deactivate(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) :
        base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // Needed because the parameterless constructor never sets _configuration or subscribes.
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    public override string Name => "deactivate";

    public override IEnumerable<string> Permissions => new[] { "grooming" };

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, Serialization.ScriptInput args,
        int millisecondsTimeout)
    {
        _corrade.Groups.ActivateGroup(UUID.Zero);
        // Ends the async stream immediately, so callers receive zero result lines.
        yield break;
    }

    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Runs on any property change, whichever property it was.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
