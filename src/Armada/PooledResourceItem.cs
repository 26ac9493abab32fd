/*
 * Base class whose update, draw and remove hooks do nothing until a subclass overrides them.
 */
using Armada;
using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace Armada
{
    public class PooledResourceItem
    {
        /// <summary>
        /// Never read or set by this class itself.
        /// </summary>
        public bool RemoveFlag;

        public PooledResourceItem()
        {
        }

        public virtual void Update(ArmadaData.FInt dt)
        {
        }

        public virtual void Draw(int spriteBatch, Team team, bool flip, List<Rectangle> screenRects, Dictionary<int, List<Rectangle>> teamScreenRects)
        {
        }

        public virtual void Remove()
        {
        }
    }
}
