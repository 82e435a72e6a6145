/*
 * UDP message carrying a type string and a configuration Group object rather than a group name.
 */
using CorradeConfiguration;

namespace Corrade
{
    namespace Servers
    {
        namespace UDP
        {
            public class UDPNotification : UDPMessage
            {
                public string Type { get; set; }
                public Group Group { get; set; }
            }
        }
    }
}
