/*
 * Two local player requests, numbered Add 0 and Remove 1.
 */
using Microsoft.Xna.Framework.Input;


namespace Armada.Network
{
    public enum LocalPlayerRequest
    {
        Add = 0,
        Remove
    }
}
