/*
 * Base for map generators: it builds a blank all-grass world, stamps a prefab world block into the
 * current world, and checks that bases and spawns connect by path. GenerateBlank returns a new
 * Session and sets _pathFinder for that new world, but it does not assign _session. The bounds
 * checks, StampBlock, the walk tests, CampsitesNearSpawns and VerifyPathable all read
 * _session.World, so a subclass must set _session before calling them. VerifyPathable also needs
 * _pathFinder, which only GenerateBlank sets here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ArmadaData;

namespace Armada
{
    public abstract class WorldGenerator<T> where T : new()
    {
        /// <summary>
        /// World being generated, read by every helper below; PlayArea's Y and Bottom carry the Z
        /// axis.
        /// </summary>
        protected Session _session;
        protected Point2 _dimensions;
        protected NetRandom _random;
        protected PathManager _pathFinder;

        /// <summary>
        /// Half-open bounds: with PlayArea X=0 and Right=10, X from 0 to 9 passes.
        /// </summary>
        protected bool IsInPlayArea(Point2 pos)
        {
            return (pos.X >= _session.World.PlayArea.X && pos.X < _session.World.PlayArea.Right && pos.Z >= _session.World.PlayArea.Y && pos.Z < _session.World.PlayArea.Bottom);
        }

        /// <summary>
        /// Shrinks the play area by one cell per side: with X=0 and Right=10, only X from 1 to 8
        /// passes.
        /// </summary>
        protected bool IsInPlayAreaPlusOne(Point2 pos)
        {
            return pos.X >= _session.World.PlayArea.X + 1 && pos.X < _session.World.PlayArea.Right - 1 &&
                pos.Z >= _session.World.PlayArea.Y + 1 && pos.Z < _session.World.PlayArea.Bottom - 1;
        }

        /// <summary>
        /// Turns the grid 45 degrees into (X-Z, X+Z) and tests the ranges those values span over
        /// the play area grown by 5 cells. For a 0..10 play area, that means x in [-20,20) and z in
        /// [-10,30), so the region passed is a rotated square enclosing the grown rectangle.
        /// </summary>
        protected bool IsInRenderArea(Point2 pos)
        {
            int x = pos.X - pos.Z;
            int z = pos.X + pos.Z;

            return x >= _session.World.PlayArea.X - 5 - (_session.World.PlayArea.Bottom + 5) && x < _session.World.PlayArea.Right + 5 - (_session.World.PlayArea.Y - 5) &&
                z >= _session.World.PlayArea.X - 5 + (_session.World.PlayArea.Y - 5) && z < _session.World.PlayArea.Right + 5 + (_session.World.PlayArea.Bottom + 5);
        }

        public Session GenerateBlank(Point2 dimensions, SessionDescription desc)
        {
            Session retVal = new Session();

            retVal.World = new World();

            System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
            // The type is looked up by name with case ignored and an exception if it is missing;
            // the "as" cast leaves Script null if the type is not a Script.
            Type script = a.GetType("armada.scripts." + desc.Script, true, true);
            retVal.Script = Activator.CreateInstance(script) as Script;

            retVal.World.SetDimensions(dimensions);

            _pathFinder = new PathManager(retVal.World);

            // Terrain index 0 gets an empty name; StampBlock treats stamp cells with index 0 as
            // holes that change no elevation.
            retVal.World.AddTerrainType(0, "");
            retVal.World.AddTerrainType(1, "grass");

            for (int i = 0; i < dimensions.X; i++)
            {
                for (int j = 0; j < dimensions.Z; j++)
                {
                    retVal.World.SetElevation(i, j, 0);
                    retVal.World.SetTerrain(new Point2(i,j), 1);
                }
            }

            // Every cell has already been set to elevation 0 and grass (index 1) before the
            // weather starts.
            retVal.World.Weather.OnCreate(WeatherData.GetData("daytime"));

            return retVal;
        }

        /// <summary>
        /// Places stamp with its origin at pos. Only elevation is copied, plus elevationOffset, and
        /// only where the stamp's terrain index is non-zero; terrain indices themselves are not
        /// written. Entities and decor are cleared on every in-world footprint cell, holes
        /// included. stampLocations gets the raised cells, and terraformedLocations gets the
        /// neighbours changed by smoothing; the latter can hold repeats.
        /// </summary>
        protected void StampBlock(World stamp, Point2 pos, int elevationOffset, out List<Point2> stampLocations, out List<Point2> terraformedLocations)
        {
            stampLocations = new List<Point2>();
            terraformedLocations = new List<Point2>();

            for (int x = 0; x < stamp.Dimensions.X; x++)
            {
                for (int z = 0; z < stamp.Dimensions.Z; z++)
                {
                    Point2 newPos = new Point2(x, z) + pos;
                    if (_session.World.IsInWorld(newPos))
                    {
                        if (stamp.GetTerrainIndex(x, z) != 0)
                        {
                            _session.World.SetElevation(newPos.X, newPos.Z, stamp.GetElevation(x, z) + elevationOffset);
                        }

                        // Remove entities
                        List<DrawableEntity> entities = _session.World.GetEntitiesAtGridPosition(newPos);
                        foreach (Entity entity in entities)
                        {
                            entity.Remove();
                        }

                        // Remove decor
                        foreach (Decor decor in _session.World.EntityDecor.Where(d => d.GridPosition == newPos))
                        {
                            decor.Remove();
                        }

                        if (stamp.GetTerrainIndex(x, z) != 0)
                        {
                            stampLocations.Add(newPos);

							// Smooth
							int maxSmoothDistance = 8;
                            // Walks square rings of radius 1 to 7 around the stamped cell. A ring
                            // cell more than radius levels away is pulled to exactly radius levels
                            // from it, capping the slope at one level per cell. Example: stamped
                            // at 10 next to flat 0 gives 9 on ring 1 and 8 on ring 2. Stamp cells
                            // not yet visited are not in stampLocations, so they can be adjusted
                            // here and then overwritten on their own turn.
                            for (int smoothDistance = 1; smoothDistance < maxSmoothDistance; smoothDistance++)
                            {
                                bool didSmooth = true;
                                for (int ix = -smoothDistance; ix <= smoothDistance; ix++)
                                {
                                    for (int iy = -smoothDistance; iy <= smoothDistance; iy++)
                                    {
                                        if (Math.Abs(ix) == smoothDistance || Math.Abs(iy) == smoothDistance)
                                        {
                                            Point2 smoothPos = new Point2(ix, iy) + newPos;

                                            if (!stampLocations.Contains(smoothPos) && _session.World.IsInWorld(smoothPos))
                                            {
                                                int targetElevation = _session.World.GetElevation(smoothPos);
                                                int thisElevation = _session.World.GetElevation(newPos);

                                                if (Math.Abs(targetElevation - thisElevation) > smoothDistance)
                                                {
                                                    int newElevation = thisElevation + smoothDistance * Math.Sign(targetElevation - thisElevation);
                                                    _session.World.SetElevation(smoothPos.X, smoothPos.Z, newElevation);
                                                    terraformedLocations.Add(smoothPos);

                                                    didSmooth = false;
                                                }
                                            }
                                        }
                                    }
                                }

                                // The first ring that needs no change ends smoothing for this
                                // cell.
                                if (didSmooth)
                                {
                                    break;
                                }
                            }
						}
                    }
                }
            }

            // Clone entities
            foreach (Entity entity in stamp.EntitiesById.Values)
            {
                // Every stamp entity is cloned, including those whose shifted position falls
                // outside the world. Clones that are not GameplayEntity keep their stamp
                // coordinates.
                Entity clone = entity.Clone(_session.World);
                GameplayEntity gameplayEntity = clone as GameplayEntity;

                if (gameplayEntity != null)
                {
                    if (entity.GetData().IsGridEntity())
                    {
                        gameplayEntity.GridPosition += pos;
                    }
                    else
                    {
                        // Free-positioned entities move by pos on X and Z and by elevationOffset
                        // on Y; grid entities only move on the grid.
                        gameplayEntity.WorldPosition += new FPoint((FInt)pos.X, (FInt)elevationOffset, (FInt)pos.Z);
                    }
                }
            }
        }

        /// <summary>
        /// Step test for paths: the destination must lie in the play area, be reachable by ground
        /// from a, and have known, non-water terrain; the source is not checked.
        /// </summary>
        protected bool CanWalk(Point2 a, Point2 b)
        {
            if (!IsInPlayArea(b))
            {
                return false;
            }

            if (!_session.World.CanTravelGround(a, b))
            {
                return false;
            }

            TerrainData terrainData = _session.World.GetTerrainData(b.X, b.Z);
            if (terrainData == null || terrainData.Water)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same as CanWalk but without the terrain check, so water cells pass.
        /// </summary>
        protected bool CanWalkOrSwim(Point2 a, Point2 b)
        {
            if (!IsInPlayArea(b))
            {
                return false;
            }

            if (!_session.World.CanTravelGround(a, b))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Collects campsite minerals (matched by reference to the active campsite data) within
        /// maxDistance of each spawn. Distance is measured from the spawn offset by (1,1). A
        /// campsite near several spawns is added once per spawn.
        /// </summary>
        public List<Point2> CampsitesNearSpawns(int maxDistance)
        {
            List<Point2> retVal = new List<Point2>();

            foreach (Point2 spawn in _session.World.SpawnPositions.Values)
            {
                foreach (Mineral mineral in _session.World.EntityMinerals)
                {
                    if (mineral.GetData() == ArmadaData.DataSet.Active.CampsiteData)
                    {
                        FInt distance = (mineral.GridPosition - spawn - new Point2(1, 1)).Length();

                        if (distance <= maxDistance)
                        {
                            retVal.Add(mineral.GridPosition);
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Checks connectivity as a star: every base must be reachable from the first base, and
        /// every spawn from the first spawn, using CanWalkOrSwim. It returns false at the first
        /// failure and true when either list has fewer than two distinct entries; positions equal
        /// to the first are skipped.
        /// </summary>
        public bool VerifyPathable()
        {
            List<Point2> hubs = _session.World.BasePositions;

            if (hubs.Count > 0)
            {
                Point2 hub = hubs.First();
                foreach (Point2 hub2 in hubs)
                {
                    if (hub2 != hub)
                    {
                        List<Point2> path;

                        // Search ends when the current cell equals hub2; 200 is passed through
                        // unchanged to CreatePath.
                        if (!_pathFinder.CreatePath(out path, CanWalkOrSwim, null, hub, hub2, 200, false, false, false, x => x == hub2))
                        {
                            return false;
                        }
                    }
                }
            }

            if (_session.World.SpawnPositions.Count > 0)
            {
                // First means first in the dictionary's enumeration order.
                Point2 spawn = _session.World.SpawnPositions.Values.First();
                foreach (Point2 spawn2 in _session.World.SpawnPositions.Values)
                {
                    if (spawn2 != spawn)
                    {
                        List<Point2> path;

                        if (!_pathFinder.CreatePath(out path, CanWalkOrSwim, null, spawn, spawn2, 200, false, false, false, x => x == spawn2))
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }
    }
}
