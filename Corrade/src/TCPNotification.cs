using CorradeConfiguration;

namespace Corrade
{
    namespace Servers
    {
        namespace TCP
        {
            public class TCPNotification : TCPMessage
            {
                public string Type { get; set; }
                public Group Group { get; set; }
            }
        }
    }
}
