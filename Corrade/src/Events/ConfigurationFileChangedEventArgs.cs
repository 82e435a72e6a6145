/*
 * Empty event data: raising the event is itself the signal that the configuration file was
 * written.
 */
namespace Corrade.Events
{
    public class ConfigurationFileChangedEventArgs : System.EventArgs
    {
    }
}
