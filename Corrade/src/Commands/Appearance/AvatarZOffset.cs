/*
 * Implements the "avatarzoffset" command, which reads or sets the agent's hover height offset.
 * Each request is callback based, so a TaskCompletionSource turns it into an awaitable result.
 * That result races a timer of the given milliseconds, and whichever completes first decides the
 * outcome. "get" yields the offset formatted with en-US culture, and "set" yields nothing. A
 * failure or timeout surfaces as a CommandException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Constants;
using CorradeConfiguration;
using Corrade.Logging;
using Corrade.Serialization;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;
using OpenMetaverse.Types;

namespace Corrade.Commands.Appearance;

public class AvatarZOffset : Command
{
  private readonly CancellationToken _cancellationToken;
  private readonly Corrade _corrade;
  private CorradeConfiguration.CorradeConfiguration _configuration;
  private Log _log;

  public AvatarZOffset()
  {
  }

  public AvatarZOffset(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
                       CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
  {
    _corrade = corrade;
    _configuration = configuration;
    _log = log;
    _cancellationToken = cancellationToken;
    // The subscription keeps _configuration current; Dispose removes it so the configuration's
    // event stops referencing this command.
    _configuration.PropertyChanged += Configuration_PropertyChanged;
  }

  public override string Name => "avatarzoffset";

  public override IEnumerable<string> Permissions => ["grooming"];

  protected override void Dispose(bool disposing)
  {
    if (_configuration is not null)
    {
      _configuration.PropertyChanged -= Configuration_PropertyChanged;
    }

    base.Dispose(disposing);
  }

  protected override async IAsyncEnumerable<string> ExecuteCommand(
      Group group, ScriptInput args, int millisecondsTimeout)
  {
    args.GetAs("action", out string action);
    switch (action)
    {
      case "get":
        // Formatting with the en-US culture keeps the decimal separator a dot, giving 0.25 rather
        // than 0,25 under a comma locale.
        yield return (await GetAgentHoverOffset(_cancellationToken, millisecondsTimeout))
            .ToString(Utils.EnUsCulture);
        yield break;
      case "set":
        // A missing or unparsable offset stops the command before any request is sent.
        if (!args.GetAs("offset", out float offset))
        {
          throw new CommandException(Error.NoOffsetProvided);
        }

        await SetAgentHoverOffset(offset, _cancellationToken, millisecondsTimeout);
        yield break;
      default:
        throw new CommandException(Error.UnknownAction);
    }
  }

  private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
  {
    _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
  }

  private async Task<float> GetAgentHoverOffset(CancellationToken cancellationToken, int millisecondsTimeout)
  {
    // The tuple carries both the callback's success flag and the hover height read from the
    // returned preferences message.
    TaskCompletionSource<(bool success, float offset)> taskCompletionSource =
        new TaskCompletionSource<(bool success, float offset)>();
    await _corrade.Self.GetAgentPreferences((success, message) => taskCompletionSource.TrySetResult((success,
                                                message.HoverHeight)), cancellationToken);
    // The timer starts only after the request call returns, and it is not awaited. ContinueWith
    // without options also runs when the token is cancelled, so cancellation also resolves the
    // source as a failure. TrySetResult turns whichever of callback or timer finishes second into
    // a no-op. With a 5000 ms timeout and no reply, the result is (false, 0) after about five
    // seconds, and the method throws.
    Task.Delay(millisecondsTimeout, cancellationToken).ContinueWith(_ => taskCompletionSource.TrySetResult((false,
                    0F)),
                CancellationToken.None);
    (bool success, float offset) result = await taskCompletionSource.Task;
    // A reply reporting failure and a timeout both arrive here as false and raise the same error.
    if (!result.success)
    {
      throw new CommandException(Error.TimeoutGettingAgentPreferences);
    }

    return result.offset;
  }

  private async Task SetAgentHoverOffset(float offset,
                                         CancellationToken cancellationToken, int millisecondsTimeout)
  {
    // Uses the same callback-versus-timer race as GetAgentHoverOffset, keeping only the success
    // flag.
    TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>();
    await _corrade.Self.SetAgentHoverZOffset(offset,
                                             (success, _) => taskCompletionSource.TrySetResult(success),
                                             cancellationToken);
    Task.Delay(millisecondsTimeout, cancellationToken).ContinueWith(_ => taskCompletionSource.TrySetResult(false),
                CancellationToken.None);
    bool result = await taskCompletionSource.Task;
    // A rejected set and a timed-out set both report the preferences-timeout error that
    // GetAgentHoverOffset also raises.
    if (!result)
    {
      throw new CommandException(Error.TimeoutGettingAgentPreferences);
    }
  }
}
