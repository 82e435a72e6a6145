/*
 * Toggles or reports the bot's typing indicator through a "typing" command needing the "grooming"
 * permission. Enable and disable start or stop the typing animation, set or clear the typing bit
 * in the movement state, push a movement update and send a matching start or stop typing chat.
 * "get" yields whether the typing animation is among the signaled animations.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Corrade.Constants;
using Corrade.Helpers.Bits;
using CorradeConfiguration;
using Group = CorradeConfiguration.Group;
using Corrade.Serialization;
using OpenMetaverse;

namespace Corrade.Commands.Communication;

public class Typing : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    public Typing()
    {
    }

    public Typing(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Logging.Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        // The handler is removed in Dispose, so each instance must be disposed to drop it.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => "typing";

    public override IEnumerable<string> Permissions => ["grooming"];

    protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, Serialization.ScriptInput args,
        int millisecondsTimeout)
    {
        args.GetAs("action", out string action);
        // There is no default case: an unrecognized or missing action does nothing and yields no
        // result.
        switch (action)
        {
            case "enable":
                _corrade.Self.AnimationStart(Animations.TYPE, true);
                // Changing the flag alone reaches nobody; the SendUpdate call that follows is what
                // transmits the new state.
                BitTwiddling.SetMaskFlag(ref _corrade.Self.Movement.State, AgentState.Typing);
                _corrade.Self.Movement.SendUpdate(true);
                // An empty message on channel 0 with this chat type carries no text and only
                // signals typing.
                _corrade.Self.Chat(string.Empty, 0, ChatType.StartTyping);
                break;
            case "disable":
                _corrade.Self.AnimationStop(Animations.TYPE, true);
                BitTwiddling.UnsetMaskFlag(ref _corrade.Self.Movement.State, AgentState.Typing);
                _corrade.Self.Movement.SendUpdate(true);
                _corrade.Self.Chat(string.Empty, 0, ChatType.StopTyping);
                break;
            case "get":
                // This checks signaled animations, not the movement flag set above.
                yield return _corrade.Self.SignaledAnimations.ContainsKey(Animations.TYPE).ToString();
                break;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (_configuration != null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
