using System.Xml.Serialization;

namespace Armada
{
    /// <summary>
    /// A frame event with the simulation hash and the player it came from, as sent to peers and
    /// kept in the replay.
    /// </summary>
    public class GameEventWithHash
    {
        public FrameEvent Event;

        [XmlAttribute("h")]
        public int Hash;

        [XmlAttribute("p")]
        public sbyte PlayerIndex;

        public GameEventWithHash()
        {
        }

        public GameEventWithHash(int hash, sbyte playerIndex, FrameEvent evt)
        {
            Hash = hash;
            PlayerIndex = playerIndex;
            Event = evt;
        }
    }
}
