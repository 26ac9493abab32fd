/*
 * Carries a selected panel list item together with its index in the list.
 */
using Microsoft.Xna.Framework.Input;


namespace Armada
{
    public struct PanelListItemSelectedArgs<T>
    {
        public T Item;
        public int ItemIndex;
    }
}
