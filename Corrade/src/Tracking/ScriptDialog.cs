/*
 * Plain data holder for a script dialog: message, first and last name, agent ID, channel, name,
 * item, button labels and an ID.
 */
namespace Corrade.Tracking
{
    public class ScriptDialog
    {
        public string Message { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public OpenMetaverse.UUID AgentID { get; set; }
        public int Channel { get; set; }
        public string Name { get; set; }
        public OpenMetaverse.UUID Item { get; set; }
        public string[] Button { get; set; }
        public OpenMetaverse.UUID ID { get; set; }
    }
}
