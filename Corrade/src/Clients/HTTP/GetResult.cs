/*
 * Result type for an HTTP GET request, carrying the response body as raw bytes.
 */
namespace Corrade.Clients.HTTP
{
    public class GetResult : HttpResult
    {
        public GetResult() : base()
        {
        }
        public byte[] Body { get; set; }
    }
}
