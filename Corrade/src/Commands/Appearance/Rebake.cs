/*
 * Implements the rebake command, gated by the grooming permission, which awaits Services.Rebake
 * and turns a false result into an error. The configuration field follows PropertyChanged events
 * until Dispose detaches the handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using Corrade.Constants;
using Corrade.Grid;
using Corrade.Logging;
using Corrade.Serialization;
using CorradeConfiguration;

#nullable enable
namespace Corrade.Commands.Appearance;

public class Rebake : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade = null!;
    private CorradeConfiguration.CorradeConfiguration _configuration = null!;
    private Log _log = null!;

    public Rebake()
    {
    }

    public Rebake(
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
        // The parameterless constructor leaves _configuration null, so an instance built that way
        // never subscribed and has nothing to detach.
        if (_configuration != null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    public override string Name => "rebake";

    public override IEnumerable<string> Permissions => ["grooming"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
        int millisecondsTimeout)
    {
        // Start rebake.
        if (!await Services.Rebake(_corrade, millisecondsTimeout, _cancellationToken))
            throw new CommandException(Error.CouldNotRebake);
        // Success produces no output values; the only signal is that no CouldNotRebake error was
        // thrown. The rebake is given the command's stored cancellation token rather than a
        // per-call one.
        yield break;
    }

    private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Swaps in the configuration instance that raised the change.
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
    }
}
