using System.Linq;
using ArmadaData;
using Microsoft.Xna.Framework.Input;


namespace Armada.GUI.Screens.Editor
{
    /// <summary>
    /// An entity that has been copied from a given map.
    /// </summary>
    public struct EntityPasteInfo
    {
        /// <summary>
        /// A copy of one entity, stored with its position relative to the copied area.
        /// </summary>
        public GameplayEntity Entity;
        /// <summary>
        /// relative to the map origin point
        /// </summary>
        public FPoint TileOffset;
    }
}
