/*
 * An exception that carries only an integer HTTP status code, set when it is constructed.
 */
using System;

namespace Corrade.Servers.Nucleus
{
    public class HTTPException : Exception
    {
        public HTTPException(int code)
        {
            StatusCode = code;
        }
        public int StatusCode { get; set; }
    }
}
