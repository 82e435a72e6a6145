/*
 * Sends the agent to its home location, first getting it off any seat or the ground and clearing
 * its animations. ExecuteCommand stands the agent when needed, awaits Grid.Helpers.Deanimate, and
 * then calls Self.GoHome, failing with UnableToGoHome if that request is refused. After a
 * successful request, an optional "fly" argument sets the flying state. The command yields no
 * output strings; success shows only as the absence of an exception.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;
using Corrade.Logging;
using CorradeConfiguration;
using OpenMetaverse;
using Corrade.Serialization;
using static Corrade.Commands.Command;
using Command = Corrade.Commands.Command;

namespace Corrade.Commands.Movement
{
    public class GoHome : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;
        
        public GoHome()
        {
        }
        
        public GoHome(
            Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration,
            Log log,
            CancellationToken cancellationToken
        ) : base(corrade, configuration, log, cancellationToken)

        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (_configuration != null)
            {
                _configuration.PropertyChanged -=
                    Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => "gohome";

        public override IEnumerable<string> Permissions => new[] { "movement" };

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group, ScriptInput args,
            int millisecondsTimeout)
        {
           // Standing is needed both when sitting on the ground and when SittingOn holds the
           // nonzero local ID of an object being sat on, so either case runs Stand before the
           // later steps.
           if (_corrade.Self.Movement.SitOnGround || _corrade.Self.SittingOn != 0)
           {
                      _corrade.Self.Stand();
           }
           // Deanimate receives the command arguments and the cancellation token. It runs after
           // standing and before the home request.
           await Grid.Helpers.Deanimate(args, _corrade, _cancellationToken);

            if (!_corrade.Self.GoHome())
            {
                // Throwing ends the enumeration, so the fly argument is never applied when the
                // home request fails.
                throw new CommandException(Error.UnableToGoHome);
            }

            // If fly is given then set the agent's flying state accordingly.
            if (args.GetAs("fly", out bool fly))
            {
                // Fly(true) starts flying and Fly(false) stops it; leaving the argument out keeps
                // the current state.
                _corrade.Self.Fly(fly);
            }

            // Ends the stream without producing any result strings.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }
    }
}
