/*
 * Serves a GET request that returns, as XML, every distinct non-empty permission name declared by
 * command types in the running assembly. Execute finds each Command subclass by reflection, builds
 * one instance through its parameterless constructor, and reads its Permissions. The collected
 * names are written through a shared XmlSerializer into the stream QValueStreams picks for the
 * request. If the scan throws, the error is logged and an empty list is still sent with status
 * 200.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Corrade.Commands;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Servers.Nucleus.Helpers;
using NucleusConfiguration;

#endregion

namespace Corrade.Servers.Nucleus.Routes
{
    public class GetGroupPermissions : Route
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Log _log;

        public GetGroupPermissions(Log log, CancellationToken cancellationToken) : base(log, cancellationToken)
        {
            _log = log;
            _cancellationToken = cancellationToken;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Built once and shared by all requests, because building an XmlSerializer for a type is
        /// costly.
        /// </summary>
        private static readonly XmlSerializer GroupPermissionsSerializer = new XmlSerializer(typeof(GroupPermissions));

        public override string[] Path => new[] { "cfg", "groupPermissions" };

        public override HttpMethod Verb => HttpMethod.Get;

        public override async Task Execute(Context args)
        {
            await using var encodedOutputStream = QValueStreams.EncodedStream(args.Request, args.Response);
            // Status and content type are set before any body is written, so they stay 200 and
            // text/xml even when the scan below fails.
            args.Response.StatusCode = (int)HttpStatusCode.OK;
            args.Response.ContentType = "text/xml";
            var permissions = new List<string>();
            try
            {
                permissions = Assembly.GetExecutingAssembly().GetTypes()
                                      .Where(type => type.IsSubclassOf(typeof(Command)))
                                      .SelectMany(type =>
                                                  {
                                                      // Types with no public parameterless constructor add
                                                      // nothing, rather than failing the whole scan.
                                                      var ctor = type.GetConstructor(Type.EmptyTypes);
                                                      if (ctor == null)
                                                          return Enumerable.Empty<string>();
                                                      // The instance exists only to read its Permissions
                                                      // and is disposed when the lambda returns.
                                                      using (var instance = (Command)ctor.Invoke(null))
                                                          return instance.Permissions;
                                                  }).Where(permission => !string.IsNullOrEmpty(permission))
                                      .Distinct().ToList();
            }
            catch (Exception e)
            {
                // One throwing type drops every name found so far, because permissions keeps the
                // empty list it started with.
                _log.Error(new LogMessage(Strings.Nucleus_failed_to_retrive_group_permission, e.Message), e);
            }

            var groupPermissions = new GroupPermissions { Permissions = permissions.ToArray() };
            await using var stream = new StreamWriter(encodedOutputStream);
            GroupPermissionsSerializer.Serialize(stream, groupPermissions);
        }
    }
}
