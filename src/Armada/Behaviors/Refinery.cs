/*
 * Refinery turns farms into faction food. With Adjacent data, every HarvestTime it visits the 3×3
 * ring of cells two tiles apart around itself. From each cell owned by the faction that holds a
 * mineral with a producing structure or campfire, it moves minerals into Food, firing HUD, harvest
 * and exhaustion events. Without Adjacent, it targets the mineral on its own tile and uses its
 * weapon on it. A butcher animation cycle runs on a random timer in Evaluate.
 */
using System;
using ArmadaData;
using Armada.Graphics;
using Armada.Graphics.EntityRenderers;

namespace Armada.Behaviors
{
    public class Refinery : Behavior
    {
        /// <summary>
        /// When false, food is still credited but the mineral is not reduced.
        /// </summary>
        public bool DepleteFarm = true;

        public FInt HarvestTimer = 1;
        private FInt _butcherTimer;
        private NetRandom _random;

        /// <summary>
        /// This must run before Evaluate, which reads _random once the butcher timer expires. The
        /// first butcher fires 15 to 44 seconds in, since Next(0, 30) yields 0 to 29.
        /// </summary>
        public void Init()
        {
            _random = new NetRandom((int) DateTime.Now.Ticks);
            _butcherTimer = 15 + _random.Next(0, 30);

            foreach (var sprite in Me.Sprites)
            {
                sprite.OnAnimationComplete += OnAnimationComplete;
            }

            for (int x = -1; x <= 1; x++)
            {
                for (int z = -1; z <= 1; z++)
                {
                    // Offsets of -1, 0 and 1 scaled by 2 give the nine cells at -2, 0 and +2 on
                    // each axis, the refinery's own tile included.
                    Point2 pos = Me.GridPosition + new Point2(x, z) * 2;

                    if (!Me.World.IsInWorld(pos)) continue;
                    
                    Mineral m = Me.World.GetMineral(pos);
                    if (m == null || !(m.Renderer is FarmRenderer)) continue;

                    (m.Renderer as FarmRenderer).LocalFarmDestroyed = false;
                }
            }
        }

        public override bool Evaluate(World w)
        {
            var data = this.Data as BehaviorDataRefinery;
            // Counts down in frame time, independent of the dt passed to Execute. It reschedules
            // 30 to 59 seconds ahead, keeping any overshoot.
            _butcherTimer -= (FInt)GameWrapper.FrameTime;
            if (_butcherTimer <= 0 )
            {
                _butcherTimer += 30 + _random.Next(0,30);
                PerformButcheringSequence();
            }
            // Adjacent refineries always stay active. Others run only while a mineral sits on
            // their own tile, which is stored as Target.
            if (data.Adjacent)
            {
                return true;
            }

            Target.Set(w.GetMineral(Me.GridPosition));

            if (Target.Get(w) != null)
            {
                return true;
            }

            return false;
        }

        public override void Execute(FInt dt)
        {
            var data = this.Data as BehaviorDataRefinery;
            // InfiniteFood factions skip harvesting entirely, so farms are not depleted for them.
            if (Me.Faction.InfiniteFood) return;

            if (data.Adjacent)
            {
                HarvestTimer -= dt;
                if (HarvestTimer <= 0)
                {
                    // Adding rather than resetting keeps the overshoot: a timer at -0.2 with
                    // HarvestTime 1 becomes 0.8.
                    HarvestTimer += data.HarvestTime;

                    FInt totalHarvested = 0;

                    for (int x = -1; x <= 1; x++)
                    {
                        for (int z = -1; z <= 1; z++)
                        {
                            Point2 pos = Me.GridPosition + new Point2(x, z) * 2;

                            if (!Me.World.IsInWorld(pos)) continue;

                            Mineral m = Me.World.GetMineral(pos);
                            Structure s = Me.World.GetStructure(pos);

                            // A cell counts only if it has both a mineral and a structure of this
                            // faction, and the mineral still holds food.
                            if (m == null || s == null || s.Faction != Me.Faction || m.Minerals <= 0) continue;
                            var production = s.GetBehavior<Production>();
                            if (production != null && production.Produced.Count > 0)
                            {
                                // Only the first produced unit is read. Its SimSpeed scales the
                                // yield, and a missing unit skips the cell.
                                Actor unit = production.Produced[0].Get<Actor>(Me.World);

                                if (unit == null) continue;
                                FInt miningAmount = data.HarvestCount * Me.Faction.FarmRate;
                                miningAmount *= unit.SimSpeed;

                                // The yield is HarvestCount × FarmRate × SimSpeed, capped at what
                                // remains. With HarvestCount 2, FarmRate 1.5, SimSpeed 1 and 2
                                // minerals left, 3 is capped to 2 and the farm hits zero.
                                miningAmount = FInt.Min(m.Minerals, miningAmount);

                                if (DepleteFarm)
                                {
                                    m.Minerals = m.Minerals - miningAmount;
                                }

                                totalHarvested += miningAmount;

                                Me.Faction.Food += miningAmount;

                                if (miningAmount > 0)
                                {
                                    Me.World.Events.HUDTextEvents.FireEvent(this,
                                        new WorldEvents.EventArgsHUDText()
                                        {
                                            PlayerIndex = Me.PlayerIndex,
                                            Entity = unit,
                                            Text = "+" + miningAmount,
                                            Color = GUIManager.GameTextColor,
                                            Size = 1,
                                            AllowRedundant = true,
                                            UponRedundantRefreshTimer = false,
                                            Time = 1,
                                            FollowEntity = false
                                        });
                                }

                                Me.World.Events.HarvestEvent.FireEvent(Me, miningAmount);

                                // Exhaustion is announced on the owning structure and as a world
                                // event the moment the mineral reaches zero.
                                if (m.Minerals <= 0)
                                {
                                    s.ExecuteEvent(EventType.OnMineOut, null);
                                    Me.World.Events.FarmExhaustedEvent.FireEvent(Me, new EventArgs());
                                }
                            }
                            else if (s.GetData() == DataSet.Active.CampfireData)
                            {
                                FInt miningAmount = data.HarvestCount * Me.Faction.FarmRate;
                                miningAmount *= s.SimSpeed;
                                
                                miningAmount = FInt.Min(m.Minerals, miningAmount);

                                if (DepleteFarm)
                                {
                                    m.Minerals = m.Minerals - miningAmount;
                                }

                                totalHarvested += miningAmount;

                                Me.Faction.Food += miningAmount;

                                if (miningAmount > 0)
                                {
                                    Me.World.Events.HUDTextEvents.FireEvent(this,
                                        new WorldEvents.EventArgsHUDText()
                                        {
                                            PlayerIndex = Me.PlayerIndex,
                                            Entity = s,
                                            Text = "+" + miningAmount,
                                            Color = GUIManager.GameTextColor,
                                            Size = 1,
                                            AllowRedundant = true,
                                            UponRedundantRefreshTimer = false,
                                            Time = 1,
                                            FollowEntity = false
                                        });
                                }

                                Me.World.Events.HarvestEvent.FireEvent(Me, miningAmount);

                                if (m.Minerals <= 0)
                                {
                                    s.ExecuteEvent(EventType.OnMineOut, null);
                                    Me.World.Events.FarmExhaustedEvent.FireEvent(Me, new EventArgs());
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Non-adjacent refineries act on the mineral chosen in Evaluate.
                if (Target.Get(_world) == null) return;

                UseWeapon(Target.Get(_world));
            }
        }

        /// <summary>
        /// Counts cells in the same nine-cell pattern that hold any mineral other than one with
        /// DataName "windmill". It counts cells, not mineral amounts.
        /// </summary>
        public int GetAvailableMinerals()
        {
            int cnt = 0;
            for (int x = -1; x <= 1; x++)
            {
                for (int z = -1; z <= 1; z++)
                {
                    Point2 pos = Me.GridPosition + new Point2(x, z)*2;

                    if (!Me.World.IsInWorld(pos)) continue;
                    Mineral m = Me.World.GetMineral(pos);
                    if (m == null || m.DataName == "windmill") continue;
                    cnt++;
                }
            }
            return cnt;
        }

        private void PerformButcheringSequence()
        {
            Me.PlayAnimation("butcher");
        }

        private void OnAnimationComplete(ArmadaData.SpriteData.Animation anim)
        {
            if (anim.Name == "butcher")
            {
                // Next(0, 2) gives 0 or 1, so one of two butcherEnd variants plays. Any butcherEnd
                // completion then returns to idle.
                int i = _random.Next(0, 2);
                Me.PlayAnimation($"butcherEnd{i}");
            }
            if (anim.Name.StartsWith("butcherEnd"))
            {
                Me.PlayAnimation("idle");
            }
        }
    }

    
}
