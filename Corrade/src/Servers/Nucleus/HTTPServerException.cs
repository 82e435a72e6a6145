/*
 * An exception that wraps an HTTPServerError enum value and exposes it in two forms. Status casts
 * the value to its integer and returns that number as a string. Error uses reflection to find the
 * enum field whose name matches the value, then returns the text of that field's
 * DescriptionAttribute.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Corrade.Servers.Nucleus
{
    [Serializable]
    public class HTTPServerException : Exception
    {
        private readonly HTTPServerError _httpServerError;

        public HTTPServerException()
        {
        }

        public HTTPServerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public HTTPServerException(HTTPServerError error)
        {
            _httpServerError = error;
        }

        public string Status
        {
            get { return ((int) _httpServerError).ToString(); }
        }

        public string Error
        {
            get
            {
                // This yields null when the matching enum field carries no Description attribute.
                return
                    ((System.ComponentModel.DescriptionAttribute[])
                        _httpServerError.GetType().GetField(_httpServerError.ToString())
                            .GetCustomAttributes(typeof (System.ComponentModel.DescriptionAttribute), false)).SingleOrDefault
                        ()?.Description;
            }
        }
    }
}
