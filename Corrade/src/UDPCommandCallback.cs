/*
 * Extends the UDP message with a group name, carried as a plain string.
 */
namespace Corrade
{
    namespace Servers
    {
        namespace UDP
        {
            public class UDPCommandCallback : UDPMessage
            {
                public string Group { get; set; }
            }
        }
    }
}
