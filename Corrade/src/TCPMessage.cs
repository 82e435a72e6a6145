namespace Corrade
{
    namespace Servers
    {
        namespace TCP
        {
            public class TCPMessage
            {
                public string Message { get; set; }
            }
        }
    }
}
