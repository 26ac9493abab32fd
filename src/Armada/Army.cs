/*
 * Holds one player's army-level commands: rallying units to a point, choosing where and whether a
 * structure may be built, building, selling, and stepping between headquarters. ApplyInput runs
 * once per update, reads the rally actions and calls RallyStart, RallyStop, RallyContinueOn and
 * RallyContinueOff. It drives a fixed set of RallyOrder markers whose Update animates them.
 * Placement runs from GetBuildPosition through GetBuildStructure and CanBuild, which returns a bit
 * set of BuildResponse flags. Build then charges food and raises world events. Faction state is
 * read live from the world by player index, and SetTeam must run before any method that uses the
 * team.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

using Microsoft.Xna.Framework;

using ArmadaData;

namespace Armada
{
    /// <summary>
    /// Shows one rally point: it stays visible after being created and switches to its idle
    /// animation once it is no longer refreshed.
    /// </summary>
    public class RallyOrder
    {
        public FPoint OrderPosition;

        public bool RallyOrderVisible;
        public bool RallyOrderActive;

        public Graphics.AnimatedSprite Sprite;

        public RallyOrder(Army army)
        {
            Sprite = new Graphics.AnimatedSprite();
            Sprite.Init(SpriteData.GetData("spinningcircle"), 0, null);
        }

        /// <summary>
        /// Only visible orders animate. ApplyInput clears RallyOrderActive every update, so a
        /// visible order that was not re-created this update plays "attack" and not "run".
        /// </summary>
        public void Update(FInt dt)
        {
            if (RallyOrderVisible)
            {
                if (!RallyOrderActive)
                {
                    Sprite.PlayAnimation("attack");
                }

                Sprite.Update(dt);
            }
        }

        /// <summary>
        /// Marks the order both active and visible and restarts the "run" animation.
        /// </summary>
        public void CreateOrder(FPoint orderPosition, List<Buildable> affectedUnits)
        {
            OrderPosition = orderPosition;
            RallyOrderActive = true;
            RallyOrderVisible = true;
            Sprite.PlayAnimation("run");
        }
    }

    public class Army
    {
        public FPoint AttackPosition;

        public bool RallyActive;

        public bool RallyOrderComplete;

        public int PlayerIndex;

        /// <summary>
        /// Eleven slots; ApplyInput keeps the last slot for rallying every unit and the others for
        /// card indices. The XmlIgnore attribute keeps them out of serialized data.
        /// </summary>
        [XmlIgnore]
        public RallyOrder[] Orders = new RallyOrder[11];

        private World _world;

        private List<ParticleEmitter> RallyParticles;

        private AudioInstance _flagEmitter;

        public BuildQueue BuildQueue = new BuildQueue();

        private Team _team;

        /// <summary>
        /// Looked up from the world on each access, so it always reflects the current faction for
        /// PlayerIndex.
        /// </summary>
        private Faction _faction { get { return _world.GetFaction(PlayerIndex); } }

        /// <summary>
        /// Values are distinct powers of two so that CanBuild can OR several outcomes into one int.
        /// </summary>
        public enum BuildResponse
        {
            Valid = 1,
            Queue = 2,
            NotAllowed = 4,
            NeedFood = 8,
            Blocked = 16,
            BlockedByUnit = 32,
            Slope = 64,
            OutsideTerritory = 128,
            MustBuildOnMineral = 256,
            MustBuildNextToHQ = 512,
            Barren = 1024,
            HQIncomplete = 2048,
            BuildQueueFull = 4096,
        }

        /// <summary>
        /// Parameterless constructor for XML deserialization; it leaves _world and Orders unset.
        /// </summary>
        public Army() { }

        public Army(World world, int playerIndex)
        {
            _world = world;
            PlayerIndex = playerIndex;

            // Fills all eleven slots only when the first is still empty.
            if (Orders[0] == null)
            {
                for (int i = 0; i < Orders.Length; ++i)
                {
                    Orders[i] = new RallyOrder(this);
                }
            }
        }

        public void SetTeam(int teamIndex)
        {
            _team = _world.Teams[teamIndex];
        }

        public void Update(FInt dt)
        {
            foreach (var order in Orders)
            {
                order.Update(dt);
            }
        }

        /// <summary>
        /// Rallies are drawn from the faction's rallyable units. Action 2 rallies every unit to the
        /// cursor, and action 1 rallies only units that match the deck card at
        /// gameInput.BuildStructure. When the commander cannot issue orders, everything is switched
        /// off and the update ends early.
        /// </summary>
        public void ApplyInput(Input gameInput)
        {
            if (!_world.Script.RallyingAllowed)
            {
                return;
            }

            var unitsToRally = _faction.RallyableUnits;

            if (_faction.Commander.CanIssueOrders() == false)
            {
                if (RallyActive) { RallyStop(); }
                RallyContinueOff(unitsToRally);

                if (_faction.IsLocal &&
                    RallyParticles != null)
                {
                    _world.Particles.RemoveEmitters(RallyParticles);
                    RallyParticles = null;
                }

                return;
            }

            var r2 = gameInput.GetAction(Input.ActionType.eRallyGroup2);
            var r1 = gameInput.GetAction(Input.ActionType.eRallyGroup1);

            // Holding either action starts a rally at the cursor's ground position once; releasing
            // both stops it.
            if (r1 ||
                r2)
            {
                if (!RallyActive)
                {
                    RallyStart(_world.GetElevationPosition(gameInput.GetPosition(_world)));
                    RallyOrderComplete = false;
                }
            }
            else
            {
                if (RallyActive)
                {
                    RallyStop();
                }
            }

            var anyGroupRallied = false;

            // Every order is deactivated each update, so only orders re-created below stay active.
            for (int i = 0; i <= Orders.Length - 1; i++)
            {
                Orders[i].RallyOrderActive = false;
            }

            if (r2)
            {
                // Hides every order except the last slot, the one kept for rallying all units.
                for (int i = 0; i < Orders.Length - 1; i++)
                {
                    Orders[i].RallyOrderVisible = false;
                }

                // AttackPosition has not yet been updated for this input, because RallyContinueOn
                // sets it below, so the marker uses the position from RallyStart or from the
                // previous update.
                Orders[Orders.Length - 1].CreateOrder(AttackPosition, unitsToRally);

                if (unitsToRally.Count > 0)
                {
                    anyGroupRallied = true;
                }

                RallyContinueOn(unitsToRally, _world.GetElevationPosition(gameInput.GetPosition(_world)));
            }
            else if (r1)
            {
                var activeCards = new List<Buildable>();
                var inactiveCards = new List<Buildable>();

                // The card index also selects the order slot below, so BuildStructure must lie
                // from 0 to 10.
                var data = _faction.Deck.GetCard((int)gameInput.BuildStructure);

                if (data != null)
                {
                    // A card with the fire-on-commander behaviour rallies units whose data is the
                    // card itself.
                    var fireOnCommander = data.GetBehavior<BehaviorDataFireOnCommander>();
                    if (fireOnCommander != null)
                    {
                        foreach (var unit in unitsToRally)
                        {
                            if (unit.GetData() == data)
                            {
                                activeCards.Add(unit);
                            }
                            else
                            {
                                inactiveCards.Add(unit);
                            }
                        }

                        if (activeCards.Count > 0)
                        {
                            Orders[(int)gameInput.BuildStructure].CreateOrder(AttackPosition, activeCards);
                            anyGroupRallied = true;
                        }
                    }

                    // A production card rallies units of the actor type it produces, not the
                    // card's own type.
                    var production = data.GetBehavior<BehaviorDataProduction>();
                    if (production != null)
                    {
                        var producedData = production.GetProductionData() as ActorData;
                        if (producedData != null)
                        {
                            foreach (var unit in unitsToRally)
                            {
                                if (unit.GetData() == producedData)
                                {
                                    activeCards.Add(unit);
                                }
                                else
                                {
                                    inactiveCards.Add(unit);
                                }
                            }

                            if (activeCards.Count > 0)
                            {
                                Orders[(int)gameInput.BuildStructure].CreateOrder(AttackPosition, activeCards);
                                anyGroupRallied = true;
                            }
                        }
                    }
                    else if (fireOnCommander == null)
                    {
                        foreach (var unit in unitsToRally)
                        {
                            if (unit.GetData() == data)
                            {
                                activeCards.Add(unit);
                            }
                            else
                            {
                                inactiveCards.Add(unit);
                            }
                        }

                        if (activeCards.Count > 0)
                        {
                            Orders[(int)gameInput.BuildStructure].CreateOrder(AttackPosition, activeCards);
                            anyGroupRallied = true;
                        }
                    }
                }

                // Matching units are moved to the cursor and the rest are released, so at most one
                // card's units are rallied at a time.
                RallyContinueOn(activeCards, _world.GetElevationPosition(gameInput.GetPosition(_world)));
                RallyContinueOff(inactiveCards);
            }
            else
            {
                RallyContinueOff(unitsToRally);
            }

            // The continuing rally effect is removed only on the local machine, and only once no
            // group was rallied and no rally is held.
            if (_faction.IsLocal &&
                RallyParticles != null &&
                anyGroupRallied == false &&
                RallyActive == false)
            {
                _world.Particles.RemoveEmitters(RallyParticles);
                RallyParticles = null;
            }
        }

        /// <summary>
        /// Called when this army takes no input: ends any rally and releases every rallyable unit.
        /// </summary>
        public void UpdateInactive()
        {
            if (RallyActive)
            {
                RallyStop();
            }

            RallyContinueOff(_faction.RallyableUnits);
        }

        public Territory GetTerritory()
        {
            // The team is taken from the faction, not from the _team field set by SetTeam.
            return _world.Teams[_faction.Team].Territory;
        }

        /// <summary>
        /// Orders grid positions first by X - Z and then by X + Z; for example (3, 1) gives 2 *
        /// 1000 + 4 = 2004.
        /// </summary>
        int GetPositionKey(Point2 pos)
        {
            return (pos.X - pos.Z) * 1000 + (pos.X + pos.Z);
        }

        /// <summary>
        /// Cycles through the team's completed headquarters in GetPositionKey order. The next one
        /// has a key above that of pos, and the previous one has a key below it. The search wraps
        /// to the first or last entry, and null is returned when no headquarters is complete.
        /// </summary>
        public Structure GetNextHQ(Point2 pos, bool nextOrPrev)
        {
            SortedDictionary<int, Structure> dict = new SortedDictionary<int, Structure>();

            foreach (var hq in _team.SpawnPoints.Where(s => s.BuildComplete))
            {
                int key = GetPositionKey(hq.GridPosition + hq.SpawnOffset);
                // When two headquarters share a key, only the first one found is kept.
                if (!dict.ContainsKey(key)) { dict.Add(key, hq); }
            }

            int posKey = GetPositionKey(pos);

            Structure result;

            if (nextOrPrev)
            {
                result = dict.FirstOrDefault(s => s.Key > posKey).Value;
                result = result ?? dict.FirstOrDefault().Value;
            }
            else
            {
                result = dict.LastOrDefault(s => s.Key < posKey).Value;
                result = result ?? dict.LastOrDefault().Value;
            }

            return result;
        }

        public Structure GetHomeHQ()
        {
            return _faction.SpawnPoints.FirstOrDefault(s => s.BuildComplete);
        }

        /// <summary>
        /// Does nothing for a dead faction. On the local machine it plays a one-shot effect at the
        /// commander and creates the continuing effect, attached to the commander, only if it does
        /// not already exist.
        /// </summary>
        public void RallyStart(FPoint pos)
        {
            if (_faction.Alive == false)
            {
                return;
            }

            RallyActive = true;
            AttackPosition = pos;

            if (_faction.IsLocal)
            {
                _world.Particles.CreateSystem("RallyStartPSystem", _faction.Commander.WorldPosition.ToVector3(), 0, 0, null, Vector3.Zero);

                if (RallyParticles == null)
                {
                    RallyParticles = _world.Particles.CreateSystem("RallyContinuePsystem", Vector3.Zero, 0, 0, null, Vector3.Zero, _faction.Commander);
                }
            }
        }

        /// <summary>
        /// Every unit is told it is rallying, along with the group size. Its rally point changes
        /// only when it differs from AttackPosition and, for actors, when the floored tile can be
        /// traversed; RallyPositionChanged flags the change.
        /// </summary>
        public void RallyContinueOn(List<Buildable> units, FPoint pos)
        {
            if (_faction.Alive == false)
            {
                return;
            }

            AttackPosition = pos;

            foreach (Buildable unit in units)
            {
                unit.SetRallyActive(true, units.Count);

                if (unit.RallyPosition != AttackPosition)
                {
                    var attackPosition = new Point2(AttackPosition.X.ToInt(), AttackPosition.Z.ToInt());
                    var isActor = unit is Actor;
                    var isValid = isActor == false || (unit as Actor).CanTraverse(attackPosition);

                    if (isValid)
                    {
                        unit.RallyPosition = AttackPosition;
                        unit.RallyPositionChanged = true;
                    }
                }
            }
        }

        public void RallyStop()
        {
            // Cleared before the alive check, so a dead faction's rally still ends.
            RallyActive = false;
            if (_faction.Alive == false)
            {
                return;
            }

            // Particle effects are handled only on the local machine: the continuing effect is
            // removed and a one-shot stop effect plays at the commander.
            if (_faction.IsLocal)
            {
                _world.Particles.RemoveEmitters(RallyParticles);
                RallyParticles = null;

                _world.Particles.CreateSystem("RallyStopPSystem", _faction.Commander.WorldPosition.ToVector3(), 0, 0, null, Vector3.Zero);
            }

            if (_flagEmitter != null)
            {
                _flagEmitter.Emitter.Stop();
            }
        }

        /// <summary>
        /// Tells each unit it is no longer rallying, again passing the group size; a dead faction
        /// is skipped.
        /// </summary>
        public void RallyContinueOff(List<Buildable> units)
        {
            if (_faction.Alive == false)
            {
                return;
            }

            foreach (Buildable unit in units)
            {
                unit.SetRallyActive(false, units.Count);
            }
        }

        /// <summary>
        /// True only if the script allows selling, a structure occupies the tile, it belongs to
        /// this faction and its own CanSell agrees.
        /// </summary>
        public bool CanSell(Point2 gridPos)
        {
            if (!_world.Script.SellingAllowed)
            {
                return false;
            }

            Structure structure = _world.GetStructure(gridPos);

            if (structure != null)
            {
                if (structure.Faction != _faction)
                {
                    return false;
                }

                return structure.CanSell();
            }

            return false;
        }

        /// <summary>
        /// Picks the grid anchor for placing a structure from a world position. A nearby
        /// interactive returns the floored tile, and a build-anywhere structure uses the Point2
        /// built from worldPos. A free mineral snaps to that mineral's position, and no structure
        /// returns the floored tile. Otherwise the footprint is centred on the cursor, and if that
        /// fails every offset that still covers the cursor tile is tried.
        /// </summary>
        public Point2 GetBuildPosition(FPoint worldPos, StructureData buildStructure)
        {
            var posInt = new Point2((int)worldPos.X, (int)worldPos.Z);
            if (_faction.ClosestInteractive != null)
            {
                return posInt;
            }

            if (buildStructure != null && buildStructure.CanBuildAnywhere)
            {
                return new Point2(worldPos);
            }

            StructureData structureData = null;
            GetBuildStructure(ref posInt, ref structureData);

            if (structureData != null)
            {
                return posInt;
            }

            if (buildStructure == null)
            {
                return posInt;
            }

            var bounds = buildStructure.GetBounds();
            // Half the footprint size in each axis. For bounds 0 to 2 the width is 3, so the
            // offset is 1.5; a world X of 10.2 becomes (int)(10.2 + 0.5 - 1.5) = 9.
            FPoint topLeft = new ArmadaData.FPoint(((FInt)bounds.Right - bounds.Left + 1) / 2, (FInt)0, ((FInt)bounds.Bottom - bounds.Top + 1) / 2);
            posInt = new Point2((int)(worldPos.X + FIntConst.OneHalf - topLeft.X), (int)(worldPos.Z + FIntConst.OneHalf - topLeft.Z));

            int response = CanBuild(buildStructure, posInt);
            // The allowed flags concern only success or cost, so a position that fails only
            // because food is short or the queue is full still counts as placeable.
            if (Utils.Bitwise.HasOnly(response, BuildResponse.Valid | BuildResponse.Queue | BuildResponse.NeedFood | BuildResponse.BuildQueueFull))
            {
                return posInt;
            }

            // The offsets run from -Right to -Left and from -Bottom to -Top, so every candidate
            // footprint still covers the cursor's tile.
            for (int i = -bounds.Right; i <= -bounds.Left; ++i)
            {
                for (int j = -bounds.Bottom; j <= -bounds.Top; ++j)
                {
                    posInt = new Point2((int)(worldPos.X + i), (int)(worldPos.Z + j));
                    response = CanBuild(buildStructure, posInt);

                    if (Utils.Bitwise.HasOnly(response, BuildResponse.Valid | BuildResponse.Queue | BuildResponse.NeedFood | BuildResponse.BuildQueueFull))
                    {
                        return posInt;
                    }
                }
            }

            // When no offset works, the centred position is computed again, because the loop
            // overwrote posInt.
            posInt = new Point2((int)(worldPos.X + FIntConst.OneHalf - topLeft.X), (int)(worldPos.Z + FIntConst.OneHalf - topLeft.Z));

            return posInt;
        }

        /// <summary>
        /// A call with two arguments binds to this overload rather than to the one with an optional
        /// parameter, so null data gives Blocked here but 0 in the other overload.
        /// </summary>
        public int CanBuild(StructureData build, Point2 gridPos)
        {
            if (build == null)
            {
                return (int)BuildResponse.Blocked;
            }

            return CanBuild(build, gridPos, false);
        }

        /// <summary>
        /// Builds a bit set of BuildResponse flags; Valid is added only when no other flag was set.
        /// With returnEarly, most checks return at their first failure. Leaving the world, missing
        /// terrain and a faction that cannot build always return at once. Cost is checked last.
        /// </summary>
        public int CanBuild(StructureData build, Point2 gridPos, bool returnEarly = false)
        {
            int response = 0;

            if (build == null)
            {
                return response;
            }

            // Game not in build phase
            if (!_faction.CanBuild)
            {
                response |= (int)BuildResponse.NotAllowed;
                return response;
            }
            // No hq and has no spawn points
            else if (build.CanProxy == false &&
                _faction.SpawnPoints.Count == 0 &&
                _team.AllTerritory == false)
            {
                response |= (int)BuildResponse.NotAllowed;
                if (returnEarly) { return response; }
            }
            // Must have hq for gristmills or camp
            else if (!_faction.CanBuildGristmills && (build == DataSet.Active.GristmillData || build == DataSet.Active.CampfireData))
            {
                response |= (int)BuildResponse.NotAllowed;
                if (returnEarly) { return response; }
            }
            // Must have hq for farm
            else if (!_faction.CanBuildFarms && (build == DataSet.Active.FarmData))
            {
                response |= (int)BuildResponse.NotAllowed;
                if (returnEarly) { return response; }
            }

            // Check tiles
            foreach (var tile in build.Tiles)
            {
                var p = gridPos + tile;

                // A footprint tile outside the world returns Blocked at once, even without
                // returnEarly.
                if (_world.IsInWorld(p) == false)
                {
                    response |= (int)BuildResponse.Blocked;
                    return response;
                }

                // Must build in territory
                if (!build.CanProxy && !GetTerritory().IsInTerritory(p))
                {
                    response |= (int)BuildResponse.OutsideTerritory;
                    if (returnEarly) { return response; }
                }

                // Is valid position
                if (!build.CanBuildAnywhere)
                {
                    var terrain = _world.GetTerrainData(p.X, p.Z);

                    if (terrain == null)
                    {
                        response |= (int)BuildResponse.Blocked;
                        return response;
                    }

                    // Terrain not buildable
                    if (!terrain.CanBuild)
                    {
                        // Unbuildable terrain is reported as Blocked when it is water and as Slope
                        // otherwise.
                        if (terrain.Water)
                        {
                            response |= (int)BuildResponse.Blocked;
                        }
                        else
                        {
                            response |= (int)BuildResponse.Slope;
                        }

                        if (returnEarly) { return response; }
                    }

                    // Structures meant for minerals skip the mineral and ground-traversal checks,
                    // because they sit on the mineral.
                    if (!build.BuildOnMineral)
                    {
                        // Block a mineral unless building something that uses it
                        var mineral = _world.GetMineral(p);
                        if (mineral != null)
                        {
                            response |= (int)BuildResponse.Blocked;
                            if (returnEarly) { return response; }
                        }

                        if (!_world.CanTraverseGround(p))
                        {
                            response |= (int)BuildResponse.Blocked;
                            if (returnEarly) { return response; }
                        }
                    }

                    if (build == null || !build.CanBuildAnywhere)
                    {
                        // Block a structure
                        var structure = _world.GetStructure(p);
                        if (structure != null)
                        {
                            response |= (int)BuildResponse.Blocked;
                            if (returnEarly) { return response; }
                        }

                        // Block a concealment decor
                        var decors = _world.GetDecor(p);
                        // Only decor that provides concealment blocks placement.
                        foreach (var decor in decors)
                        {
                            if (decor != null && decor.GetData().ProvidesConcealment)
                            {
                                response |= (int)BuildResponse.Blocked;
                                if (returnEarly) { return response; }
                            }
                        }
                    }
                }
            }

            // Mineral form
            var structure2 = _world.GetStructure(gridPos);
            var mineral2 = _world.GetMineral(gridPos);
            // When an empty mineral with an attached structure lies under the anchor, each
            // footprint tile's mineral must belong to this build's type. A mineral that started
            // with stock but is now empty adds Barren.
            if (mineral2 != null && mineral2.GetData().Structure != null && structure2 == null)
            {
                foreach (var tile in build.Tiles)
                {
                    var mineral = _world.GetMineral(mineral2.GridPosition + tile);
                    if (mineral != null && mineral.GetData().Structure.Data != build)
                    {
                        response |= (int)BuildResponse.Blocked;
                        if (returnEarly) { continue; }
                    }

                    if (mineral2.GetData().StartingMinerals > 0 &&
                        mineral2.Minerals <= 0)
                    {
                        response |= (int)BuildResponse.Barren;
                        if (returnEarly) { return response; }
                    }
                }

                // The anchor moves to the mineral's position so that the headquarters check below
                // measures from the mineral.
                gridPos = mineral2.GridPosition;
            }

            // Must build next to hq
            if (build.MustBuildNextToHQ)
            {
                bool hasHQ = false;
                bool hqComplete = true;

                bool hqDestroyed = false;
                bool hqYours = false;

                var bounds = build.GetBounds();
                // Scans the footprint grown by one tile on every side for gristmill structures.
                for (int i = bounds.X - 1; i <= bounds.Right + 1; ++i)
                {
                    for (int j = bounds.Y - 1; j <= bounds.Bottom + 1; ++j)
                    {
                        var p = new Point2(gridPos.X + i, gridPos.Z + j);

                        if (_world.IsInWorld(p) == false)
                        {
                            continue;
                        }

                        var structure = _world.GetStructure(p);
                        if (structure != null && structure.GetData() == DataSet.Active.GristmillData)
                        {
                            if (structure.Alive == false)
                            {
                                hqDestroyed = true;
                            }
                            if (structure.Faction != _faction)
                            {
                                hqYours = true;
                            }
                            if (structure.BuildComplete)
                            {
                                hqComplete = false;
                            }

                            hasHQ = true;
                        }
                    }
                }

                // A neighbouring gristmill that is dead, or whose faction differs from this
                // army's, adds Blocked.
                if (hqDestroyed || hqYours)
                {
                    response |= (int)BuildResponse.Blocked;
                    if (returnEarly) { return response; }
                }

                if (!hasHQ)
                {
                    response |= (int)BuildResponse.MustBuildNextToHQ;
                    if (returnEarly) { return response; }
                }

                // hqComplete stays true unless some neighbouring gristmill has finished building,
                // so HQIncomplete is added when none has.
                if (hqComplete)
                {
                    response |= (int)BuildResponse.HQIncomplete;
                    if (returnEarly) { return response; }
                }
            }

            // A deck item that is disabled or still cooling down makes the card NotAllowed.
            if (_faction.DeckItems.TryGetValue(build.GetName(), out var item))
            {
                if (item.BuildingDisabled || item.Cooldown > 0)
                    response |= (int)BuildResponse.NotAllowed;
            }

            // When food is short, a queueable structure returns Queue if the queue is empty and
            // BuildQueueFull if something is already queued; any other structure returns NeedFood.
            if (!_faction.CanAfford(build, gridPos))
            {
                if (build.CanQueue)
                {
                    if (_world.Factions[PlayerIndex].Army.BuildQueue.Count > 0)
                    {
                        response |= (int)BuildResponse.BuildQueueFull;
                    }
                    else
                    {
                        response |= (int)BuildResponse.Queue;
                    }
                }
                else
                {
                    response |= (int)BuildResponse.NeedFood;
                }
            }

            if (response == 0)
            {
                response |= (int)BuildResponse.Valid;
            }

            return response;
        }

        /// <summary>
        /// Creates and spawns the structure. Its health is scaled by StartBuildHealth, nearby decor
        /// wiggles, and food is charged unless the charge is delayed or food is infinite. The HUD
        /// text and build events are then raised.
        /// </summary>
        public Structure Build(StructureData buildStructure, Point2 gridPos, bool delayedCharge)
        {
            // A card with a cooldown restarts its deck item's cooldown and plays a cue; when the
            // name has no deck item, both are skipped.
            if (buildStructure.Cooldown > 0 && _faction.DeckItems.TryGetValue(buildStructure.GetName(), out var item))
            {
                Singleton<AudioManager>.Use.PlayCue("event:/sfx/story/03_quartermaster/sugar_trigger", 1, 0, 1);
                item.Cooldown = (FInt)buildStructure.Cooldown;
            }

            var structure = new Structure();
            structure.OnCreate(_world, buildStructure, PlayerIndex, gridPos, false);
            structure.Spawn();

            structure.Health *= buildStructure.StartBuildHealth;
            
            structure.DelayedCharge = delayedCharge;

            bool isFree = false;

            // Wiggles decor in a ring one tile wider than the footprint, with tiles outside the
            // world skipped.
            for (int i = buildStructure.GetBounds().X - 1; i <= buildStructure.GetBounds().Right + 1; ++i)
            {
                for (int j = buildStructure.GetBounds().Y - 1; j <= buildStructure.GetBounds().Bottom + 1; ++j)
                {
                    var p = new Point2(gridPos.X + i, gridPos.Z + j);

                    if (_world.IsInWorld(p))
                    {
                        foreach (var decor in _world.GetDecor(p))
                        {
                            decor.Wiggle(false);
                        }
                    }
                }
            }

            if (isFree)
            {
                structure.WasFree = true;
            }

            if (!delayedCharge && !isFree && !_faction.InfiniteFood)
            {
                // The cost is recorded on the structure, and the HUD text shows it as "-" followed
                // by the cost.
                FInt cost = _faction.GetBuildCost(buildStructure, gridPos);
                structure.BuildCost = cost;
                _faction.Food -= cost;

                _world.Events.HUDTextEvents.FireEvent(this, new WorldEvents.EventArgsHUDText { PlayerIndex = PlayerIndex, Entity = structure, Text = "-" + cost, Color = GUIManager.GameTextColor });
            }
            _world.Events.BuildStructureEvents.FireEvent(this, structure);

            return structure;
        }

        /// <summary>
        /// Ignores null, an entity already selling and one being removed. Actors and zero-time
        /// sells finish at once after the OnSold event. Other structures start a countdown of
        /// SellTime and, if RevealOnSell is set, are revealed for that long.
        /// </summary>
        public void Sell(Buildable structure)
        {
            if (structure == null || structure.IsSelling())
            {
                return;
            }

            if (structure.IsRemoving())
            {
                return;
            }

            if (structure is Actor || structure.GetData().SellTime == 0)
            {
                structure.ExecuteEvent(EventType.OnSold, null);
                structure.FinishSell();
            }
            else
            {
                structure.SellProgress = structure.GetData().SellTime;
                if (structure.RevealOnSell)
                {
                    structure.ApplyEffect(DataSet.Active.Revealed, structure.GetData().SellTime, FIntConst.OneF);
                }
            }
        }

        /// <summary>
        /// Scans every mineral whose bounds, grown by its BuildRange, contain gridPos. An
        /// unoccupied one moves gridPos to the mineral and sets structureData to its structure. An
        /// occupied one owned by another faction clears structureData unless it is build-anywhere.
        /// Later minerals overwrite earlier results, and nothing changes while an interactive is
        /// close.
        /// </summary>
        public void GetBuildStructure(ref Point2 gridPos, ref StructureData structureData)
        {
            if (_faction.ClosestInteractive != null)
            {
                return;
            }

            foreach (var m in _world.EntityMinerals)
            {
                var bounds = m.GetData().Bounds;
                if (m.GridPosition.X + bounds.X - m.GetData().BuildRange <= gridPos.X &&
                   m.GridPosition.X + bounds.Right + m.GetData().BuildRange >= gridPos.X &&
                   m.GridPosition.Z + bounds.Y - m.GetData().BuildRange <= gridPos.Z &&
                   m.GridPosition.Z + bounds.Bottom + m.GetData().BuildRange >= gridPos.Z)
                {
                    var structure = _world.GetStructure(m.GridPosition);

                    if (structure == null)
                    {
                        gridPos = m.GridPosition;
                        structureData = m.GetData().Structure.Data;
                    }
                    else if (structureData == null || structureData.CanBuildAnywhere == false)
                    {
                        if (structure.Faction != _faction)
                        {
                            structureData = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds what the commander would sell. A pending StructureToBeSold comes first, and the
        /// same field is returned when there is no commander. Then comes a sellable actor of this
        /// player on the commander's tile, and then an unfinished headquarters of this faction next
        /// to a mineral structure. Last comes a sellable structure of this faction at the tile.
        /// </summary>
        public Buildable GetSellStructure()
        {
            if (_faction.StructureToBeSold != null || _faction.Commander == null)
            {
                return _faction.StructureToBeSold;
            }

            var gridPos = new Point2((int)_faction.Commander.DrawPosition.X, (int)_faction.Commander.DrawPosition.Z);

            foreach (var d in _world.GetEntitiesAtGridPosition(gridPos))
            {
                var a = d as Actor;

                if (a != null)
                {
                    if (a.CanSell() && a.PlayerIndex == PlayerIndex)
                    {
                        return a;
                    }
                }
            }

            var mineral = _world.GetMineral(gridPos);

            if (mineral != null && mineral.GetData().Structure != null)
            {
                var data = mineral.GetData().Structure.Data;
                // The tile snaps to the mineral's position, which also changes where the final
                // structure lookup below happens.
                gridPos = mineral.GridPosition;

                if (data.MustBuildNextToHQ)
                {
                    var neighborHQ = _world.GetNeighboringHQPosition(data, gridPos);

                    if (neighborHQ.Key != null)
                    {
                        var structure = _world.GetStructure(neighborHQ.Value);

                        if (structure != null)
                        {
                            if (structure.Faction == _faction && structure.BuildComplete == false)
                            {
                                return structure;
                            }
                        }
                    }
                }
            }

            var structure2 = _world.GetStructure(gridPos);

            if (structure2 != null && structure2.Faction == _faction && structure2.CanSell())
            {
                return structure2;
            }

            return null;
        }

        /// <summary>
        /// Orders entities by EntityId, and either argument being null throws.
        /// </summary>
        private class EntityComparer : Comparer<Entity>
        {
            public override int Compare(Entity x, Entity y)
            {
                if (x == null)
                {
                    throw new ArgumentNullException("EntityCompare.Compare: x");
                }
                if (y == null)
                {
                    throw new ArgumentNullException("EntityCompare.Compare: y");
                }

                return x.EntityId - y.EntityId;
            }
        }
    }

    /// <summary>
    /// Queue of structures held by entity ID through EntityReference, not by object, so Contains
    /// and Remove match on EntityId.
    /// </summary>
    public class BuildQueue
    {
        public List<EntityReference<Structure>> Queue;

        public int Count => Queue.Count;

        public BuildQueue()
        {
            Queue = new List<EntityReference<Structure>>();
        }

        public void Enqueue(Structure s)
        {
            Queue.Add(new EntityReference<Structure>(s));
        }

        public void Clear()
        {
            Queue.Clear();
        }

        public bool Contains(Structure s)
        {
            foreach (var item in Queue)
            {
                if (item.ID == s.EntityId)
                    return true;
            }

            return false;
        }

        public void Remove(Structure s)
        {
            // Removes every entry with a matching ID, not just the first.
            Queue.RemoveAll(x => x.ID == s.EntityId);
        }

        /// <summary>
        /// First in, first out. First() throws InvalidOperationException on an empty queue, so
        /// callers must check Count, and the structure is resolved through the given world.
        /// </summary>
        public Structure Dequeue(World w)
        {
            var r = Queue.First();
            Queue.Remove(r);
            return r.Get(w);
        }
    }
}
