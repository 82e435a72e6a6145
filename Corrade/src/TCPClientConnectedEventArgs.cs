using System;
using System.Net.Sockets;

namespace Corrade
{
    namespace Servers
    {
        namespace TCP
        {
            public class TCPClientConnectedEventArgs : EventArgs
            {
                public TcpClient TCPClient;

                public TCPClientConnectedEventArgs(TcpClient client)
                {
                    TCPClient = client;
                }
            }
        }
    }
}
