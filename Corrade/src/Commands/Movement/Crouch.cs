/*
 * Starts or stops the agent's crouch, depending on whether the "action" argument is "start" or
 * "stop". Before crouching, it stands the agent up if seated on the ground or on an object and
 * clears animations through Deanimate. It yields no output values.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Corrade.Constants;
using Corrade.Structures;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Serialization;

namespace Corrade.Commands.Movement;

public class Crouch : Command
{
    private readonly Corrade _corrade;
    private readonly CancellationToken _cancellationToken;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Log _log;

    public Crouch()
    {
    }

    public Crouch(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log, CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null) _configuration.PropertyChanged -= Configuration_PropertyChanged;
        base.Dispose(disposing);
    }

    public override string Name => "crouch";

    public override IEnumerable<string> Permissions => ["movement"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args, int millisecondsTimeout)
    {
        args.GetAs("action", out string action);
        // The match is case-sensitive, so only the exact lower-case words reach the crouch;
        // anything else, including a missing action, throws UnknownAction.
        switch (action)
        {
            case "start":
            case "stop":
                // A SittingOn value other than zero means the agent is seated on an object;
                // standing comes first so the agent is upright before animations are cleared and
                // the crouch is set.
                if (_corrade.Self.Movement.SitOnGround || _corrade.Self.SittingOn != 0U)
                    _corrade.Self.Stand();
                await Grid.Helpers.Deanimate(args, _corrade, _cancellationToken);
                // Passes true for "start" and false for "stop"; after the switch, the ignore-case
                // comparison only ever sees lower-case input.
                _corrade.Self.Crouch(string.Equals(action, "start", StringComparison.OrdinalIgnoreCase));
                break;
            default:
                throw new CommandException(Error.UnknownAction);
        }

        // Callers get no values, only normal completion or the thrown error.
        yield break;
    }

    private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
