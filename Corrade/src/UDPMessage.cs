/*
 * Base UDP record holding one text message, which subclasses extend.
 */
namespace Corrade
{
    namespace Servers
    {
        namespace UDP
        {
            public class UDPMessage
            {
                public string Message { get; set; }
            }
        }
    }
}
