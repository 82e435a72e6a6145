/*
 * Runs an HTTP request for a group and returns the outcome as a flat sequence of alternating key
 * and value strings. ExecuteCommand reads type, action and URL from the script input, looks up the
 * group's HTTP client and hands off to one of four verb helpers. Each helper sends the request,
 * logs a warning and yields nothing if the client reports an exception, and otherwise yields
 * "status" with the numeric code and, when a body exists, "body" encoded by GetResponseData. The
 * configuration reference is kept current through a PropertyChanged subscription that Dispose
 * removes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Corrade.Events;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization;
using CorradeConfiguration;

namespace Corrade.Commands.Other
{
    public class HTTP : Command
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Corrade _corrade;
        private readonly Log _log;
        /// <summary>
        /// Not readonly because Configuration_PropertyChanged replaces it whenever the
        /// configuration raises a change.
        /// </summary>
        private CorradeConfiguration.CorradeConfiguration _configuration;

        /// <summary>
        /// Leaves every field at its default and subscribes to nothing, so _configuration stays
        /// null here.
        /// </summary>
        public HTTP()
        {
        }

        public HTTP(Corrade corrade, CorradeConfiguration.CorradeConfiguration configuration, Log log,
            CancellationToken cancellationToken) : base(corrade, configuration, log, cancellationToken)
        {
            _corrade = corrade;
            _configuration = configuration;
            _log = log;
            _cancellationToken = cancellationToken;
            // Without the matching unsubscribe in Dispose, the configuration's event would keep
            // this command reachable.
            _configuration.PropertyChanged += Configuration_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // Needed for instances built with the parameterless constructor, where no subscription
            // was made.
            if (_configuration is not null)
            {
                _configuration.PropertyChanged -= Configuration_PropertyChanged;
            }

            base.Dispose(disposing);
        }

        public override string Name => nameof(HTTP);

        public override IEnumerable<string> Permissions => ["bridge"];

        protected override async IAsyncEnumerable<string> ExecuteCommand(Group group, ScriptInput args,
            int millisecondsTimeout)
        {
            // Type is mandatory even though only the exact value "text" changes how a body is
            // encoded.
            if (!args.GetAs<string>("type", out var type))
            {
                throw new CommandException(Error.NoTypeProvided);
            }
            // The result is not checked, so an absent action reaches the switch and, matching none
            // of the four verbs, ends in UnknownAction.
            args.GetAs<string>("action", out var action);
            if (!args.GetAs<string>("URL", out var url))
            {
                throw new CommandException(Error.InvalidURLProvided);
            }

            // Clients are looked up by group name, and all argument checks finish before any
            // request is sent.
            if (!_corrade.GroupHTTPClients.TryGetClient(group.Name, out var client))
            {
                throw new CommandException(Error.GroupNotConfigured);
            }

            switch (action)
            {
                case "get":
                    // Each branch relays the helper's pairs as they are produced, and passes the
                    // token given at construction.
                    await foreach (var item in Get(client, url, type, _cancellationToken))
                        yield return item;
                    break;
                case "post":
                    await foreach (var item in Post(args, client, url, type, _cancellationToken))
                        yield return item;
                    break;
                case "delete":
                    await foreach (var item in Delete(args, client, url, type, _cancellationToken))
                        yield return item;
                    break;
                case "put":
                    await foreach (var item in Put(args, client, url, type, _cancellationToken))
                        yield return item;
                    break;
                 default:
                     throw new CommandException(Error.UnknownAction);
            }
        }

        /// <summary>
        /// The cast throws if a sender of any other type raises the event.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _configuration = (CorradeConfiguration.CorradeConfiguration)sender;
        }

        private async IAsyncEnumerable<string> Put(ScriptInput args, Clients.HTTP.HttpClient client, string url,
            string type, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            Clients.HTTP.PutResult putResult;
            // A supplied data argument selects the overload that sends it; otherwise the request
            // is sent without data.
            if (args.GetAs<string>("data", out var data))
            {
                putResult = await client.Put(url, data, cancellationToken);
            }
            else
            {
                putResult = await client.Put(url, cancellationToken);
            }
            // A failed request produces an empty sequence, so the caller receives no status code
            // at all.
            if (putResult.Exception is not null)
            {
                _log.Warn(new LogMessage(Strings.HTTP_request_failed, putResult.Exception.Message));
                yield break;
            }
            // A missing body yields only the status pair, for example "status", "204".
            if (putResult.Body is null)
            {
                yield return "status";
                yield return ((int)putResult.StatusCode).ToString();
                yield break;
            }

            yield return "status";
            yield return ((int)putResult.StatusCode).ToString();
            yield return "body";
            yield return GetResponseData(type, putResult.Body);
        }

        private async IAsyncEnumerable<string> Delete(ScriptInput args, Clients.HTTP.HttpClient client, string url,
            string type, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            Clients.HTTP.DeleteResult deleteResult;
            // Same choice as in Put: data is sent only when the argument is present.
            if (args.GetAs<string>("data", out var data))
            {
                deleteResult = await client.Delete(url, data, cancellationToken);
            }
            else
            {
                deleteResult = await client.Delete(url, cancellationToken);
            }
            // Same failure handling as Put: warn and yield nothing.
            if (deleteResult.Exception is not null)
            {
                _log.Warn(new LogMessage(Strings.HTTP_request_failed, deleteResult.Exception.Message));
                yield break;
            }
            if (deleteResult.Body is null)
            {
                yield return "status";
                yield return ((int)deleteResult.StatusCode).ToString();
                yield break;
            }

            yield return "status";
            yield return ((int)deleteResult.StatusCode).ToString();
            yield return "body";
            yield return GetResponseData(type, deleteResult.Body);
        }

        private async IAsyncEnumerable<string> Post(ScriptInput args, Clients.HTTP.HttpClient client, string url,
            string type, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            Clients.HTTP.PostResult postResult;
            // Present data is sent as a string; absent data is handled differently below.
            if (args.GetAs<string>("data", out var data))
            {
                postResult = await client.Post(url, data, cancellationToken);
            }
            else
            {
                // Unlike Put and Delete, a missing data argument still goes through a Post
                // overload, given an empty dictionary.
                postResult = await client.Post(url, new Dictionary<string, string>(), cancellationToken);
            }
            if (postResult.Exception is not null)
            {
                _log.Warn(new LogMessage(Strings.HTTP_request_failed, postResult.Exception.Message));
                yield break;
            }
            // Identical status and body handling to the other verbs.
            if (postResult.Body is null)
            {
                yield return "status";
                yield return ((int)postResult.StatusCode).ToString();
                yield break;
            }

            yield return "status";
            yield return ((int)postResult.StatusCode).ToString();
            yield return "body";
            yield return GetResponseData(type, postResult.Body);
        }

        private async IAsyncEnumerable<string> Get(Clients.HTTP.HttpClient client, string url, string type,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Get takes no script arguments, so any data argument is ignored for this verb.
            var getResult = await client.Get(url, cancellationToken);
            if (getResult.Exception is not null)
            {
                _log.Warn(new LogMessage(Strings.HTTP_request_failed, getResult.Exception.Message));
                yield break;
            }
            // A null body yields only the status pair; a non-null body, even an empty one, also
            // yields a "body" pair.
            if (getResult.Body is null)
            {
                yield return "status";
                yield return ((int)getResult.StatusCode).ToString();
                yield break;
            }

            yield return "status";
            yield return ((int)getResult.StatusCode).ToString();
            yield return "body";
            yield return GetResponseData(type, getResult.Body);
        }

        /// <summary>
        /// Turns raw response bytes into the string returned under the "body" key.
        /// </summary>
        private static string GetResponseData(string type, byte[] data)
        {
            // The comparison is exact and case-sensitive: bytes 0x48 0x69 come back as "Hi" for
            // "text", and as "SGk=" for "TEXT" or any other type.
            return type == "text" ? Encoding.UTF8.GetString(data) : Convert.ToBase64String(data);
        }
    }
}
