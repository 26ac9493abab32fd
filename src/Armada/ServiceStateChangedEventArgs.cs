/*
 * Holds one service state change as the previous state and the new state.
 */
using Microsoft.Xna.Framework.Input;


namespace Armada
{
    public struct ServiceStateChangedEventArgs
    {
        public ServiceState Prev;
        public ServiceState State;
    }
}
