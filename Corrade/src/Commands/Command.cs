/*
 * Base class for commands. Execute requires a group and a password in the request, resolves a
 * group given as a UUID to its name, looks up the configured group and authenticates against it,
 * then checks the group's permissions against those the command declares. It then notifies
 * bindings and subscribers that the command started and collects the subclass's ExecuteCommand
 * output. That output can be filtered through chained sift actions, and success or failure is
 * recorded in a result dictionary. Stopped notifications fire from a finally block, unconsumed
 * request arguments are merged into the result, and when a callback URL was given the result is
 * posted through the group's HTTP client.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Corrade.Clients.HTTP;
using Corrade.Grid;
using Corrade.Helpers.Globalization;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization;
using CorradeConfiguration;
using OpenMetaverse.Types;
using OpenMetaverse;
using Group = CorradeConfiguration.Group;

namespace Corrade.Commands
{
    /// <summary>
    /// Defines the base command for Corrade.
    /// </summary>
    public abstract class Command : IDisposable
    {
        /// <summary>
        /// Passed to group resolution, both async enumerations and every HTTP post, so cancelling
        /// it aborts whichever of these is in progress.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        /// <summary>
        /// Not readonly because Configuration_PropertyChanged replaces it with the configuration
        /// that raised the change.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;
        private bool _disposedValue;

        /// <summary>
        /// Command name.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Permissions the calling group must hold; when the sequence is empty, Execute skips the
        /// permission check entirely.
        /// </summary>
        public abstract IEnumerable<string> Permissions { get; }

        /// <summary>
        /// Leaves every field at its default and makes no configuration subscription.
        /// </summary>
        protected Command()
        {
        }

        protected Command(
            Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // The subscription keeps _configuration pointing at whichever configuration object
            // last raised PropertyChanged.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The cast assumes the sender is a CorradeConfiguration; any other sender type throws
            // InvalidCastException here.
            _configuration = (CorradeConfiguration.CorradeConfiguration) sender;
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <param name="args">Arguments to execute the command with.</param>
        /// <returns>Dictionary with result.</returns>
        public async Task<Dictionary<string, object>> Execute(ScriptInput args)
        {
            // Every early return before authentication yields null instead of a result dictionary,
            // and no callback is sent because the callback argument has not been read yet.
            if (!args.GetAs("group", out string groupName))
            {
                _log.Warn(
                    new LogMessage(Strings.Group_not_supplied_for_command,
                        groupName));
                return null;
            }

            if (!args.GetAs("password", out string password))
            {
                _log.Warn(
                    new LogMessage(Strings.Password_not_supplied_for_command,
                        groupName));
                return null;
            }

            // A group may be named either by UUID or by name; a UUID is resolved to its name
            // within servicesTimeout, so the configuration lookup below always works by name.
            if (UUID.TryParse(
                    groupName,
                    out UUID groupUUID))
            {
                (bool success, string name) = await Resolvers.GroupUUIDToName(
                    _corrade, groupUUID, Constants.Corrade.servicesTimeout, _cancellationToken);
                if (!success)
                {
                    _log.Error(
                        new LogMessage(
                            Strings.Could_not_retrieve_group_name));
                    return null;
                }

                groupName = name;
            }

            if (!_configuration.Groups.TryGet(groupName, out Group group))
            {
                _log.Error(
                    new LogMessage(Strings.Supplied_group_for_command_not_configured,
                        groupName));
                return null;
            }

            // Authentication failures are logged at Info level, while the earlier lookup failures
            // are logged at Error level.
            if (!_corrade.Authentication.Authenticate(password, group))
            {
                _log.Info(
                    new LogMessage(Strings.Authentication_failure,
                        group.Name));
                return null;
            }

            // Read only after authentication, so a callback can be sent only for an authenticated
            // request.
            bool hasCallback = args.GetAs("callback", out string callback);
            Dictionary<string, object> result = new Dictionary<string, object>();

            if (args.GetAs("command", out string commandName))
            {
                result.Add("command", commandName);
            }

            // The current time is converted to UTC and written with six fractional digits and a
            // trailing Z.
            result.Add("time", DateTime.Now.ToUTC().ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ"));

            // Permissions.Any() short-circuits, so a command that declares no permissions runs for
            // any authenticated group.
            if (Permissions.Any() && !group.Permissions.Contains(Permissions))
            {
                // Status is stored as the decimal string of the enumeration value cast to uint,
                // matching how CommandException statuses are reported.
                result.Add("status", ((uint) Enumerations.ErrorStatus.NoPermissions).ToString());
                result.Add("error", Strings.no_Corrade_permissions);
                // This path posts the callback itself and returns before the argument merge, so a
                // permission error result carries only command, time, status and error; the client
                // is looked up by group.Name.
                if (hasCallback && _corrade.GroupHTTPClients.TryGetClient(group.Name, out HttpClient httpClient))
                {
                    using (ScriptOutput scriptOutput = new ScriptOutput(_configuration))
                    {
                        string resultPayload = scriptOutput.Process(result);
                        PostResult postResult = await httpClient.Post(
                            callback,
                            resultPayload,
                            _cancellationToken);

                        // When the post threw, no status code is available, so the result is
                        // returned after logging without checking one.
                        if (postResult.Exception is not null)
                        {
                            _log.Warn(new LogMessage(
                                Strings.HTTP_request_failed,
                                postResult.Exception.Message));
                            _log.Warn(new LogMessage(
                                Strings.No_response_to_callback_delivery,
                                callback));

                            return result;
                        }

                        // A non-OK response is only logged; the caller still receives the same
                        // result dictionary.
                        if (postResult.StatusCode != HttpStatusCode.OK)
                        {
                            _log.Warn(new LogMessage(
                                Strings.Failed_delivering_callback,
                                callback,
                                postResult.StatusCode));
                        }
                    }
                }

                return result;
            }

            try
            {
                // Bindings are awaited before the OnCommandStartedExecuting subscribers are
                // raised, so they observe the start first.
                CommandStartedExecutingEventArgs commandStartedExecutingEventArgs =
                    new CommandStartedExecutingEventArgs(commandName);

                // Signal to bindings.
                await _corrade.NotificationAssemblies.Execute(
                    "command",
                    commandStartedExecutingEventArgs);

                OnCommandStartedExecuting?.Invoke(this, commandStartedExecutingEventArgs);

                // Without a "timeout" argument, the command runs with the services timeout.
                if (!args.GetAs("timeout", out int millisecondsTimeout))
                {
                    millisecondsTimeout = Constants.Corrade.servicesTimeout;
                }

                // The whole output is buffered because Sift needs the complete sequence before it
                // can apply each action in turn.
                List<string> victims = new List<string>();
                await foreach (string data in ExecuteCommand(group, args, millisecondsTimeout).WithCancellation(
                                   _cancellationToken))
                {
                    victims.Add(data);
                }

                if (args.GetAs("sift",
                        out CSV sifts))
                {
                    List<string> resultSet = new List<string>();
                    await foreach (string sifted in Sift(victims, sifts).WithCancellation(_cancellationToken))
                    {
                        resultSet.Add(sifted);
                    }

                    // "data" is added only when at least one sifted item is non-empty; for
                    // example, a result of ["", ""] leaves the key out.
                    if (resultSet.Count != 0 && !resultSet.All(string.IsNullOrEmpty))
                    {
                        result.Add("data", resultSet);
                    }
                }
                else
                {
                    // Without sifting, the same rule applies: an empty output or one made only of
                    // empty strings adds no "data" key.
                    if (victims.Count != 0)
                    {
                        if (!victims.All(string.IsNullOrEmpty))
                        {
                            result.Add("data", victims);
                        }
                    }
                }

                // Success is stored as the string "True" rather than a boolean, like "False" in
                // both catch blocks.
                result.Add("success", "True");
            }
            catch (CommandException ex)
            {
                // A CommandException is the expected way for a subclass to report a failure; its
                // status and description go into the result, and its data is added only when
                // non-empty.
                result.Add("status", ex.Status);
                result.Add("error", ex.Description);
                if (!string.IsNullOrEmpty(ex.Data))
                {
                    result.Add("data", ex.Data);
                }

                result.Add("success", "False");
            }
            catch (Exception ex)
            {
                // Any other exception is logged with its stack, and the caller gets only the
                // generic error and the Unknown status.
                _log.Error(
                    new LogMessage(Strings.Unknown_command_execution_error,
                        ex.Message),
                    ex);
                result.Add("status", ((uint) Enumerations.ErrorStatus.Unknown).ToString());
                result.Add("error", Strings.general_error);
                result.Add("success", "False");
            }
            finally
            {
                // Running in finally guarantees that a stopped notification follows every started
                // one, whether execution succeeded or threw.
                CommandStoppedExecutingEventArgs commandStoppedExecutingEventArgs =
                    new CommandStoppedExecutingEventArgs(commandName);

                // Signal to bindings.
                await _corrade.NotificationAssemblies.Execute(
                    "command",
                    commandStoppedExecutingEventArgs);

                OnCommandStoppedExecuting?.Invoke(this, commandStoppedExecutingEventArgs);
            }

            /* Merge in any arguments to the result. */
            foreach ((string key, object value) in args)
            {
                // Keys already set by the command win, so a request argument never overwrites
                // status, error or data; for example, a request "data" argument survives only when
                // the command produced no data.
                if (!result.ContainsKey(key))
                {
                    // Array values are wrapped in CSV so they serialize as a list; every other
                    // value is stored as its ToString text.
                    if (value is string[] csv)
                    {
                        result.Add(key, new CSV(csv));
                        continue;
                    }

                    result.Add(key, value.ToString());
                }
            }

            // The callback is sent after the merge, so it includes the echoed arguments; the
            // client is looked up by groupName, which holds the resolved name when a UUID was
            // supplied.
            if (hasCallback)
            {
                await SendCallback(groupName, result, callback);
            }

            return result;
        }

        /// <summary>
        /// Sift command.
        /// </summary>
        /// <param name="data">data to be sifted</param>
        /// <param name="sifts">sifts to apply on the data</param>
        /// <returns>a list of matching objects or an empty list</returns>
        private async IAsyncEnumerable<string> Sift(IEnumerable<string> data, CSV sifts)
        {
            // Sift arguments come in action and seed pairs, each URL-decoded; for example,
            // "a,1,b,2" applies action a with seed 1, then applies action b with seed 2 to what a
            // returned.
            foreach ((string item1, string item2) in sifts.ToKeyValue())
            {
                string action = WebUtility.UrlDecode(item1);
                string seed = WebUtility.UrlDecode(item2);

                // Get the correct sift command
                List<string> sifted = new List<string>();
                await foreach (string result in _corrade.SiftAssemblies.Execute(action, data, seed)
                                   .WithCancellation(_cancellationToken))
                {
                    sifted.Add(result);
                }

                // Each action's output is fully materialized and becomes the input of the next
                // pair, so filters narrow the data cumulatively.
                data = sifted;
            }

            // Items are yielded only after every sift pair has run.
            foreach (string victim in data)
                yield return victim;
        }

        /// <summary>
        /// Sends a callback to the server with the result of a command.
        /// </summary>
        /// <param name="group">group issuing command</param>
        /// <param name="result">the result to send</param>
        /// <param name="url">the URL to send it to</param>
        private async Task SendCallback(string group, IDictionary<string, object> result, string url)
        {
            // When the group has no HTTP client, the callback is dropped without logging.
            if (!_corrade.GroupHTTPClients.TryGetClient(group,
                    out HttpClient httpClient))
            {
                return;
            }

            using (ScriptOutput scriptOutput = new ScriptOutput(_configuration))
            {
                // The payload is formatted according to the current configuration, and the
                // ScriptOutput is disposed once the post completes.
                string payload = scriptOutput.Process(result);
                _log.Debug(new LogMessage(Strings.Sending_callback, url));
                PostResult postResult = await httpClient.Post(
                    url,
                    payload,
                    _cancellationToken);

                if (postResult.Exception is not null)
                {
                    _log.Warn(new LogMessage(
                        Strings.HTTP_request_failed,
                        postResult.Exception.Message));
                    _log.Warn(new LogMessage(
                        Strings.No_response_to_callback_delivery,
                        url));
                    return;
                }

                if (postResult.StatusCode != HttpStatusCode.OK)
                {
                    _log.Warn(new LogMessage(
                        Strings.Failed_delivering_callback,
                        url,
                        postResult.StatusCode));
                }
            }
        }

        /// <summary>
        /// Subclasses yield their output lines here, honour millisecondsTimeout, and throw
        /// CommandException to report failures that Execute turns into a status and error.
        /// </summary>
        protected abstract IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args, int millisecondsTimeout);

        /// <summary>
        /// Event called when the command starts executing.
        /// </summary>
        public event EventHandler<CommandStartedExecutingEventArgs> OnCommandStartedExecuting;

        /// <summary>
        /// Event called when the command stops executing.
        /// </summary>
        public event EventHandler<CommandStoppedExecutingEventArgs> OnCommandStoppedExecuting;

        /// <summary>
        /// The base implementation only records that disposal happened; subclasses override it to
        /// release their own resources and call this once done.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                _disposedValue = true;
            }
        }

        /// <summary>
        /// Calls Dispose(true), so repeated calls pass the _disposedValue guard only once.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
