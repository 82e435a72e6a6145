/*
 * Event data that pairs an HttpListenerContext with the principal tied to the request.
 */
using System.Security.Principal;
using System;
using System.Net;

namespace Corrade.Servers.Nucleus
{
    public class HTTPRequestEventArgs : EventArgs
    {
        public HttpListenerContext Context { get; set; }
        public IPrincipal User { get; set; }
    }
}
