using System.Collections.Generic;
using vtortola.WebSockets;

namespace Corrade
{
    namespace Servers
    {
        namespace WebSockets
        {
            public class WebSocketsBinding
            {
                public string Group { get; set; }
                public WebSocket WebSocket { get; set; }
                public HashSet<string> Notifications { get; set; }
            }
        }
    }
}
