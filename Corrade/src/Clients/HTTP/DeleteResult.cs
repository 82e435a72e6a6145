/*
 * Result type for an HTTP DELETE request, carrying the response body as raw bytes.
 */
namespace Corrade.Clients.HTTP
{
    public class DeleteResult : HttpResult
    {
        public DeleteResult() : base()
        {
        }
        public byte[] Body { get; set; }
    }
}
