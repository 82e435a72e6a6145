using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace Corrade
{
    namespace Servers
    {
        namespace TCP
        {
            public class TCPClientBinding
            {
                public string Group { get; set; }
                public HashSet<string> Notifications { get; set; }
                public Stream Stream { get; set; }
                public TcpClient TCPClient { get; set; }
            }
        }
    }
}
