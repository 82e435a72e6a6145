/*
 * Event argument wrapper that hands one received UDP datagram result to event handlers.
 */
using System;
using System.Net.Sockets;

namespace Corrade
{
    namespace Servers
    {
        namespace UDP
        {
            public class UDPReceiveResultEventArgs : EventArgs
            {
                public UdpReceiveResult UdpReceiveResult;

                /// <summary>
                /// UdpReceiveResult is a struct, so the field holds its own copy of the argument.
                /// </summary>
                public UDPReceiveResultEventArgs(UdpReceiveResult client)
                {
                    UdpReceiveResult = client;
                }
            }
        }
    }
}
