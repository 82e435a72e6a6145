/*
 * Pairs a group name with the HTTP client used on that group's behalf.
 */
using Corrade.Clients.HTTP;

namespace Corrade.Groups;

public class GroupHTTPClient
{
    public string GroupName { get; set; }
    public HttpClient Client { get; set; }
}
