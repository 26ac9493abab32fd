/*
 * Gives a world object an owner, dialog and data-driven events, and answers grid and world
 * distance queries about it. SetPlayerIndex turns a player index into a faction, team and color,
 * and OnCreate and PostLoad both call it. PostLoad and AddEvent turn the serialized Events list
 * into lookup tables. ExecuteEvent runs the matching event from the entity data first, then the
 * one on the object. For each scope it picks an invoker and a target, gathers candidates, filters
 * them with IsValid and calls the action handlers that InitClass registered on the router.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using ArmadaData;
using Microsoft.Xna.Framework;
using Armada.Behaviors;
using Armada.Graphics;
using ArmadaDebug;
using Color = Microsoft.Xna.Framework.Color;

namespace Armada
{
    public class GameplayEntity : DrawableEntity
    {
        #region Constructor
        public GameplayEntity()
        {
        }

        /// <summary>
        /// The base OnCreate has to run first, because SetPlayerIndex does nothing while World is
        /// null; only then are Faction, Team and color derived from playerIndex.
        /// </summary>
        public virtual void OnCreate(World world, EntityData data, int playerIndex)
        {
            base.OnCreate(world, data);
            SetPlayerIndex(playerIndex);
        }
        #endregion

        #region Actions
        /// <summary>
        /// Object-level events, indexed by the EventType value cast to int. An event type with no
        /// entry reads as null here.
        /// </summary>
        EventData[] _events = new EventData[69];
        /// <summary>
        /// Named events, keyed by EventName. PostLoad fills this with Dictionary.Add, so two named
        /// events with the same name in Events make it throw.
        /// </summary>
        Dictionary<string, EventData> _namedEvents = new Dictionary<string, EventData>();

        public DialogComponent DialogComponent;

        /// <summary>
        /// The serialized list of events for this object, from which PostLoad rebuilds both lookup
        /// tables. AddEvent also appends here, so added events survive a later rebuild.
        /// </summary>
        public List<EventData> Events = new List<EventData>();

        //! if set, overrides the entity color
        [XmlIgnore] public Color? HighlightColor;

        //! if true, ignores damage
        public bool Invincible;

        public bool Targetable = true;

        protected Color _color;

        /// <summary>
        /// Backing field for Alive. Die clears it, and IsOperational, IsValid and ShouldCreateGhost
        /// read it.
        /// </summary>
        protected bool _alive = true;

        /// <summary>
        /// Stays -1 until SetPlayerIndex finds a faction and assigns that faction's team.
        /// </summary>
        private int _teamIndex = -1;

        /// <summary>
        /// Interact only does anything when this is true. That needs a dialog component, at least
        /// one NPC dialog and a current dialog.
        /// </summary>
        public virtual bool CanDisplayDialog
        {
            get
            {
                return DialogComponent != null && DialogComponent.NPCDialog.Count > 0 && DialogComponent.GetCurrentDialog() != null;
            }
        }

        [XmlIgnore]
        public bool Alive
        {
            get
            {
                return _alive;
            }
            set
            {
                _alive = value;
            }
        }

        [XmlIgnore]
        public int TeamIndex
        {
            get
            {
                return _teamIndex;
            }
            // Team is re-resolved on every set through GetValueOrDefault, so an index that
            // World.Teams lacks leaves Team at the dictionary's default value. The setter reads
            // _world, so the world must already be assigned.
            set
            {
                _teamIndex = value;
                Team = _world.Teams.GetValueOrDefault(value);
            }
        }

        [XmlIgnore]
        public Team Team { get; private set; }

        [XmlIgnore]
        public virtual int PlayerIndex { get; set; }

        [XmlIgnore]
        public Faction Faction { get; private set; }

        /// <summary>
        /// Alive is cleared before the event runs, so event scopes see this entity as dead.
        /// FREEZING damage runs OnFrozen instead of OnDeath, never both, and the killer is handed
        /// on as the other entity.
        /// </summary>
        public virtual void Die(GameplayEntity from, WeaponData.DamageType damageType)
        {
            Alive = false;

            if (damageType == WeaponData.DamageType.FREEZING)
            {
                ExecuteEvent(EventType.OnFrozen, from);
            }
            else
            {
                ExecuteEvent(EventType.OnDeath, from);
            }
        }

        /// <summary>
        /// The grid cell is cleared while GridPosition is still readable, and only after that is
        /// the entity disposed.
        /// </summary>
        public override void OnActualRemoval()
        {
            _world.RemoveEntityAtGridPosition(GridPosition, this);

            Dispose();
        }

        /// <summary>
        /// Replaces the dialog with an unread line that has no display timer. DialogComponent must
        /// be non-null.
        /// </summary>
        public void SetDialog(string dialog, DialogType importance = DialogType.PersistentTalk)
        {
            Dialog setDialog = new Dialog()
            {
                DialogString = dialog,
                DialogType = importance,
                DialogRead = false,
                UseDisplayTimer = false
            };

            DialogComponent.SetDialog(setDialog);
        }

        /// <summary>
        /// The timer is used only when time is above zero. For example, time 0 queues the line with
        /// UseDisplayTimer false, while time 3 sets it to true with a timer of 3.
        /// </summary>
        public void AddDialog(string dialog, FInt time, DialogType importance = DialogType.PersistentTalk)
        {
            Dialog setDialog = new Dialog()
            {
                DialogString = dialog,
                DialogType = importance,
                DialogRead = false,
                UseDisplayTimer = time > 0,
                DialogDisplayTimer = time
            };

            DialogComponent.AddDialog(setDialog);
        }

        /// <summary>
        /// A voice line plays only when the component is ready, but Activate is called whenever
        /// dialog can be shown. A Speaker of -2 plays the source's greet line. A non-negative
        /// Speaker is looked up by entity id. Otherwise this entity speaks, if it is an Actor.
        /// </summary>
        public override void Interact(Actor source)
        {
            if (CanDisplayDialog)
            {
                if (DialogComponent.IsReady())
                {
                    Dialog dialog = DialogComponent.GetNextDialog();
                    Actor speaker = this as Actor;
                    
                    if (dialog != null && dialog.Speaker == -2)
                    {
                        source.VoiceOver.PlayVocalAudio(source.GetData().EntitySoundPrefix + "feedback/greet_npc", 5, AudioManager.VisibilityAdjustment.None, true);
                    }
                    else
                    {
                        if (dialog != null && dialog.Speaker >= 0)
                        {
                            Entity entity;

                            // TryGetValue leaves entity null when the id is missing. The speaker
                            // then becomes null, and the source plays its inspect line instead.
                            World.EntitiesById.TryGetValue(dialog.Speaker, out entity);

                            speaker = entity as Actor;
                        }

                        if (speaker != null)
                        {
                            speaker.VoiceOver.PlayVocalAudio(speaker.GetData().EntitySoundPrefix + "salute", 5, AudioManager.VisibilityAdjustment.None, true);
                        }
                        else
                        {
                            source.VoiceOver.PlayVocalAudio(source.GetData().EntitySoundPrefix + "feedback/inspect_object", 5, AudioManager.VisibilityAdjustment.None, true);
                        }
                    }
                }

                DialogComponent.Activate(source);
            }
        }

        public virtual bool TargetingAllowed()
        {
            return GetData().CanTarget;
        }

        public virtual void Heal()
        {
        }

        /// <summary>
        /// An entity counts as operational only while it is alive and not being removed.
        /// </summary>
        public virtual bool IsOperational()
        {
            return !IsRemoving() && Alive;
        }

        public virtual bool IsFalling()
        {
            // Compares height against the visible elevation at the current XZ position; any height
            // above it counts as falling.
            return WorldPosition.Y > _world.GetVisibleElevation(WorldPosition);
        }

        /// <summary>
        /// The floor is sampled at the current position, not at newPos. When the move would go
        /// below it, Y is clamped and only downward velocity is removed. For example, a Y velocity
        /// of -3 becomes 0, while a velocity of 2 is kept.
        /// </summary>
        public virtual void MoveTo(FPoint newPos)
        {
            FInt elevation = _world.GetVisibleElevation(WorldPosition);
            if (newPos.Y < elevation)
            {
                newPos.Y = elevation;
                Velocity = new FPoint(Velocity.X, FInt.Max(0, Velocity.Y), Velocity.Z);
            }

            WorldPosition = newPos;
        }

        /// <summary>
        /// An entity on the asking team is always visible to it. Any other team asks the world
        /// whether this grid cell is visible to it.
        /// </summary>
        public override bool IsVisible(Team team, bool useCloak = true)
        {
            if (team == Team)
            {
                return true;
            }

            return World.GetVisible(team, GridPosition);
        }

        /// <summary>
        /// Rebuilds the event tables, prepares the dialog component and then reapplies the owner.
        /// Neutral data forces player -1 before SetPlayerIndex runs, so the faction, team and color
        /// are derived for -1.
        /// </summary>
        public override void PostLoad()
        {
            base.PostLoad();

            // Clearing first lets PostLoad run more than once without tripping duplicate keys in
            // the named table.
            _namedEvents.Clear();
            _events.Initialize();

            foreach (var eventData in Events)
            {
                if (eventData.Type == EventType.OnNamedEvent)
                {
                    _namedEvents.Add(eventData.EventName, eventData);
                }
                else
                {
                    // For typed events, a later entry in Events overwrites an earlier one of the
                    // same type rather than merging scopes.
                    _events[(int)eventData.Type] = eventData;
                }
            }

            if (DialogComponent != null)
            {
                DialogComponent.PostLoad(this);
            }

            if (GetData().Neutral)
            {
                PlayerIndex = -1;
            }

            SetPlayerIndex(PlayerIndex);

            // In editor sessions no conversation is started automatically.
            if (World != null && World.GetRules() != null && World.GetRules().CurrentSessionUsage != GameRules.Usage.Editor)
            {
                // A conversation is started only when there is exactly one NPC dialog and its
                // localization key exists.
                if (DialogComponent != null && DialogComponent.NPCDialog?.Count == 1)
                {
                    Dialog firstDialog = DialogComponent.NPCDialog[0];
                    LocString locString;
                    // The key is the dialog name plus "_0", matched without regard to case. For
                    // example, a name of "intro" tries "intro_0".
                    if (Enum.TryParse(firstDialog.Name + "_0", true, out locString))
                    {
                        DialogComponent.InitConversation(firstDialog.Name, firstDialog.DialogType);
                    }
                }
            }
        }

        /// <summary>
        /// Compares squared XZ distance with the squared sum of both soft radii, so no root is
        /// taken. The test is strict: with radii 1 and 2 at distance 3, 9 &lt; 9 is false, so
        /// touching entities do not collide.
        /// </summary>
        public virtual bool IsColliding(DrawableEntity other)
        {
            return (other.WorldPosition - WorldPosition).LengthSquaredXZ() < FInt.Pow(other.GetData().CollisionRadiusSoft + GetData().CollisionRadiusSoft, 2);
        }

        /// <summary>
        /// Does nothing until a world exists. TeamIndex changes only when a faction is found, so an
        /// unknown index keeps the previous team but still takes the world's color for that index.
        /// </summary>
        public virtual void SetPlayerIndex(int p)
        {
            if (World == null)
            {
                return;
            }

            PlayerIndex = p;
            Faction = World.GetFaction(PlayerIndex);

            if (Faction != null)
            {
                TeamIndex = World.GetFaction(PlayerIndex).Team;
            }

            _color = World.GetColor(PlayerIndex);

            // Sprite caches are cleared after _color changes, so the next draw uses the new owner
            // color.
            if (Sprites != null)
            {
                foreach (AnimatedSprite sprite in Sprites)
                {
                    sprite.ClearCache();
                }
            }
        }

        public EventData GetEvent(EventType t)
        {
            // Returns null when no event of this type was loaded or added. The cast value must
            // fall inside the array.
            return _events[(int)t];
        }

        public bool GetEvent(string namedEvent, out EventData d)
        {
            return _namedEvents.TryGetValue(namedEvent, out d);
        }

        /// <summary>
        /// When an event of the same type or name already exists, its scope list grows instead of
        /// being replaced. The incoming EventData is then kept only in Events, not in the lookup
        /// table.
        /// </summary>
        public void AddEvent(EventData e)
        {
            Events.Add(e);

            if (e.Type == EventType.OnNamedEvent)
            {
                if (_namedEvents.ContainsKey(e.EventName))
                {
                    foreach (var scope in e.Scopes)
                    {
                        _namedEvents[e.EventName].Scopes.Add(scope);
                    }
                }
                else
                {
                    _namedEvents.Add(e.EventName, e);
                }
            }
            else if (_events[(int)e.Type] != null)
            {
                foreach (var scope in e.Scopes)
                {
                    _events[(int)e.Type].Scopes.Add(scope);
                }
            }
            else
            {
                _events[(int)e.Type] = e;
            }
        }

        /// <summary>
        /// The entity that runs the action dies, and the scope's invoker is recorded as the killer,
        /// with environment damage.
        /// </summary>
        private static void EventDie(Entity e, ActionData f, FInt value, Entity target)
        {
            (e as GameplayEntity).Die(target as GameplayEntity, WeaponData.DamageType.ENVIRONMENT);
        }

        /// <summary>
        /// The reverse of EventDie: the passed-in invoker dies, and the entity that runs the action
        /// is recorded as the killer.
        /// </summary>
        private static void EventTargetDie(Entity e, ActionData f, FInt value, Entity target)
        {
            (target as GameplayEntity).Die(e as GameplayEntity, WeaponData.DamageType.ENVIRONMENT);
        }

        /// <summary>
        /// Registers the base class's handlers first. Dictionary.Add throws on an ActionType that
        /// is already registered, so each router can take this call only once.
        /// </summary>
        public static void InitClass(Entity.ActionRouter router)
        {
            DrawableEntity.InitClass(router);

            router.ActionHandlers.Add(ActionType.Die, EventDie);
            router.ActionHandlers.Add(ActionType.TargetDie, EventTargetDie);
            router.ActionHandlers.Add(ActionType.CreateDotEffect, EventCreateDot);
            router.ActionHandlers.Add(ActionType.GenerateMinerals, EventGenerateMinerals);
            router.ActionHandlers.Add(ActionType.AddToDeck, EventAddToDeck);
            router.ActionHandlers.Add(ActionType.WorldTrigger, EventWorldTrigger);
            router.ActionHandlers.Add(ActionType.SetValue, EventSetValue);
            router.ActionHandlers.Add(ActionType.SetFaction, EventSetFaction);
            router.ActionHandlers.Add(ActionType.NamedEvent, EventNamedEvent);
            router.ActionHandlers.Add(ActionType.StartMission, EventStartMission);
            router.ActionHandlers.Add(ActionType.SetDialog, EventSetDialog);
            router.ActionHandlers.Add(ActionType.AddObjective, EventAddObjective);
            router.ActionHandlers.Add(ActionType.CompleteObjective, EventCompleteObjective);
        }

        public override Color GetColor()
        {
            return _color;
        }

        /// <summary>
        /// Both Entity-typed overloads funnel into the GameplayEntity version. An other entity that
        /// is not a GameplayEntity arrives there as null.
        /// </summary>
        public override void ExecuteEvent(EventType eventType, FInt value, Entity other = null)
        {
            ExecuteEvent(eventType, (string)null, value, other as GameplayEntity);
        }

        public override void ExecuteEvent(EventType eventType, string eventName, FInt value, Entity other = null)
        {
            ExecuteEvent(eventType, eventName, value, other as GameplayEntity);
        }

        /// <summary>
        /// For named events both lookups go by name, otherwise by type. The event from the shared
        /// entity data runs before the object's own event, and both run when both exist.
        /// </summary>
        public void ExecuteEvent(EventType eventType, string eventName, FInt value, GameplayEntity other = null)
        {
            EventData datEvent, objEvent;
            if (eventType == EventType.OnNamedEvent)
            {
                GetData().GetEvent(eventName, out datEvent);
                GetEvent(eventName, out objEvent);
            }
            else
            {
                datEvent = GetData().GetEvent(eventType);
                objEvent = GetEvent(eventType);
            }

            if (datEvent != null)
            {
                ExecuteEvent(datEvent, value, other);
            }

            if (objEvent != null)
            {
                ExecuteEvent(objEvent, value, other);
            }
        }

        /// <summary>
        /// Each scope runs in turn: resolve invoker and target, collect candidates, optionally cap
        /// them, keep those IsValid accepts, then run the scope's actions for each one.
        /// </summary>
        public void ExecuteEvent(EventData eventData, FInt value, GameplayEntity other = null)
        {
            foreach (var scope in eventData.Scopes)
            {
                GameplayEntity invoker = this;

                GameplayEntity target = other;

                // Other and All swap the roles: the passed-in entity becomes the invoker and this
                // entity becomes the target.
                if (scope.Target == ScopeTargetType.Other)
                {
                    invoker = other;
                    target = this;
                }
                else if (scope.Target == ScopeTargetType.Parent)
                {
                    target = Parent.Get<GameplayEntity>(_world);
                }
                else if (scope.Target == ScopeTargetType.All)
                {
                    invoker = other;
                    target = this;
                }
                else if (scope.Target == ScopeTargetType.Commander)
                {
                    // Without a faction there is no commander, so the scope is skipped by the null
                    // check below.
                    if (Faction == null)
                    {
                        target = null;
                    }
                    else
                    {
                        target = Faction.Commander;
                    }
                }

                // Skips only this scope. For example, a default scope with no other entity has a
                // null target and is passed over.
                if (target == null)
                {
                    continue;
                }

                if (scope.SameFaction)
                {
                    // A faction mismatch returns from the whole method, so later scopes do not run
                    // either.
                    if (target == null || invoker == null || target.Faction != invoker.Faction)
                    {
                        return;
                    }
                }

                List<GameplayEntity> targetEntities = new List<GameplayEntity>();

                // Only the first selector that applies is used: group, tile radius, cross radius,
                // collision tiles, aggro range, segment, All, and finally the target alone.
                if (scope.Group != null && scope.Group != "")
                {
                    targetEntities = _world.Script.GetGroup(scope.Group).ToList();
                }
                else if (scope.TileRadius >= 0)
                {
                    targetEntities = _world.Entities.Where(
                        e => e is GameplayEntity && GameUtils.IsWithinGridCircle(target, e as GameplayEntity, (int)scope.TileRadius)
                        ).Cast<GameplayEntity>().ToList();
                    invoker = target;
                }
                else if (scope.CrossRadius > 0)
                {
                    targetEntities =
                        _world.Entities.Where(e =>
                        {
                            if (e is GameplayEntity)
                            {
                                // Keeps entities on the target's row or column. For example, with
                                // the target at (5,5) and CrossRadius 2, (5,7) passes and (6,6)
                                // does not.
                                if (target.GridPosition.X == (e as GameplayEntity).GridPosition.X || target.GridPosition.Z == (e as GameplayEntity).GridPosition.Z)
                                {
                                    return Point2.TileDistance((e as GameplayEntity).GridPosition, target.GridPosition) <= scope.CrossRadius;
                                }
                            }
                            return false;
                        }).Cast<GameplayEntity>().ToList();
                    invoker = target;
                }
                else if (scope.InCollisionTiles && this is Structure)
                {
                    targetEntities = new List<GameplayEntity>();

                    // The footprint offsets are relative to the structure's GridPosition, and
                    // every entity on each covered tile is collected.
                    DataList<Point2> collisionTiles = (this as Structure).GetData().CollisionTiles;

                    foreach (var tile in collisionTiles)
                    {
                        targetEntities.AddRange(_world.GetEntitiesAtGridPosition((GridPosition + tile)).Cast<GameplayEntity>());
                    }
                }
                else if (scope.TargetWithinAggroRange)
                {
                    targetEntities = new List<GameplayEntity>();
                    foreach (var otherActor in _world.EntityActors)
                    {
                        // The range is at least 4 tiles: an Attack aggro range of 6 gives 6, but 2
                        // stays 4. It is measured from the target to each actor.
                        int range = 4;
                        Attack attackComponent = otherActor.GetBehavior<Attack>();
                        if (attackComponent != null)
                        {
                            range = Math.Max(range, attackComponent.GetAggroRange());
                        }
                        if (GameUtils.IsWithinGridCircle(target, otherActor, range))
                        {
                            targetEntities.Add(otherActor);
                        }
                    }
                }
                else if (scope.SegmentLength > 0)
                {
                    // The segment starts at the target's XZ position and runs SegmentLength+1
                    // along its angle. For example, SegmentLength 3 gives a length of 4 and a
                    // rangeSqared of 16.
                    FInt rangeSqared = FInt.Pow(scope.SegmentLength + 1, 2);
                    FPoint myPos = new FPoint(target.WorldPosition.X, 0, target.WorldPosition.Z);
                    FPoint flamePos = new FPoint(
                        FInt.Cos(target.Angle),
                        0,
                        FInt.Sin(target.Angle)
                    ) * (scope.SegmentLength + 1) + myPos;

                    targetEntities = _world.EntityActors.Cast<Buildable>().Concat(_world.EntityStructures).Where(
                        e =>
                        {
                            // An entity is hit when its squared distance to the segment is below
                            // (soft radius + half the segment width) squared.
                            return e != null && GameUtils.DistanceToSegmentXZSq(myPos, flamePos, new FPoint(e.WorldPosition.X, 0, e.WorldPosition.Z), rangeSqared) <
                                FInt.Pow(e.GetData().CollisionRadiusSoft + (scope.SegmentWidth / 2), 2);
                        }).Cast<GameplayEntity>().ToList();

                    // Hits outside the target's grid circle of radius SegmentLength are then
                    // dropped.
                    targetEntities.RemoveAll(e =>
                    {
                        return !GameUtils.IsWithinGridCircle(target, e, (int)scope.SegmentLength);
                    });

                    invoker = target;
                }
                else if (scope.Target == ScopeTargetType.All)
                {
                    // All gathers every actor and structure in the world, without duplicates.
                    targetEntities = target.World.EntityActors.Cast<GameplayEntity>().Union<GameplayEntity>(target.World.EntityStructures).ToList();
                }
                else
                {
                    targetEntities = new List<GameplayEntity>();
                    targetEntities.Add(target);
                }

                // Non-commander actors come first, then structures, then commanders, and the first
                // MaxAffected valid ones are kept. Any other entity type is dropped. For example,
                // with MaxAffected 2, one actor and three structures, the actor and the first
                // structure remain.
                if (scope.MaxAffected > 0)
                {
                    var allEntities = targetEntities.Where(x => IsValid(scope, x));
                    var normalEntities = allEntities.OfType<Actor>().Where(a => !a.GetData().IsCommander);
                    var buildings = allEntities.OfType<Structure>();
                    var commanders = allEntities.OfType<Actor>().Where(a => a.GetData().IsCommander);

                    targetEntities = normalEntities.Concat<GameplayEntity>(buildings).Concat(commanders).Take(scope.MaxAffected).ToList();
                }

                foreach (var entity in targetEntities)
                {
                    if (IsValid(scope, entity))
                    {
                        foreach (var action in scope.Actions)
                        {
                            GameplayEntity e;

                            // The receiving entity can be the invoker, the invoker's parent or the
                            // candidate itself. Its own router supplies the handler, which always
                            // gets the invoker as its last argument. Action types with no
                            // registered handler are skipped.
                            if (action.TargetOther == ScopeTargetType.Other)
                            {
                                e = invoker;
                            }
                            else if (action.TargetOther == ScopeTargetType.Parent)
                            {
                                e = invoker.Parent.Get(_world) as GameplayEntity;
                            }
                            else
                            {
                                e = entity;
                            }

                            Entity.ActionFunction fn;

                            if (e.Actions.ActionHandlers.TryGetValue(action.Type, out fn))
                            {
                                fn(e, action, value, invoker);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when no entity on that cell uses this same tile-effect data.
        /// </summary>
        bool DoesntContainTileEffect(TileEffectData data, Point2 pos)
        {
            var entities = _world.GetEntitiesAtGridPosition(pos);
            return !entities.Any(x => x.GetData() == data);
        }
        
        /// <summary>
        /// The origin is the source's grid cell moved by the integer parts of the offset's X and Z.
        /// Stackable effects are placed there. Otherwise a depth-first search looks, within
        /// MaxSpreadDistance, for a cell that lacks this effect, and nothing spawns if none is
        /// found.
        /// </summary>
        private static void EventCreateDot(Entity e, ActionData f, FInt value, GameplayEntity target)
        {
            GameplayEntity src = e as GameplayEntity;
            TileEffectData data = TileEffectData.GetData(f.Data);
            Point2 origin = src.GridPosition + new Point2(f.Offset.X.IntValue, f.Offset.Z.IntValue);

            Point2 endPoint;

            if (data.CanStack)
            {
                endPoint = origin;
            }
            else if (!e.World.DepthFirstSearch(origin, (p) => src.DoesntContainTileEffect(data, p), out endPoint, data.MaxSpreadDistance))
            {
                return;
            }

            TileEffect tileEffect = new TileEffect();
            // A bullet passes on the entity it came from as the creator. The effect's strength is
            // the event value times the action value.
            tileEffect.OnCreate(e.World, data, (src is Bullet) ? (src as Bullet).Origin.Get(e.World) : null, src.PlayerIndex, endPoint, value * f.Value);
            tileEffect.Spawn();
        }

        /// <summary>
        /// The source needs a faction. For example, an event value of 2 and an action value of 5
        /// add 10 food and show "+10". Negative changes show without the plus, in the callout
        /// color.
        /// </summary>
        protected static void EventGenerateMinerals(Entity e, ActionData f, FInt value, GameplayEntity target)
        {
            GameplayEntity src = e as GameplayEntity;
            FInt change = (f.Value * value);
            src.Faction.Food += change;

            e.World.Events.HarvestEvent.FireEvent(e, change);
            src.World.Events.HUDTextEvents.FireEvent(src, new WorldEvents.EventArgsHUDText() { PlayerIndex = src.PlayerIndex, Entity = src, Text = change < 0 ? change.ToString() : "+" + change, Color = change < 0 ? GUIManager.CalloutTextColor : GUIManager.GameTextColor });
        }

        /// <summary>
        /// Only structure data that exists and is allowed in a deck is added, and only to a source
        /// that has a faction.
        /// </summary>
        protected static void EventAddToDeck(Entity e, ActionData f, FInt value, GameplayEntity target)
        {
            GameplayEntity src = e as GameplayEntity;

            if (src.Faction == null)
            {
                return;
            }

            StructureData data = StructureData.GetData(f.Data);
            if (data == null || !data.CanBeInDeck)
            {
                return;
            }

            src.Faction.Deck.AddCard(data);
        }

        /// <summary>
        /// Broadcasts the action's Data string as the trigger name, with this entity as the source.
        /// </summary>
        protected static void EventWorldTrigger(Entity e, ActionData f, FInt value, GameplayEntity target)
        {
            e.World.Events.WorldTriggerEvent.FireEvent(e, new WorldEvents.EventArgsWorldTrigger()
            {
                Source = e as GameplayEntity,
                TriggerName = f.Data
            });
        }

        /// <summary>
        /// Data names a public field on the entity, and Name holds its value as text. For example,
        /// Data "Invincible" and Name "true" set the field to true. An unknown field is ignored,
        /// but a value that cannot be converted makes Convert.ChangeType throw.
        /// </summary>
        protected static void EventSetValue(Entity e, ActionData f, FInt value, GameplayEntity target)
        {
            if (f.Data != null)
            {
                var field = e.GetType().GetField(f.Data);
                if (field != null)
                {
                    field.SetValue(e, Convert.ChangeType(f.Name, field.FieldType));
                }
            }
        }

        /// <summary>
        /// The action value is truncated to a player index, and the owner, team and color are then
        /// reassigned.
        /// </summary>
        protected static void EventSetFaction(Entity e, ActionData f, FInt value, GameplayEntity target)
        {
            (e as GameplayEntity).SetPlayerIndex((int)f.Value);
        }

        protected static void EventNamedEvent(Entity e, ActionData f, FInt value, GameplayEntity target)
        {
            GameplayEntity src = e as GameplayEntity;
            EventData item;
            // Nothing runs unless the entity has a named event called f.Name.
            if (src.GetEvent(f.Name, out item))
            {
                e.ExecuteEvent(item.Type, value, target);
            }
        }

        protected static void EventStartMission(Entity e, ActionData f, FInt value, GameplayEntity target)
        {
            // The world name is lowercased. On a cache miss a warning is logged and
            // worlds/<name>.xml is loaded from the mod files. If that load fails, the event fires
            // with a null description.
            SessionDescription description = SessionIO.GetWorldByFilename(f.Data.ToLowerInvariant());

            if (description == null)
            {
                DebugTools.Warn(DebugTools.Categories.None)?.Emit("EventStartMission: '{0}' was not found in the session cache and should've been preloaded by the hub!", f.Data.ToLowerInvariant());
                Session session = SessionIO.Load(Filesystem.GetModFile("worlds/" + f.Data.ToLowerInvariant() + ".xml"), GameRules.Usage.Game, false);
                if (session != null)
                    description = session.Description;
            }

            e.World.Events.MissionStartEvent.FireEvent(e, description);
        }

        protected static void EventSetDialog(Entity e, ActionData f, FInt value, GameplayEntity target)
        {
            GameplayEntity src = e as GameplayEntity;
            if (src.DialogComponent != null)
            {
                // Dialog is set only when the entity has a dialog component.
                src.DialogComponent.SetDialog(f.Data);
            }
        }

        protected static void EventAddObjective(Entity e, ActionData f, FInt value, GameplayEntity target)
        {
        }

        protected static void EventCompleteObjective(Entity e, ActionData f, FInt value, GameplayEntity target)
        {
            // The action value is truncated to the objective index, which is then marked
            // completed.
            e.World.Script.CompleteObjective((int)f.Value, Script.ObjectiveState.Completed);
        }

        /// <summary>
        /// A structure measures from its nearest footprint tile. The order of a mixed pair makes no
        /// difference to which structure measures. Two non-structures use the plain tile distance
        /// between their grid positions.
        /// </summary>
        public FInt TileDistanceTo(GameplayEntity other)
        {
            if (this is Structure)
            {
                if (other is Structure)
                {
                    return (this as Structure).GetClosestGridDistance(other as Structure);
                }
                else
                {
                    return (this as Structure).GetClosestGridDistance(other.GridPosition);
                }
            }
            else
            {
                if (other is Structure)
                {
                    return (other as Structure).GetClosestGridDistance(GridPosition);
                }
                else
                {
                    return Point2.TileDistance(GridPosition, other.GridPosition);
                }
            }
        }

        public FInt TileDistanceTo(Point2 pos)
        {
            if (this is Structure)
            {
                return (this as Structure).GetClosestGridDistance(pos);
            }
            else
            {
                return Point2.TileDistance(GridPosition, pos);
            }
        }

        /// <summary>
        /// Squared forms of the same dispatch, so distances can be compared without taking a root.
        /// </summary>
        public FInt TileDistanceSquaredTo(GameplayEntity other)
        {
            if (this is Structure)
            {
                if (other is Structure)
                {
                    return (this as Structure).GetClosestGridDistanceSquared(other as Structure);
                }
                else
                {
                    return (this as Structure).GetClosestGridDistanceSquared(other.GridPosition);
                }
            }
            else
            {
                if (other is Structure)
                {
                    return (other as Structure).GetClosestGridDistanceSquared(GridPosition);
                }
                else
                {
                    return Point2.TileDistanceSquared(GridPosition, other.GridPosition);
                }
            }
        }
        public int TileDistanceSquaredTo(Point2 pos)
        {
            if (this is Structure)
            {
                return (this as Structure).GetClosestGridDistanceSquared(pos);
            }
            else
            {
                return Point2.TileDistanceSquared(GridPosition, pos);
            }
        }
        /// <summary>
        /// Only a structure covers several tiles. Every other entity answers with its own
        /// GridPosition.
        /// </summary>
        public Point2 GetClosestTile(GameplayEntity other)
        {
            if (this is Structure)
            {
                if (other is Structure)
                {
                    return (this as Structure).GetClosestGridPoint(other as Structure);
                }
                else
                {
                    return (this as Structure).GetClosestGridPoint(other.GridPosition);
                }
            }
            return GridPosition;
        }

        public Point2 GetClosestTile(Point2 other)
        {
            if (this is Structure)
            {
                return (this as Structure).GetClosestGridPoint(other);
            }
            return GridPosition;
        }

        /// <summary>
        /// Two structures are measured by closest grid distance. A mixed pair uses the structure's
        /// closest world distance. Two non-structures use straight XZ distance, ignoring height.
        /// </summary>
        public FInt WorldDistanceTo(GameplayEntity other)
        {
            Structure s = this as Structure;
            Structure o = other as Structure;

            if (s != null)
            {
                if (o != null)
                {
                    return s.GetClosestGridDistance(other as Structure);
                }
                else
                {
                    return s.GetClosestWorldDistance(other.WorldPosition);
                }
            }
            else
            {
                if (o != null)
                {
                    return o.GetClosestWorldDistance(WorldPosition);
                }
                else
                {
                    return (WorldPosition - other.WorldPosition).LengthXZ();
                }
            }
        }

        public FInt WorldDistanceTo(FPoint pos)
        {
            Structure s = this as Structure;
            if (s != null)
            {
                return s.GetClosestWorldDistance(pos);
            }
            else
            {
                return (WorldPosition - pos).LengthXZ();
            }
        }

        public FInt WorldDistanceSquaredTo(FPoint pos)
        {
            Structure s = this as Structure;
            if (s != null)
            {
                return s.GetClosestWorldDistanceSquared(pos);
            }
            else
            {
                return (WorldPosition - pos).LengthSquaredXZ();
            }
        }

        /// <summary>
        /// A structure is measured from its center of mass rather than its nearest point.
        /// </summary>
        public FInt WorldDistanceSquaredToCenterMass(FPoint pos)
        {
            Structure s = this as Structure;
            if (s != null)
            {
                return (s.GetCenterMass() - pos).LengthSquaredXZ();
            }
            else
            {
                return (WorldPosition - pos).LengthSquaredXZ();
            }
        }

        public FInt WorldDistanceSquaredToCenterMass(FPoint pos, FInt offset)
        {
            Structure s = this as Structure;
            // The offset moves both X and Z. For example, an offset of 1 shifts the point by (1,
            // 0, 1) before measuring.
            FPoint off = new FPoint(offset, FIntConst.Zero, offset);
            if (s != null)
            {
                return (s.GetCenterMass() + off - pos).LengthSquaredXZ();
            }
            else
            {
                return (WorldPosition + off - pos).LengthSquaredXZ();
            }
        }
        /// <summary>
        /// Each enabled filter can only reject a target. A target counts as an enemy only when both
        /// sides have a faction, the teams differ and it is not Decor. So a faction-less target
        /// counts as friendly and needs both TargetFriendly and TargetNeutral.
        /// </summary>
        bool IsValid(ScopeData scope, GameplayEntity target)
        {
            bool enemy = false;
            if (target.Faction != null && Faction != null)
            {
                enemy = target.TeamIndex != TeamIndex && !(target is Decor);
            }

            if (!scope.TargetFriendly && !enemy)
            {
                return false;
            }

            if (!scope.TargetEnemy && enemy)
            {
                return false;
            }

            if (!scope.TargetNeutral && target.Faction == null)
            {
                return false;
            }

            if (!scope.TargetAir && target is Buildable && (target as Buildable).IsFlying())
            {
                return false;
            }

            if (!scope.TargetCloaked && target is Buildable && (target as Buildable).IsPostureActiveOrExiting(PostureType.CLOAK))
            {
                return false;
            }

            if (!scope.TargetGround && target is Buildable && !(target as Buildable).IsFlying())
            {
                return false;
            }

            if (!scope.TargetNonAttackers && target is Buildable && (target as Buildable).GetData().Damage == 0)
            {
                return false;
            }

            // These local, team and territory checks test this entity's own faction and position,
            // not the target's.
            if (scope.LocalTeamOnly && Faction != null && !World.IsTeamLocal(Faction.Team))
            {
                return false;
            }

            if (scope.LocalFaction && Faction != null)
            {
                if (!Faction.IsLocal || !Faction.PlayerControlled)
                {
                    return false;
                }
            }

            if (scope.LocalFactionOrObserver && Faction != null)
            {
                if (!Faction.IsLocal || !Faction.PlayerControlled)
                {
                    return false;
                }
            }

            if (scope.InTerritory && Faction != null)
            {
                // The test uses this entity's GridPosition against its own player's territory.
                if (!World.Factions[PlayerIndex].Army.GetTerritory().IsInTerritory(GridPosition))
                {
                    return false;
                }
            }

            if (scope.OutsideTerritory && Faction != null)
            {
                if (World.Factions[PlayerIndex].Army.GetTerritory().IsInTerritory(GridPosition))
                {
                    return false;
                }
            }

            if (scope.FlatGroundOnly)
            {
                TerrainData tileData = target.World.GetTerrainData(target.GridPosition.X, target.GridPosition.Z);
                // Rejects a missing tile as well as water, bridge, cliff and ramp tiles.
                if (tileData == null || tileData.Water || tileData.Bridge || tileData.Cliff != null || tileData.Ramp != null)
                {
                    return false;
                }
            }

            if (scope.TargetRemovableDecor)
            {
                Decor d = target as Decor;
                if (d == null || !d.GetData().RemoveWhenBuiltOn)
                {
                    return false;
                }
            }

            if (!scope.TargetCommander && target is Actor && (target as Actor).GetData().IsCommander)
            {
                return false;
            }

            // With TargetNonCommander off, only commander actors pass.
            if (!scope.TargetNonCommander)
            {
                if (!(target is Actor) || !(target as Actor).GetData().IsCommander)
                {
                    return false;
                }
            }

            if (!scope.TargetStructures && target is Structure)
            {
                return false;
            }

            if (!scope.TargetActors && target is Actor)
            {
                return false;
            }

            if (!scope.TargetSelf)
            {
                // Excludes this entity and its parent.
                if (target == this || target == Parent.Get(World))
                {
                    return false;
                }
            }

            if (!scope.TargetDead && !target.Alive)
            {
                return false;
            }

            if (scope.TargetSameFlyingState)
            {
                // Compares the parent Buildable's flying state with the target's. Both must be
                // Buildables.
                if (Parent.Get<Buildable>(_world).IsFlying() != (target as Buildable).IsFlying())
                {
                    return false;
                }
            }

            // A target that is neither Buildable nor Decor counts as non-simulated.
            if (!scope.TargetNonSimulated && !(target is Buildable) && !(target is Decor))
            {
                return false;
            }

            // A Buildable whose data cannot be stimmed counts as machinery.
            if (!scope.TargetMachinery && target is Buildable && !(target as Buildable).GetData().CanStim)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A ghost is wanted only for an entity that is spawned, alive and not being removed.
        /// </summary>
        public virtual bool ShouldCreateGhost(int team) { return Alive && !IsRemoving() && Spawned; }
        #endregion
    }
}
