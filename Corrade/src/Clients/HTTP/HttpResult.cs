using System;
using System.Net;

namespace Corrade.Clients.HTTP;

/// <summary>
/// Base for request outcomes; StatusCode defaults to 0 when Exception is set.
/// </summary>
public class HttpResult
{
    public HttpStatusCode StatusCode { get; set; }

    public Exception Exception { get; set; }
}
