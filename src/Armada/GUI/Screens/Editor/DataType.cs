/*
 * Lists the editor's data categories, numbered in order from Select at 0 to Effects at 10.
 */
using Armada.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ArmadaData;

namespace Armada.GUI.Screens.Editor
{
    public enum DataType
    {
        Select = 0,
        Marquee,
        Trigger,
        Elevation,
        Terraform,
        Terrain,
        Mineral,
        Actors,
        Structures,
        Decor,
        Effects,

        /// <summary>
        /// Takes the value 11, one past Effects, so it equals the count of categories before it.
        /// </summary>
        NumTypes
    }
}
