using System;
using ArmadaData.Core;

namespace Armada.Utils
{
    /// <summary>
    /// An interface that works with FQuadTree/FQuadTreeObject<typeparamref name="t"/> that provides quad tree support for decimal values.
    /// </summary>
    public interface IFQuadObject
    {
        /// <summary>
        /// Bounds are float rectangles; raise BoundsChanged after they move so the quad tree can
        /// place the object again.
        /// </summary>
        FRect Bounds { get; }
        event EventHandler BoundsChanged;
    }
}
