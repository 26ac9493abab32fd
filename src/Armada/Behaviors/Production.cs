/*
 * Production lets a structure or unit spawn entities from its production data on a timer. Food is
 * charged up front in StartProducing. Execute advances ProductionProgress, and once the entity's
 * ProductionTime is reached it calls Produce WaveCount times. Produced tracks live spawns and caps
 * them at MaxSpawnedAtOnce through CanProduce. Refund returns the charge while a production is
 * still in progress.
 */
using ArmadaData;
using System.Collections.Generic;

namespace Armada.Behaviors
{
    public class Production : Behavior
    {
        /// <summary>
        /// Vertical lift added to the spawn point above the producer's world position.
        /// </summary>
        private static FInt _productionHeightOffset = 0.1f;

        public bool IsProducing;
        public FInt ProductionProgress;
        /// <summary>
        /// References to spawned entities. Refinery reads the first entry to scale its harvest.
        /// </summary>
        public List<EntityReference<GameplayEntity>> Produced = new List<EntityReference<GameplayEntity>>();

        public override void Init(World w, Buildable e, BehaviorData d)
        {
            base.Init(w, e, d);

            // Re-links each surviving actor's Home to this producer after Init. Missing or
            // non-actor references are skipped.
            foreach(EntityReference<GameplayEntity> referenceUnit in Produced)
            {
                Actor unit = referenceUnit.Get(w) as Actor;
                if (unit == null) continue;

                unit.Home.Set(e);
            }
        }

        public override bool Evaluate(World w)
        {
            return Me.IsOperational();
        }

        public override void Execute(FInt dt)
        {
            BehaviorDataProduction data = this.Data as BehaviorDataProduction;

            // Drops references whose entity is gone or dead. The i-- keeps the index on the
            // element that shifted into the removed slot.
            for (int i = 0; i < Produced.Count; i++)
            {
                if (Produced[i].Get(_world) != null && Produced[i].Get<GameplayEntity>(_world).Alive) continue;
                
                Produced.RemoveAt(i);
                i--;
            }

            if (IsProducing)
            {
                // Structures scale progress by SimSpeed, and other producers use raw dt. With
                // SimSpeed 2 and ProductionTime 10, a structure finishes in 5 seconds.
                if (Me as Structure != null)
                {
                    ProductionProgress += dt * Me.SimSpeed;
                }
                else
                {
                    ProductionProgress += dt;
                }

                if (ProductionProgress >= Me.GetData().ProductionTime)
                {
                    ProductionProgress = FIntConst.Zero;
                    // Each Produce call resets IsProducing and progress, so with WaveCount 3 three
                    // spawn rounds happen in one tick for a single charge.
                    for (int i = 0; i < data.WaveCount; i++)
                    {
                        Produce();
                    }
                }
            }
            else if (CanProduce())
            {
                if (CanAffordToProduce() && !IsWaitingForQueue())
                {
                    StartProducing();
                }
                else
                {
                    if (!IsEnqueued())
                    {
                        Me.ExecuteEvent(EventType.OnStartProducingBlocked, Me);
                    }
                }
                
            }
        }

        public bool CanProduce()
        {
            // No faction, being removed or not operational all block production, as does an
            // in-progress production or reaching MaxSpawnedAtOnce live spawns.
            if (Me.Faction == null || Me.IsRemoving() || !Me.IsOperational()) { return false; }

            if (IsProducing) { return false; }

            BehaviorDataProduction data = this.Data as BehaviorDataProduction;

            if (Produced.Count >= data.MaxSpawnedAtOnce)
            {
                return false;
            }

            return true;

        }
        public bool IsWaitingForQueue()
        {
            // Only productions with a positive cost wait on the faction army's BuildQueue. Free
            // production ignores the queue.
            if (Me.World.Factions[Me.PlayerIndex].Army.BuildQueue.Count > 0 && Me.GetData().ProductionCost > 0)
            {
                return true;
            }
            return false;
        }

        public bool CanAffordToProduce()
        {
            // The full group is priced: cost 5 with group size 3 needs at least 15 food unless the
            // faction has InfiniteFood.
            if (!Me.Faction.InfiniteFood && Me.Faction.Food < Me.GetData().ProductionCost * Me.GetData().ProductionGroupSize)
            {
                return false;
            }

            return true;
        }

        public bool IsEnqueued()
        {
            // True when production is otherwise allowed but blocked by food or by the build queue.
            return CanProduce() && (!CanAffordToProduce() || IsWaitingForQueue());
        }
        
        public void StartProducing()
        {
            // Guarded so a repeated call can't charge twice or restart a running production.
            if (!CanProduce()) return;

            IsProducing = true;
            if (!Me.Faction.InfiniteFood)
            {
                Me.Faction.Food = (Me.Faction.Food - Me.GetData().ProductionCost * Me.GetData().ProductionGroupSize);
            }

            // HUD text and the production event only fire for positive costs. The text shows the
            // per-unit cost.
            if (Me.GetData().ProductionCost > 0)
            {
                Me.World.Events.HUDTextEvents.FireEvent(this,
                    new WorldEvents.EventArgsHUDText()
                    {
                        PlayerIndex = Me.PlayerIndex,
                        Entity = Me,
                        Text = "-" + Me.GetData().ProductionCost,
                        Color = GUIManager.GameTextColor
                    });

                Me.World.Events.ProductionEvents.FireEvent(this, new WorldEvents.EventArgsProduction()
                {
                    Faction = Me.Faction,
                    CardIndex = Me.Faction.Deck.FindIndex(Me.GetData() as StructureData)
                });
            }

        }
        public void Produce()
        {
            IsProducing = false;
            ProductionProgress = FIntConst.Zero;

            BehaviorDataProduction data = this.Data as BehaviorDataProduction;
            var productionData = data?.GetProductionData();

            if (productionData != null)
            {
                GameplayEntity entity = null;

                // The spawn point sits above the producer and is jittered on X and Z by NextDouble
                // minus one half, using the behavior group's random stream. With NextDouble 0.8
                // and 0.1, the offset is (+0.3, -0.4).
                FPoint spawn = Me.WorldPosition + new FPoint(0, _productionHeightOffset, 0);
                spawn += new FPoint((FInt)Me.World.BehaviorRandom[Me.BehaviorGroup].NextDouble() - FIntConst.OneHalf, 0, (FInt)Me.World.BehaviorRandom[Me.BehaviorGroup].NextDouble() - FIntConst.OneHalf);

                if (productionData as ActorData != null)
                {
                    // Every member of a group spawns at the same point. Afterwards entity holds
                    // the last actor created, and only that one is added to Produced.
                    for(int i = 0; i < Me.GetData().ProductionGroupSize; i++)
                    {
                        //Spawn a new unit in intended location
                        Actor actor = new Actor();
                        entity = actor;
                        actor.OnCreate(_world, productionData as ActorData, Me.PlayerIndex, spawn, Me);
                        actor.Group = Me.Group + "-spawns";
                        actor.Spawn();

                        // Summoned actors inherit the producer's current health and a copy of each
                        // of its status effects with matching duration and value.
                        if (data.Summon)
                        {
                            actor.Health = Me.Health;
                            foreach (StatusEffect e in Me.Effects.GetEffects())
                            {
                                actor.Effects.Add(actor, e.Data, e.Duration, e.Value);
                            }
                        }
                    }

                    Me.PlayAnimation("unitProduced");
                }

                Produced.Add(new EntityReference<GameplayEntity>(entity));

                if (data.RemoveOnProduce)
                {
                    Me.Remove();
                    (entity as Buildable).Health = Me.Health;
                }

                Me.ExecuteEvent(EventType.OnProduce, entity);
                Me.World.Events.UnitProduced.FireEvent(this, entity as Buildable);
            }
        }

        public void Refund()
        {
            if (Me.Faction.InfiniteFood) return;
            BehaviorDataProduction data = this.Data as BehaviorDataProduction;
            // Nothing is refunded unless a production is in progress, and InfiniteFood factions
            // were never charged.
            if (data != null && IsProducing)
            {
                // The cost times group size is refunded, matching what StartProducing charged.
                Me.Faction.Food = Me.Faction.Food + (Me.GetData() as StructureData).ProductionCost * Me.GetData().ProductionGroupSize;
                // The "+" HUD text is only shown for the local faction.
                if (Me.Faction.IsLocal)
                {

                    Me.World.Events.HUDTextEvents.FireEvent(this,
                        new WorldEvents.EventArgsHUDText()
                        {
                            PlayerIndex = Me.PlayerIndex,
                            Entity = Me,
                            Text = "+" + (Me.GetData() as StructureData).ProductionCost,
                            Color = GUIManager.GameTextColor
                        });
                }
            }
            
        }
    }
}
