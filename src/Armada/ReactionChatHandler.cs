/*
 * Callback signature that takes a gamepad number and a chat message string.
 */
using Microsoft.Xna.Framework.Input;


namespace Armada
{
    public delegate void ReactionChatHandler(int gamepad, string message);
}
