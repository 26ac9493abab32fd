using System;
using Armada;
using Armada.Core;

using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

using ArmadaData;
using ArmadaData.Core;

namespace Armada.Utils
{
    /// <summary>
    /// An interface that works with QuadTree<typeparamref name="t"/> and QuadTreeObject<typeparamref name="t"/> that provides quad tree support for integer values.
    /// </summary>
    public interface IQuadObject
    {
        /// <summary>
        /// Integer version of IFQuadObject; raise BoundsChanged after the bounds change so the quad
        /// tree position stays current.
        /// </summary>
        Rectangle Bounds { get; }
        event EventHandler BoundsChanged;
    }
}
