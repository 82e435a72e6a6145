/*
 * Event data naming the configuration property whose change was reported.
 */
namespace Corrade.Events
{
    public class ConfigurationChangedEventArgs : System.EventArgs
    {
        public ConfigurationChangedEventArgs(string key)
        {
            Key = key;
        }

        public string Key { get; set; }
    }
}
