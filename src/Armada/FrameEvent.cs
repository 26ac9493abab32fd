using System.Xml.Serialization;
using ArmadaData;

namespace Armada
{
    /// <summary>
    /// Something that happens to a faction at a given simulation frame. Replays store these, so
    /// every subclass must be listed with XmlInclude.
    /// </summary>
    [XmlInclude(typeof(FrameEventInput))]
    public class FrameEvent
    {
        [XmlAttribute("t")]
        public uint TimeStamp;

        public FrameEvent()
        {
        }

        public FrameEvent(uint timeStamp)
        {
            TimeStamp = timeStamp;
        }

        public virtual void Activate(Faction faction)
        {
        }

        /// <summary>
        /// A player's input for the frame; activating it hands the input to the faction.
        /// </summary>
        public class FrameEventInput : FrameEvent
        {
            public Input GameInput;

            public FrameEventInput()
            {
            }

            public FrameEventInput(uint timeStamp, Input gameInput) : base(timeStamp)
            {
                GameInput = gameInput;
            }

            public Input GetGameInput()
            {
                return GameInput;
            }

            public override void Activate(Faction faction)
            {
                faction.FactionInputController.ApplyInput(GameInput);
            }
        }
    }
}
