namespace Corrade.Clients.HTTP;

/// <summary>
/// Body is null unless the status code indicated success.
/// </summary>
public class PostResult : HttpResult
{
    public byte[] Body { get; set; }
}
