namespace Corrade.Clients.HTTP;

/// <summary>
/// Body is null unless the status code indicated success.
/// </summary>
public class PutResult : HttpResult
{
    public byte[] Body { get; set; }
}
