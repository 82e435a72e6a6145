namespace Corrade
{
    namespace Servers
    {
        namespace TCP
        {
            public class TCPCommandCallback : TCPMessage
            {
                public string Group { get; set; }
            }
        }
    }
}
