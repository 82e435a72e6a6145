using System.ComponentModel;

namespace Corrade.Servers.Nucleus
{
    /// <summary>
    ///     The errors Nucleus answers with; each value is the HTTP status code and each description the
    ///     reason phrase.
    /// </summary>
    public enum HTTPServerError
    {
        [Description("Unauthorized")] Unauthorized = 401,
        [Description("Not Found")] NotFound = 404,
        [Description("Method Not Allowed")] MethodNotAllowed = 405
    }
}
