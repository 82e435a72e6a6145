/*
 * Plain settable record pairing a group name with a remote UDP endpoint, a stream and notification
 * names.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Corrade
{
    namespace Servers
    {
        namespace UDP
        {
            public class UDPClientBinding
            {
                public string Group { get; set; }
                public IPEndPoint IPEndPoint { get; set; }
                public Stream Stream { get; set; }
                /// <summary>
                /// Being a set, duplicate names collapse to one entry.
                /// </summary>
                public HashSet<string> Notifications { get; set; }
            }
        }
    }
}
