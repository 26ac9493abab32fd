/*
 * Records one game event (its kind, an unsigned time stamp, a player index and a free-form data
 * string), serialized as short XML attributes.
 */
using System.Xml.Serialization;

namespace Armada
{
    public struct GameEvent
    {
        [XmlAttribute("e")]
        public EventType Event;

        [XmlAttribute("t")]
        public uint TimeStamp;

        [XmlAttribute("p")]
        public int Player;

        [XmlAttribute("d")]
        public string Data;

        public enum EventType
        {
            Build = 0,
            Produce = 1,
            Sell = 2,
            Die = 3,
        }
    }
}
