using System;
using Microsoft.Xna.Framework.Input;
using ArmadaData;

namespace Armada.Network
{
    /// <summary>
    /// When sending a message in network lobby service, an object of 
    /// this type will be transmitted specifying who sent a message,
    /// what the message type is, and what the contents of the message is.
    /// </summary>
    public struct MessageArgs
    {
        /// <summary>
        /// The Type and Team fields are nullable so that a message may carry no chat type and no
        /// team.
        /// </summary>
        public string Message;
        public PlayerId Id;
        public ReactionChat.ChatType? Type;
        public int? Team;
    }
}
