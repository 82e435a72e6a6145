/*
 * Reads or searches stored chat logs for the caller's group, but only when message logging is
 * enabled in configuration. ExecuteCommand picks a message type from the "entity" argument and an
 * operation from "action", then hands off to GetLogs or SearchLogs. Both query the chat assemblies
 * on the Corrade instance and serialize the matches as CSV. The configuration field is replaced by
 * whichever object raises PropertyChanged, so the logging check reads the most recent
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Serialization;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace Corrade.Commands.Other;

public class Logs : Command
{
    private readonly CancellationToken _cancellationToken;
    private readonly Corrade? _corrade;
    private CorradeConfiguration.CorradeConfiguration _configuration;
    private global::Corrade.Logging.Log? _log;

    public Logs()
    {
    }

    public Logs(
        Corrade? corrade,
        CorradeConfiguration.CorradeConfiguration configuration,
        global::Corrade.Logging.Log log,
        CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
    {
        _corrade = corrade;
        _configuration = configuration;
        _log = log;
        _cancellationToken = cancellationToken;

        // Dispose removes this handler again, so the configuration's event stops holding a
        // reference to this command.
        _configuration.PropertyChanged += Configuration_PropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // The parameterless constructor never assigns the configuration, so it can be null here.
        if (_configuration is not null)
            _configuration.PropertyChanged -= Configuration_PropertyChanged;

        base.Dispose(disposing);
    }

    public override string Name => "logs";

    /// <summary>
    /// Callers need the "talk" permission to run this command.
    /// </summary>
    public override IEnumerable<string> Permissions => ["talk"];

    protected override async IAsyncEnumerable<string?> ExecuteCommand(
        CorradeConfiguration.Group group,
        Serialization.ScriptInput args,
        int millisecondsTimeout)
    {
        // This check runs before any argument is read, so a disabled setting fails the command
        // even when the arguments are valid.
        if (!_configuration.MessageLogging)
            throw new CommandException(Error.LoggingDisabled);

        // Get the command action.
        args.GetAs("action", out string action);

        // Get the entity.
        args.GetAs("entity", out string entity);

        // Entity and action are matched case-sensitively. An unmatched entity or action ends the
        // enumeration without yielding anything.
        switch (entity)
        {
            case "group":
                switch (action)
                {
                    case "get":
                        // Each matched branch yields exactly one result, the whole serialized log
                        // set, and then stops.
                        yield return await GetLogs<ChatLogs.GroupMessage>(group, args, millisecondsTimeout);
                        break;

                    case "search":
                        yield return await SearchLogs<ChatLogs.GroupMessage>(group, args, millisecondsTimeout);
                        break;
                }

                break;

            case "local":
                switch (action)
                {
                    case "get":
                        yield return await GetLogs<ChatLogs.LocalMessage>(group, args, millisecondsTimeout);
                        break;

                    case "search":
                        yield return await SearchLogs<ChatLogs.LocalMessage>(group, args, millisecondsTimeout);
                        break;
                }

                break;

            case "region":
                switch (action)
                {
                    case "get":
                        yield return await GetLogs<ChatLogs.RegionMessage>(group, args, millisecondsTimeout);
                        break;

                    case "search":
                        yield return await SearchLogs<ChatLogs.RegionMessage>(group, args, millisecondsTimeout);
                        break;
                }

                break;

            case "message":
                switch (action)
                {
                    case "get":
                        yield return await GetLogs<ChatLogs.InstantMessage>(group, args, millisecondsTimeout);
                        break;

                    case "search":
                        yield return await SearchLogs<ChatLogs.InstantMessage>(group, args, millisecondsTimeout);
                        break;
                }

                break;

            case "conference":
                switch (action)
                {
                    case "get":
                        yield return await GetLogs<ChatLogs.ConferenceMessage>(group, args, millisecondsTimeout);
                        break;

                    case "search":
                        yield return await SearchLogs<ChatLogs.ConferenceMessage>(group, args, millisecondsTimeout);
                        break;
                }

                break;
        }
    }

    /// <summary>
    /// The sender is taken to be the configuration itself and becomes the instance used by later
    /// calls.
    /// </summary>
    private void Configuration_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        _configuration = (CorradeConfiguration.CorradeConfiguration)sender!;
    }

    private async Task<string?> GetLogs<T>(CorradeConfiguration.Group group, Serialization.ScriptInput args,
        int millisecondsTimeout)
    {
        // GetAs results are ignored, so any filter the caller omits is passed on as whatever GetAs
        // leaves in its out variable.
        args.GetAs("from", out string from);
        args.GetAs("to", out string to);
        args.GetAs("firstname", out string firstname);
        args.GetAs("lastname", out string lastname);
        args.GetAs("region", out string region);

        // Filters go to the assemblies by position in the order from, to, firstname, lastname,
        // region, and this order has to stay as it is.
        var output = await _corrade!.ChatAssemblies.Get<T>(group, [
            from,
            to,
            firstname,
            lastname,
            region
        ]);

        return (string)new Serialization.CSV(output!);
    }

    private async Task<Serialization.CSV> SearchLogs<T>(CorradeConfiguration.Group group, Serialization.ScriptInput args,
        int millisecondsTimeout)
    {
        // The "data" argument holds the regular expression pattern and is mandatory.
        if (!args.GetAs("data", out string rdata))
            throw new CommandException(Error.NoDataProvided);

        // When options are absent or unreadable, the default is Compiled alone. Options the caller
        // supplies replace that default instead of adding to it.
        if (!args.GetAs("options", out RegexOptions options))
            options = RegexOptions.Compiled;

        Regex regex;
        try
        {
            // The command timeout also bounds each regex match. For example, 5000 gives a
            // five-second limit, while 0 or a negative value means matches never time out.
            regex = new Regex(rdata, options,
                millisecondsTimeout > 0
                    ? TimeSpan.FromMilliseconds(millisecondsTimeout)
                    : Regex.InfiniteMatchTimeout);
        }
        catch
        {
            // Any construction failure, such as an invalid pattern or option combination, is
            // reported as one error.
            throw new CommandException(Error.CouldNotCompileRegularExpression);
        }

        var output = await _corrade!.ChatAssemblies.Search<T>(group, regex);

        return new Serialization.CSV(output);
    }
}
