/*
 * Owns every decal of a world in one PooledResource. Create hands out a pending decal and
 * initialises it against this world. Update first moves pending decals into the used set and then
 * updates the used decals, so a decal created during a frame starts updating on the next Update.
 * Clear empties the pool.
 */
using System.Collections.Generic;
using Armada.Graphics;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Armada
{
    public class DecalManager
    {
        PooledResource<Decal> _decals;
        private World _world;
 
        public DecalManager(World world)
        {
            _world = world;
            _decals = new PooledResource<Decal>();
        }

        public void Update(FInt dt)
        {
            _decals.CopyPendingToUsedAndClear();
            _decals.Update(dt);
        }

        public void Draw(int spriteBatch, Team team /* leave null to ignore teams */, bool flip, List<Rectangle> screenRects, Dictionary<int, List<Rectangle>> teamScreenRects)
        {
            _decals.Draw(spriteBatch, team, flip, screenRects, teamScreenRects);
        }
        /// <summary>
        /// The decal stays pending until the next Update moves it into the used set.
        /// </summary>
        public Decal Create(DecalData data, FPoint worldPos)
        {
            var decal = _decals.CreatePending();
            decal.Init(_world, data, worldPos);
            return decal;
        }

        public void Clear() { _decals.Clear(); }


    }
}
