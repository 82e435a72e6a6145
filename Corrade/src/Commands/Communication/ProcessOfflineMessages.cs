/*
 * Asks the grid to deliver the account's stored offline instant messages. It first waits for the
 * event queue service and throws CapabilityNotAvailable if that wait does not succeed within the
 * services timeout. Only then does it call RetrieveInstantMessages, and it yields no output. A
 * configuration handler keeps _configuration current, and Dispose detaches it.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Corrade.Commands.Communication;

/// <summary>
/// A command for processing the offline messages on Corrade's account.
/// </summary>
public class ProcessOfflineMessages : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private Logging.Log _log;

    public ProcessOfflineMessages()
    {
    }

    public ProcessOfflineMessages(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration,
        Logging.Log log, CancellationToken cancellationToken)
        : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    public override string Name => "processofflinemessages";

    /// <summary>
    /// Empty, so the command lists no permission of its own.
    /// </summary>
    public override IEnumerable<string> Permissions { get; } = [];

    /// <summary>
    /// Dispose resources.
    /// </summary>
    /// <param name="disposing">true if the object is being disposed directly.</param>
    protected override void Dispose(bool disposing)
    {
        // The parameterless constructor leaves _configuration null and never subscribes, so this
        // guard stops Dispose from dereferencing null.
        if (_configuration is not null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    protected override async IAsyncEnumerable<string> ExecuteCommand(CorradeConfiguration.Group group,
        Serialization.ScriptInput args, int millisecondsTimeout)
    {
        // Retrieval depends on the event queue, so this wait has to come first; it also honours
        // the command's cancellation token.
        bool success =
            await Grid.Services.WaitForEventQueue(_corrade, Constants.Corrade.servicesTimeout, this._cancellationToken).ConfigureAwait(false);

        if (!success)
        {
            throw new CommandException(Error.CapabilityNotAvailable);
        }

        await _corrade.Self.RetrieveInstantMessages(this._cancellationToken).ConfigureAwait(false);
        // No data is returned, so success shows only as finishing without an exception.
        yield break;
    }

    /// <summary>
    /// Handles Corrade configuration changes.
    /// </summary>
    /// <param name="sender">The Corrade configuration object.</param>
    /// <param name="e">The property that was changed.</param>
    private void Configuration_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
    }
}
