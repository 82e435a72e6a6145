/*
 * Bundles an HTTP listener request and response with a principal and two string arrays for path
 * parts.
 */
using System.Security.Principal;
using System.Net;

namespace Corrade.Servers.Nucleus
{
    public class Context
    {
        public HttpListenerRequest Request { get; set; }
        public HttpListenerResponse Response { get; set; }
        public IPrincipal User { get; set; }
        public string[] Path { get; set; }
        public string[] SubPath { get; set; }
    }
}
