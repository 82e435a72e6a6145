using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;

namespace Corrade.Commands
{
    /// <summary>
    ///     Exception type for Corrade commands.
    /// </summary>
    [Serializable]
    public class CommandException : Exception
    {
        /// <summary>
        ///     A customized error.
        /// </summary>
        private readonly Error _error;

        /// <summary>
        /// This hides Exception.Data, the key/value dictionary, with a plain string. It is only
        /// visible when the exception is typed as CommandException.
        /// </summary>
        public string Data { get; }

        /// <summary>
        ///     Returns the error status (numeric).
        /// </summary>
        public string Status => ((int) _error).ToString();

        /// <summary>
        ///     Returns the error description.
        /// </summary>
        public string Description
        {
            get
            {
                // Reads the DescriptionAttribute on the enum member. It returns null if the member
                // has none. GetField returns null when the value is not a named member, such as a
                // combined or out-of-range value, and the call chain then throws.
                var attribute = _error.GetType().GetField(
                    _error.ToString()
                ).GetCustomAttributes(
                    typeof(DescriptionAttribute), false
                ).SingleOrDefault() as DescriptionAttribute;
                return attribute?.Description;
            }
        }

        /// <summary>
        ///     Instantiates a standard exception.
        /// </summary>
        public CommandException()
        {
        }

        /// <summary>
        /// Base deserialization only. _error and Data are not restored from info.
        /// </summary>
        public CommandException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        ///     Instantiates a CommandException with a known error type.
        /// </summary>
        /// <param name="error"></param>
        public CommandException(Error error)
        {
            _error = error;
        }

        /// <summary>
        ///     Instantiates a CommandException with a known error type and data string.
        /// </summary>
        /// <param name="error">error type</param>
        /// <param name="data">data string</param>
        public CommandException(Error error, string data) : this(error)
        {
            Data = data;
        }
    }
}
