using System.Collections.Generic;
using ArmadaData;
using Microsoft.Xna.Framework.Input;

namespace Armada.GUI.Screens.Editor
{
    /// <summary>
    /// A snapshot of the level data corresponding to the selection area
    /// that can be transformed and then applied to the current level
    /// via pasting.
    /// </summary>
    public struct SelectionData
    {
        /// <summary>
        /// data elevation data for tiles in the selection
        /// </summary>
        public int[,] ElevationData;
        /// <summary>
        /// This array has the same tile layout as ElevationData.
        /// </summary>
        public TerrainData[,] TerrainData;
        /// <summary>
        /// Maps each tile to the entities copied from it; one tile may hold several entities.
        /// </summary>
        public Dictionary<Point2, List<EntityPasteInfo>> SelectedEntities;
    }
}
