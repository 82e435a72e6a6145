/*
 * Implements the "version" command, which needs no permissions and yields one string: the Corrade
 * version constant. Its configuration field follows PropertyChanged from the configuration until
 * Dispose unsubscribes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using CorradeConfiguration;

namespace Corrade.Commands.Other;

public class Version : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade _corrade;
    private readonly Logging.Log _log;
    private CorradeConfiguration.CorradeConfiguration _configuration;

    /// <summary>
    /// Leaves _configuration null, which is why Dispose checks it before unsubscribing.
    /// </summary>
    public Version()
    {
    }

    public Version(Corrade corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        Logging.Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    /// <summary>
    /// Detaches the handler so the configuration no longer holds a reference to this command.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (_configuration is not null)
        {
            _configuration.PropertyChanged -= Configuration_PropertyChanged;
        }

        base.Dispose(disposing);
    }

    public override string Name => "version";

    public override IEnumerable<string> Permissions => [];

    protected override async IAsyncEnumerable<string> ExecuteCommand(Group group,
        Serialization.ScriptInput args,
        int millisecondsTimeout)
    {
        // Ignores the group, arguments and timeout; the reply is the same on every call.
        yield return global::Corrade.Constants.Corrade.CorradeVersion;
    }

    /// <summary>
    /// Replaces the stored configuration with the instance that raised the event.
    /// </summary>
    private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
    }
}
