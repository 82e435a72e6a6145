#region LIBRARIES

using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using Command = Corrade.Commands.Command;

#endregion

namespace Corrade.Commands.SimulatorCommands
{
    /// <param name="CorradeCommandParameters">
    ///     <list type="table">
    ///         <listheader>
    ///             <term>parameter</term>
    ///             <description>description</description>
    ///         </listheader>
    ///         <item>
    ///             <term><strong>group</strong></term>
    ///             <description>a group name with permissions to execute the respective Corrade command</description>
    ///         </item>
    ///         <item>
    ///             <term><strong>password</strong></term>
    ///             <description>a password for the respective group</description>
    ///         </item>
    ///         <item>
    ///             <term><strong>command</strong></term>
    ///             <description><strong>setregiondebug</strong></description>
    ///         </item>
    ///         <item>
    ///             <term><strong>scripts</strong></term>
    ///             <description>
    ///                 <p>a boolean that specifies disabling scripts, <strong>true</strong> for allowing
    ///                 scripts or <strong>false</strong> for disabling scripts</p>
    ///             </description>
    ///         </item>
    ///         <item>
    ///             <term><strong>collisions</strong></term>
    ///             <description>
    ///                 <p>a boolean that specifies disabling collisions, <strong>true</strong> for
    ///                 enabling collisions or <strong>false</strong> for disabling collisions</p>
    ///             </description>
    ///         </item>
    ///         <item>
    ///             <term><strong>physics</strong></term>
    ///             <description>
    ///                 <p>a boolean that specifies disabling physics, <strong>true</strong> for enabling
    ///                 physics or <strong>false</strong> for disabling physics</p>
    ///             </description>
    ///         </item>
    ///     </list>
    /// </param>
    public class SetRegionDebug : Command
    {
        public SetRegionDebug()
        {
        }

        public SetRegionDebug(Corrade corrade,
            CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Keeps _configuration pointing at the object that last raised a change.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;

        private CorradeConfiguration.CorradeConfiguration _configuration;
        private Log _log;
        protected override void Dispose(bool disposing)
        {
            // The parameterless constructor leaves _configuration null, so there may be no handler
            // to detach.
            if (_configuration != null)
            {
                // Detach so the configuration's event no longer holds this command or calls it
                // after disposal.
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        public override string Name => "setregiondebug";

        public override IEnumerable<string> Permissions => new[] {"land"};

        protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
            ScriptInput args, int millisecondsTimeout)
        {
            // Being either an estate manager or the region owner is enough. The check runs before
            // any argument is read, so a caller without estate rights never causes a request to be
            // sent.
            if (!_corrade.Network.CurrentSim.IsEstateManager &&
                _corrade.Network.CurrentSim.SimOwner != _corrade.Self.AgentID)
            {
                throw new CommandException(Error.NoEstatePowersForCommand);
            }

            // Try to get the optional disable scripts parameter.
            if (!args.GetAs("scripts", out bool scripts))
            {
                // If this parameter has not been set, use the region's
                // settings.
                scripts =
                    !_corrade.Network.CurrentSim.Flags.HasFlag(RegionFlags.SkipScripts);
            }
            // Try to get the optional disable collisions parameter.
            if (!args.GetAs("collisions", out bool collisions))
            {
                // If this parameter has not been set, use the region's
                // settings.
                collisions =
                    !_corrade.Network.CurrentSim.Flags.HasFlag(RegionFlags.SkipCollisions);
            }
            // Try to get the optional disable physics parameter.
            if (!args.GetAs("physics", out bool physics))
            {
                // If this parameter has not been set, use the region's
                // settings.
                physics =
                    !_corrade.Network.CurrentSim.Flags.HasFlag(RegionFlags.SkipPhysics);
            }

            // The estate call takes "skip" flags, so each enable value is inverted here. A
            // parameter that was left out was read from the current flag and inverted once
            // already, so the second inversion sends that flag back unchanged. For example, with
            // SkipPhysics set and no physics argument, physics becomes false and true is sent, so
            // physics stays off.
            _corrade.Estate.SetRegionDebug(!scripts, !collisions, !physics);
            // Nothing is yielded, so a successful call returns no data.
            yield break;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Swaps in the sender as the configuration reference.
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }
    }
}
