/*
 * Contract with one method, ClearListeners, which takes no arguments and returns nothing.
 */
using Microsoft.Xna.Framework.Input;


namespace Armada.Utils
{
    public interface IEventListener
    {
        void ClearListeners();
    }
}
