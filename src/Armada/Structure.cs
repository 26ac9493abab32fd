/*
 * Models a placed building that occupies grid tiles in the simulation. It advances construction in
 * fixed-point time and charges its faction once a queued build becomes affordable. While building,
 * it heals toward a rising health cap and fires build, sell and collision events through the
 * shared action router. Its lifecycle runs OnCreate or OnCreateGhost, then PostLoad, which
 * registers footprint tiles and derives the final-phase time, then Spawn, with Update driving each
 * tick and Remove/OnActualRemoval undoing registrations. Distance helpers measure to every
 * footprint tile for multi-tile buildings and to a single point otherwise. Die settles production
 * and, for the gristmill, tears down adjacent dependent structures and spawns debris effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using ArmadaData;
using Armada.Graphics;
using Armada.Graphics.EntityRenderers;
using Armada.Behaviors;
using System.Xml.Serialization;
using static Armada.WorldEvents;


namespace Armada
{
  public class Structure : Buildable
  {
    /// <summary>
    /// One router is shared by every Structure instance. It stays empty until InitClass fills it
    /// with the Buildable handlers plus Sell.
    /// </summary>
    private static Entity.ActionRouter _actions = new Entity.ActionRouter();


    // Fields.
    public AnimatedSprite ActiveSprite;

    /// <summary>
    /// Counts up in the same units as StructureData.BuildTime. BuildComplete turns true once it
    /// reaches BuildTime, and prebuilt or ghost structures are set straight to BuildTime.
    /// </summary>
    public FInt BuildProgress;
    public FInt ProduceProgress;

    public int UpgradeLevel;

    public int Portal;
    public Point2 PortalDestination;

    public bool Open;

    /// <summary>
    /// Reset to MAX_DISPLAY_LENGTH on every Spawn. Both fields are excluded from XML serialization.
    /// </summary>
    [XmlIgnore]
    public float DisplayNameTimer;

    public string Message = "";
    [XmlIgnore]
    public float MAX_DISPLAY_LENGTH = 10.0f;

    /// <summary>
    /// Reallocated with four false entries on every Spawn, so earlier contents do not survive a
    /// respawn.
    /// </summary>
    public bool[] DiscoveredBy;

    // The amount the unit sold for.
    public FInt BuildCost;

    /// <summary>
    /// Length of the final construction phase. PostLoad replaces this default with 0.25 for the
    /// campfire, or with the frame span of the first sprite that has a constructionStage1 animation
    /// (EndFrame 10, StartFrame 4, FrameTime 0.1 gives 0.6). Update uses it to fire
    /// OnBuildNearlyComplete, and GetStandingHeight uses it to ramp height.
    /// </summary>
    private FInt _factoryAnimationStage2Time = new FInt(2);

    /// <summary>
    /// Overwritten from StructureData in PostLoad.
    /// </summary>
    public Point2 SpawnOffset = new Point2(2, 2);

    /// <summary>
    /// Returns null when the entity data is not StructureData, and most members below dereference
    /// the result directly.
    /// </summary>
    public StructureData GetData () { return _data as StructureData; }

    public bool BuildComplete { get { return BuildProgress >= GetData ().BuildTime; } }

    public override Entity.ActionRouter Actions { get { return _actions; } }

    AudioInstance AmbientSFX;

    /// <summary>
    /// Two emitter slots used only by the gristmill. Slot 0 is active below a quarter of max health
    /// and slot 1 below an eighth; a null slot means no emitter is running.
    /// </summary>
    List<ParticleEmitter>[] _damageSystems;

    /// <summary>
    /// Hides Buildable.InitClass. It registers the base handlers into this class's own router
    /// before adding the Sell handler.
    /// </summary>
    public static new void InitClass ()
    {
      Buildable.InitClass (_actions);
      _actions.ActionHandlers.Add (ArmadaData.ActionType.Sell, EventSell);
    }

    public Structure ()
    : base ()
    {
      // A grid-based position component; PostLoad later gives it the footprint tiles.
      _positionComponent = new GridBody (this);
      _damageSystems = new List<ParticleEmitter>[2];
    }

    public override Entity Clone (World newWorld)
    {
      // OnCreate can only set progress to full or zero, so a clone of an unfinished structure
      // restarts its build at zero.
      Structure clone = base.Clone (newWorld) as Structure;
      clone.OnCreate (newWorld, GetData (), PlayerIndex, GridPosition, BuildComplete);

      return clone;
    }

    public void OnCreate (World world, StructureData d, int faction, Point2 gridPoint, bool buildComplete = false)
    {
      // Base setup runs first because GetData below reads the data it stores.
      base.OnCreate (world, d, faction);

      GridPosition = gridPoint;

      if (buildComplete)
        BuildProgress = GetData ().BuildTime;
      else
        BuildProgress = 0;

      BuildCost = GetData ().BuildCost;

      CreateWeapons ();

      // Clears the flag that Die sets on a farm renderer under this position, so a rebuilt
      // structure no longer shows the local farm as destroyed.
      Mineral mineral = _world.GetMineral (GridPosition);
      if (mineral != null && mineral.Renderer is FarmRenderer)
        (mineral.Renderer as FarmRenderer).LocalFarmDestroyed = false;
    }

    public override void OnCreateGhost (World world, EntityData data, DrawableEntity parent)
    {
      // A ghost mirrors a parent structure as some team last saw it, using its own renderer.
      base.OnCreateGhost (world, data, parent);

      Renderer = new StructureRenderer (this);

      Structure parentStructure = parent as Structure;

      if (parentStructure != null)
      {
        Health = parentStructure.Health;
        BuildProgress = parentStructure.BuildProgress;
        PlayerIndex = parentStructure.PlayerIndex;
        GridPosition = parent.GridPosition;
        IsObjective = parentStructure.IsObjective;
      }

      // Overrides the copied progress, so a ghost always counts as complete and idles.
      BuildProgress = this.GetData().BuildTime;

      PlayAnimation ("idle");
    }

    public override bool ShouldCreateGhost(int team)
    {
      // A cloaked structure yields no ghost for any other team.
      if( IsPostureActive (PostureType.CLOAK) && TeamIndex != team)
        return false;

      return base.ShouldCreateGhost (team);
    }

    public override void PostLoad ()
    {
      base.PostLoad ();

      // Ghosts stay out of the structure list and the grid so they never displace real entities.
      if (!IsGhost)
        World.EntityStructures.Add (this);

      _positionComponent.SetTiles (GetData ().Tiles);

      // Tiles is rebuilt as absolute cells from GridPosition plus each data offset. For example,
      // position (10,5) with offsets (0,0) and (1,0) gives (10,5) and (11,5).
      Tiles.Clear ();

      foreach (Point2 point in GetData ().Tiles)
      {
        Tiles.Add (GridPosition + point);

        if (!IsGhost)
          _world.SetEntityGridPosition (GridPosition + point, this);
      }

      if (GetData () == DataSet.Active.CampfireData)
        _factoryAnimationStage2Time = 0.25f;
      else
      {
        foreach (AnimatedSprite sprite in Sprites)
        {
          SpriteData.Animation animation = sprite.SpriteData.GetAnimation ("constructionStage1");
          if (animation != null)
          {
            _factoryAnimationStage2Time = (animation.EndFrame - animation.StartFrame) * animation.FrameTime;
            break;
          }
        }
      }

      SpawnOffset = GetData ().SpawnOffset;

      UpdateTargetType ();
    }

    public override void Start ()
    {
      base.Start ();

      Renderer = new StructureRenderer (this);
    }

    /// <summary>
    /// A structure already being removed does not spawn. Weapons and target type are set before
    /// base.Spawn, and health is reset to max after it.
    /// </summary>
    public override void Spawn ()
    {
      if (IsRemoving ())
        return;

      DiscoveredBy = new bool[ 4 ];

      SpawnWeapons ();

      UpdateTargetType ();

      base.Spawn ();

      Health = GetMaxHealth ();

      DisplayNameTimer = MAX_DISPLAY_LENGTH;

      if (!IsGhost)
      {
        // Clear decor where we just built.
        List<Decor> toRemove = new List<Decor>();
        // Decor is gathered first and removed in a second pass, so the per-tile decor lists are
        // not changed while they are being enumerated. Only decor flagged with both
        // RemoveUnderStructure and RemoveWhenBuiltOn is removed.
        foreach (Point2 point in GetData ().Tiles)
        {
          _world.SetEntityGridPosition (GridPosition + point, this);

          List<Decor> decor = _world.GetDecor (GridPosition + point);
          foreach (Decor d in decor)
            if (d.GetData ().RemoveUnderStructure)
              toRemove.Add (d);
        }

        foreach (Decor d in toRemove)
        {
          if (d.GetData ().RemoveWhenBuiltOn)
            d.Remove ();
        }

        // Only a fresh build, with progress at zero, fires OnBuildStart; prebuilt structures skip
        // it.
        if (BuildProgress == 0)
          ExecuteEvent (EventType.OnBuildStart, null);
      }

      if (GetData().Refinery)
        GetBehavior<Refinery>().Init();

      foreach (Point2 collisionTile in GetData ().CollisionTiles)
      {
        World.UpdateCollision(GridPosition + collisionTile);
      }
      // Each team gets at most one ghost per EntityId, and only when the structure has a team,
      // that team can see it, and ghosts are allowed for it. The enemy-discovered event fires only
      // for teams other than the owner's.
      foreach(var kvp in World.Teams)
      {
        if(TeamIndex >= 0 && !kvp.Value.GhostStructures.ContainsKey(EntityId) && IsVisible(kvp.Value) && ShouldCreateGhost(kvp.Key))
        {
          kvp.Value.CreateGhostStructure(this);
          if (TeamIndex != kvp.Key)
            World.Events.EnemyStructureDiscovered.FireEvent(this, new EventArgsEnemyScouted()
            {
              Scouted = this,
              ByTeam = kvp.Value
            });
        }
      }
    }

    public override void Remove ()
    {
      // Drops the structure from its owner's build queue and marks territory for recomputation
      // when it projects territory.
      if (Faction != null)
      {
        if (World.Factions.ContainsKey (PlayerIndex) && World.Factions[PlayerIndex].Army.BuildQueue.Contains (this))
          World.Factions[PlayerIndex].Army.BuildQueue.Remove (this);

        if (GetData ().TerritoryRadius > 0)
        {
          World.SetTerritoryDirty ();

          if (World.Renderer != null)
            World.Renderer.SetTerritoryDirty ();
        }
      }

      // Grid cells are released only if Spawn claimed them, which ghosts never do. Any ambient
      // sound emitter is stopped before the base removal runs.
      if (Spawned)
      {
        if (!IsGhost)
        {
          foreach (Point2 point in GetData ().Tiles)
            _world.RemoveEntityAtGridPosition (GridPosition + point, this);
        }

        if (AmbientSFX != null && AmbientSFX.Emitter != null)
        {
          AmbientSFX.Emitter.Stop ();
          AmbientSFX = null;
        }
      }

      base.Remove ();
    }

    public override void Dispose ()
    {
      AmbientSFX = null;
    }

    public override void OnActualRemoval ()
    {
      base.OnActualRemoval ();

      // Balances the list insertion done in PostLoad.
      World.EntityStructures.Remove (this);
    }

    /// <summary>
    /// Sells only when the owning faction's input controller reports the sell-structure action. It
    /// expects the entity to be a Structure with a faction.
    /// </summary>
    static public void EventSell (Entity e, ActionData f, FInt value, Entity target)
    {
      Structure structure = e as Structure;

      if (structure.Faction.FactionInputController.GetInput ().GetAction (Input.ActionType.eSellStructure))
        e.World.Factions[structure.PlayerIndex].Army.Sell (structure);
    }

    public void OnFinishedBuild ()
    {
      // Order matters here: OnBuildComplete runs before visibility is refreshed, and
      // GetVisibiltyRange returns nonzero only once the build is complete.
      ClearEffect (DataSet.Active.Stim);

      ExecuteEvent (EventType.OnBuildComplete, null);

      UpdateVisibility ();

      // Territory is marked dirty only when the owning team is registered in the world.
      if (GetData ().TerritoryRadius > 0 && _world.Teams.ContainsKey (TeamIndex))
      {
        _world.SetTerritoryDirty ();
      }

      foreach (Point2 tile in Tiles)
      {
        World.UpdateCollision (tile);
      }
      _world.Events.BuildCompleteEvents.FireEvent(this, this);
    }

    /// <summary>
    /// A one-shot latch: the signpost event fires on the first OnSignMessage and never again for
    /// this instance.
    /// </summary>
    private bool _messageActivated = false;
    public void OnSignMessage(Faction faction)
    {
      if (_messageActivated)
        return;
      _world.Events.HUDSignpostEvents.FireEvent(this, new EventArgsSignpost()
      {
        Text = Message,
        Faction = faction
      });
      _messageActivated = true;
    }

    public override void Update (FInt dt)
    {
      // Movement, selling and building all use the speed-scaled step, while RemoveTimer further
      // down counts plain dt.
      FInt scaledDt = dt * SimSpeed;

      FPoint velocity = Velocity;
      UpdateVerticalVelocity (ref velocity, scaledDt);
      Velocity = velocity;
      FPoint newPos = WorldPosition + Velocity * scaledDt;

      MoveTo (newPos);

      // Selling takes priority, so construction does not advance while a sale counts down. OnSold
      // fires once, on the tick the timer crosses zero.
      if (SellProgress > 0)
      {
        SellProgress -= scaledDt;
        if (SellProgress <= 0)
        {
          ExecuteEvent (EventType.OnSold, null);
          FinishSell ();
        }
      }
      else if (BuildProgress < GetData ().BuildTime)
      {
        // A queued structure waits until its faction can afford it. On the first affordable tick
        // it leaves the queue and, unless food is infinite, its build cost is deducted once,
        // because DelayedCharge is then cleared.
        if (DelayedCharge && Faction.CanAfford (GetData (), GridPosition))
        {
          if (World.Factions[PlayerIndex].Army.BuildQueue.Contains (this))
          {
            World.Factions[PlayerIndex].Army.BuildQueue.Remove (this);

            ExecuteEvent (EventType.OnRemovedFromQueue, null);
          }

          DelayedCharge = false;

          if (!Faction.InfiniteFood)
            Faction.Food = (Faction.Food - Faction.GetBuildCost (GetData (), GridPosition));
        }

        if (!DelayedCharge)
        {
          FInt oldBuild = BuildProgress;
          BuildProgress += scaledDt;

          // Healing runs only during the last BuildHealTime fraction of the build and only after
          // the damage pause has elapsed. The rate adds max*(1-StartBuildHealth) over that window:
          // with max 100, StartBuildHealth 0.2, BuildTime 10 and BuildHealTime 0.5, it heals 16
          // per second over the final 5 seconds.
          if (BuildProgress >= GetData().BuildTime * (FIntConst.OneF - GetData().BuildHealTime) && HealTimer >= DataSet.Active.BalanceData.BuildingHealthDamagePauseTime)
            Heal((GetMaxHealth() * (FIntConst.OneF - GetData().StartBuildHealth) * scaledDt) / (GetData().BuildTime * GetData().BuildHealTime), WeaponData.DamageType.ENVIRONMENT, null);

          // Fires on the single tick where progress crosses BuildTime minus the final-phase time.
          // With BuildTime 10 and a 0.6 phase, that is the tick crossing 9.4.
          if (oldBuild < GetData ().BuildTime - _factoryAnimationStage2Time && BuildProgress >= GetData ().BuildTime - _factoryAnimationStage2Time)
            ExecuteEvent (EventType.OnBuildNearlyComplete, null);

          if (BuildProgress >= GetData ().BuildTime)
          {
            // Snaps health that is within one point of max up to full.
            if (Health > GetMaxHealth () - 1)
              Health = GetMaxHealth ();

            OnFinishedBuild ();
          }
        }
      }

      if (GetData () == DataSet.Active.GristmillData )
        UpdateDamageParticleSystems ();

      if (IsOperational ())
      {
        // Are we run over by any units?
        foreach (Point2 collisionTile in GetData ().CollisionTiles)
        {
          if( World.IsInWorld( GridPosition + collisionTile) )
          {
            List<DrawableEntity> enemies = _world.GetEntitiesAtGridPosition(GridPosition + collisionTile);

            for (int i = 0; i < enemies.Count; ++i)
            {
              DrawableEntity enemy = enemies[i];

              if (enemy == this)
                continue;

              if (enemy is Buildable)
              {
                ExecuteEvent (EventType.OnCollision, enemy as Buildable);
                ExecuteEvent (EventType.OnStructureCollision, enemy as Buildable);
              }
            }
          }
        }
      }

      // Structures whose max health is zero never die from this check.
      if (Alive && Health <= 0 && GetMaxHealth () > 0)
        Die (null, WeaponData.DamageType.ENVIRONMENT);

      base.Update (dt);

      // Queued structures get -1 after the base update, which as an int has every bit set.
      if( Faction != null && World.Factions[PlayerIndex].Army.BuildQueue.Contains(this) )
        TargetType = -1;

      if (RemoveTimer > 0)
      {
        // Set by Die from DecayTime, so the corpse lingers before removal.
        RemoveTimer -= dt;
        if (RemoveTimer <= 0)
          Remove ();
      }
    }

    public override void UpdateTargetType ()
    {
      // Target bits are only OR'd in here, so any clearing has to come from the base call.
      base.UpdateTargetType ();

      TargetType |= (int)WeaponData.TargetType.Structure;

      // Marked as new while build progress is below the balance's EstablishedTime.
      if (BuildProgress < DataSet.Active.BalanceData.EstablishedTime)
        TargetType |= (int)WeaponData.TargetType.NewStructure;

      if (IsOperational())
      {
        // Data-defined target types apply only while the structure is operational.
        foreach (KeyValuePair<WeaponData.TargetType, bool> kvp in GetData ().TargetType)
        {
          if (kvp.Value)
            TargetType |= (int)kvp.Key;
        }
      }
    }

    void UpdateDamageParticleSystems ()
    {
      // Each slot is created when health drops below its threshold and removed once health
      // recovers. At 20 of 100 health the ratio is 0.2: slot 0 is created and slot 1 is removed if
      // present.
      if (Alive && BuildComplete)
      {
        if (Health / GetMaxHealth () < (FInt).25)
        {
          if (_damageSystems[0] == null)
          {
            FPoint offset = new FPoint (1.1, 1.0, 1.1);
            _damageSystems[0] = World.Particles.CreateSystem ("HQDamagePSystem",
              (WorldPosition + offset).ToVector3 (), 0f, 0f, Color.White, Vector3.Zero, null, true);
          }
        }
        else if (_damageSystems[0] != null)
        {
          _world.Particles.RemoveEmitters (_damageSystems[0]);
          _damageSystems[0] = null;
        }

        if (Health / GetMaxHealth () < (FInt).125)
        {
          if (_damageSystems[1] == null)
          {
            FPoint offset = new FPoint (0.4, 8.0, -0.25);
            _damageSystems[1] = World.Particles.CreateSystem ("HQDamagePSystem",
              (WorldPosition + offset).ToVector3 (), 0f, 0f, Color.White, Vector3.Zero, null, true);
          }
        }
        else if (_damageSystems[1] != null)
        {
          _world.Particles.RemoveEmitters (_damageSystems[1]);
          _damageSystems[1] = null;
        }
      }
    }

    protected override void UpdateAnimationState ()
    {
      if (!Alive)
        PlayAnimation ("death");
      else if (!BuildComplete)
      {
        // The refinery stage is floor(6*progress/BuildTime). Progress 5 of 12 gives 2.5, which
        // becomes constructionStage2, and an unfinished build never exceeds stage 5. Stage 0 picks
        // a variant based on whether the mineral underneath is playing claimed.
        if (GetData().Refinery)
        {
          int max = 6;

          FInt pct = (BuildProgress / GetData().BuildTime);
          int index = (int)(max * pct);

          if (index == 0 )
          {
            if (World.GetMineral(GridPosition).Sprites.Any(x => x.Animation == "claimed"))
              PlayAnimation("constructionStage0b");
            else
              PlayAnimation("constructionStage0");
          }
          else
            PlayAnimation("constructionStage" + index);
        }
        else
          PlayAnimation("constructionStage0");
      }
      else if (!IsOperational())
        PlayAnimation ("offline");
      else
        PlayAnimation ("idle");
    }

    public override void PlayAnimation (string anim)
    {
      // Sends the same animation to every sprite of the structure.
      foreach (AnimatedSprite sprite in Sprites)
        sprite.PlayAnimation (anim, 0);
    }

    // this only works for refineries
    public Structure GetNeighboringHQ ()
    {
      // Scans the data bounds grown by one tile on each side, relative to GridPosition, with X in
      // the outer loop. It returns the first other same-faction refinery it finds, or null.
      for (int j = GetData ().GetBounds ().X - 1; j <= GetData ().GetBounds ().Right + 1; j++ )
      {
        for (int i = GetData ().GetBounds ().Y - 1; i <= GetData ().GetBounds ().Bottom + 1; i++)
        {
          Point2 newPos = new Point2 (GridPosition.X + j, GridPosition.Z + i);

          if (_world.IsInWorld (newPos))
          {
            Structure structure = _world.GetStructure (newPos);
            if (structure != null && structure != this && structure.Faction == Faction && structure.GetData().Refinery)
              return structure;
          }
        }
      }

      return null;
    }


    // Visibility
    public override bool IsVisible (Team team, bool useCloak = true)
    {
      // The owning team always sees the structure. A cloak that is active or exiting hides it from
      // other non-null teams; otherwise any visible footprint tile reveals it.
      if (team == Team)
        return true;

      if (useCloak && IsPostureActiveOrExiting (PostureType.CLOAK) && team != null)
        return false;

      foreach (Point2 tile in GetData().Tiles)
        if (World.GetVisible(team, GridPosition + tile))
            return true;

      return false;
    }

    public override int GetVisibiltyRange ()
    {
      // Unfinished structures reveal nothing.
      if (!BuildComplete)
        return 0;

      return base.GetVisibiltyRange ();
    }

    public override T GetBehavior<T> ()
    {
      // Returns the first behavior of type T, or null when there is none.
      return Behaviors.Find (a => a is T) as T;
    }

    public override bool BlockMovement()
    {
        // Blocks only while spawned and not being removed, either always or only while
        // operational, as the data decides.
        return !IsRemoving() && Spawned && (GetData().BlockMovement || (GetData().BlockMovementWhileOperational && IsOperational()));
    }

    public FInt GetStandingHeight ()
    {
      FInt standingHeight = GetData ().StandingHeight;

      if (standingHeight == 0)
        return 0;

      if (BuildComplete)
        return standingHeight;

      // Height ramps linearly over the final phase. With StandingHeight 2, BuildTime 10, a 0.5
      // phase and progress 9.75, it returns 2*(1-0.5)=1. MoveTo lets the structure sit this far
      // below the visible elevation.
      if (BuildProgress > GetData ().BuildTime - _factoryAnimationStage2Time)
        return GetData ().StandingHeight * (1 - ((GetData ().BuildTime - BuildProgress) / _factoryAnimationStage2Time));

      return 0;
    }

    public override FPoint GetCenterMass()
    {
      // Single-tile structures use their world position.
      if (Tiles == null || Tiles.Count <= 1 || GetData() == null)
        return WorldPosition;

      // Averages the footprint tiles and shifts by half a tile. Tiles (4,4) and (5,4) give (5,
      // 4.5). Y starts from 0 and gets only the health bar offset divided by 12.
      FPoint result = FPoint.Zero;
      foreach(Point2 p in Tiles)
      {
        result.X += p.X;
        result.Z += p.Z;
      }
      result.X /= Tiles.Count;
      result.Z /= Tiles.Count;
      result += new FPoint(0.5, 0, 0.5);
      result.Y += (FInt)GetData().HealthBarYOffset / 2 / 6;
      return result;
    }

    public FInt GetClosestWorldDistance (FPoint startPoint)
    {
      // Measures in the XZ plane to each tile's world position; a single tile falls back to the
      // centre of mass.
      FInt closestDist = FIntConst.MaxValue;

      if( Tiles.Count > 1 ) {
        foreach( Point2 p in Tiles ) {
          FPoint point = World.GetWorldPosition(p);
          FInt dist = (startPoint - point).LengthXZ();
          closestDist = FInt.Min(closestDist, dist);
        }
      } else {
        closestDist = (startPoint - GetCenterMass()).LengthXZ();
      }

      return closestDist;
    }

    public FInt GetClosestWorldDistanceSquared (FPoint startPoint)
    {
      FInt closestDistSquared = FIntConst.MaxValue;

      if (Tiles.Count > 1)
      {
        foreach (Point2 p in Tiles)
        {
          FPoint point = World.GetWorldPosition(p);
          FInt dist = (startPoint - point).LengthSquaredXZ();
          closestDistSquared = FInt.Min(closestDistSquared, dist);
        }
      }
      else
      {
        closestDistSquared = (startPoint - GetCenterMass()).LengthSquaredXZ();
      }

      return closestDistSquared;
    }

    public FInt GetClosestGridDistance(Point2 startPoint)
    {
      FInt closestDist = FIntConst.MaxValue;

      if (Tiles.Count > 1)
      {
        foreach (Point2 p in Tiles)
          closestDist = FInt.Min(Point2.TileDistance(startPoint, p), closestDist);
      }
      else
      {
        closestDist = Point2.TileDistance(startPoint, GridPosition);
      }

      return closestDist;
    }

    public FInt GetClosestGridDistance(Structure other)
    {
      FInt closestDist = FIntConst.MaxValue;

      // Compares every tile pair, costing the product of the tile counts, and returns MaxValue if
      // either structure has no tiles.
      foreach(Point2 p in Tiles)
        foreach(Point2 p2 in other.Tiles)
          closestDist = FInt.Min(Point2.TileDistance(p2, p), closestDist);

      return closestDist;
    }

    public int GetClosestGridDistanceSquared(Point2 startPoint)
    {
      // Integer variant, which starts at Int32.MaxValue.
      int closestDistSquared = Int32.MaxValue;

      if (Tiles.Count > 1)
      {
        foreach (Point2 p in Tiles)
          closestDistSquared = Math.Min(Point2.TileDistanceSquared(startPoint, p), closestDistSquared);
      }
      else
      {
        closestDistSquared = Point2.TileDistanceSquared(startPoint, GridPosition);
      }

      return closestDistSquared;
    }

    public FInt GetClosestGridDistanceSquared(Structure other)
    {
      FInt closestDistSquared = FIntConst.MaxValue;

      foreach (Point2 p in Tiles)
        foreach (Point2 p2 in other.Tiles)
          closestDistSquared = FInt.Min(Point2.TileDistanceSquared(p2, p), closestDistSquared);

      return closestDistSquared;
    }

    public Point2 GetClosestGridPoint(Point2 startPoint)
    {
      if (Tiles.Count > 1)
      {
        FInt closestDistSquared = FIntConst.MaxValue;
        Point2 closestPoint = GridPosition;
        
        foreach (Point2 p in Tiles)
        {
          FInt dist = (startPoint - p).LengthSquared();
          // The strict comparison keeps the first tile on ties.
          if (dist < closestDistSquared)
          {
            closestPoint = p;
            closestDistSquared = dist;
          }
        }

        return closestPoint;
      }

      return GridPosition;
    }

    public Point2 GetClosestGridPoint(Structure other)
    {
      FInt closestDistSquared = FIntConst.MaxValue;
      Point2 point = GridPosition;

      foreach (Point2 p in Tiles)
        foreach (Point2 p2 in other.Tiles)
        {
          // Returns this structure's tile from the nearest pair, or GridPosition if either tile
          // list is empty.
          FInt dist = (p2 - p).LengthSquared();
          if (dist < closestDistSquared)
          {
            point = p;
            closestDistSquared = dist;
          }
        }

      return point;
    }
    public bool ShowTitle()
    {
      return true;
    }

    public override bool IsOperational()
    {
      // A structure being sold or still under construction is not operational.
      if (IsSelling())
        return false;

      return base.IsOperational() && BuildComplete;
    }

    public override bool TargetingAllowed()
    {
      // Some data types stop being targetable once built, and queued structures are never
      // targetable.
      if (!GetData().CanTargetWhenBuilt && BuildComplete)
        return false;

      if (Faction != null && World.Factions.ContainsKey(PlayerIndex) && World.Factions[PlayerIndex].Army.BuildQueue.Contains(this))
        return false;

      return base.TargetingAllowed();
    }

    public override void Heal(FInt d, WeaponData.DamageType damageType, GameplayEntity from)
    {
      // Sets the healing flag only when the structure is complete and damaged.
      if (BuildComplete && Health < GetMaxHealth())
        _isHealing = true;

      FInt maxHealth = GetMaxHealth();

      // While building, the cap grows linearly from the StartBuildHealth fraction to full. Max
      // 100, StartBuildHealth 0.2 and half progress give a cap of 60.
      if (!BuildComplete)
        maxHealth *= GetData().StartBuildHealth + (FIntConst.OneF - GetData().StartBuildHealth) * BuildProgress / GetData().BuildTime;

      Health = FInt.Min(Health + d, maxHealth);
    }

    public override void Die (GameplayEntity from, WeaponData.DamageType damageType)
    {
      base.Die (from, damageType);

      // Production is refunded first. Life-linked data kills every still-alive produced entity;
      // otherwise the produced entities go to RedistributeOrphans.
      Production production = GetBehavior<Production> ();

      if (production != null)
      {
        production.Refund ();

        if (GetData ().LifeLinked)
        {
          foreach (EntityReference<GameplayEntity> entityRef in production.Produced)
          {
            Buildable buildable = entityRef.Get(_world) as Buildable;

            if (buildable != null && buildable.Alive)
              buildable.Die (from, damageType);
          }
        }
        else
          RedistributeOrphans (production);
      }

      PlayAnimation ("death");

      if( Faction != null && GetData().TerritoryRadius > 0 )
        World.SetTerritoryDirty();

      // A DecayTime of zero or less removes the structure immediately; otherwise Update counts the
      // timer down.
      RemoveTimer = GetData().DecayTime;
      if (RemoveTimer <= 0)
        Remove();

      if( GetData().RevealOnDeath )
        VisibilityTeam = -1;

      // The mineral underneath returns to claimed. The destroyed flag is set only when minerals
      // remain and the faction is local and player-controlled, and it dereferences Faction.
      var mineral = _world.GetMineral(GridPosition);
      if (mineral != null)
      {
        mineral.PlayAnimation("claimed");
        if (mineral.Minerals > 0
          && Faction.PlayerControlled
          && Faction.IsLocal
          && mineral.Renderer is FarmRenderer)
          (mineral.Renderer as FarmRenderer).LocalFarmDestroyed = true;
      }

      if (GetData () == DataSet.Active.GristmillData)
      {
        Rectangle rect = GetData ().GetBounds ();
        // Scans the gristmill's bounds plus one ring of tiles. For each structure there that must
        // sit next to an HQ, it kills the gristmill's own produced entities and that structure,
        // then clears farm flags on both the structure's and the scanned tile's minerals.
        for (int x = rect.X - 1; x <= rect.Right + 1; x++)
        {
          for (int z = rect.Y - 1; z <= rect.Bottom + 1; z++)
          {
            Point2 point = new Point2 (GridPosition.X + x, GridPosition.Z + z);

            if (World.IsInPlayArea (point))
            {
              Structure structure = _world.GetStructure (point);
              if (structure != null && structure.GetData ().MustBuildNextToHQ)
              {
                if (production != null)
                {
                  foreach (EntityReference<GameplayEntity> entityRef in production.Produced)
                  {
                    Buildable buildable = entityRef.Get(_world) as Buildable;

                    if (buildable != null)
                      buildable.Die(from, damageType);
                  }
                }

                structure.Die (from, damageType);

                var m = _world.GetMineral(structure.GridPosition);
                if (m != null
                  && m.Renderer is FarmRenderer)
                  (m.Renderer as FarmRenderer).LocalFarmDestroyed = false;
              }

              // Also turn off any local farm structures.
              var r = _world.GetMineral(point);
              if (r != null
                && r.Renderer is FarmRenderer)
                (r.Renderer as FarmRenderer).LocalFarmDestroyed = false;
            }
          }
        }

        if (_damageSystems[0] != null)
        {
          _world.Particles.RemoveEmitters (_damageSystems[0]);
          _damageSystems[0] = null;
        }

        if (_damageSystems[1] != null)
        {
          _world.Particles.RemoveEmitters (_damageSystems[1]);
          _damageSystems[1] = null;
        }

        World.Particles.CreateSystem("HQdestroyedBasePSystem", WorldPosition.ToVector3(), 0f, 0f,
                            Color.White, Vector3.Zero, null, true);
        World.Particles.CreateSystem("HQDestroyedTopperPSystem",
          (WorldPosition + new FPoint(0, 8, 0)).ToVector3(), 0f, 0f, Color.White, Vector3.Zero, null, true);
        // Base and topper effects always play; debris plays only if the build had finished.
        if (!BuildComplete)
          return;

        FPoint debrisOffset = new FPoint(0, 8, 0);
        for (int i = 0; i < 5; ++i)
        {
          List<ParticleEmitter> systems = World.Particles.CreateSystem ("HQdebrisTrailPSystem",
                           (WorldPosition + debrisOffset).ToVector3 (), 0f, 0f,
                           Color.White, Vector3.Zero, null, true);
          AnimatedSprite sprite = _world.Sprites.Create ();
          sprite.Init (SpriteData.GetData (("gristmill_debris_" + i)));

          systems.First ().Sprite = sprite;

          // Horizontal directions per piece are i=0 (1,0.5), i=1 (0,1), i=2 (1,0), i=3 (0,-1) and
          // i=4 (-1,0). They are scaled by 1.5 with a fixed upward speed.
          float x = ((i % 2 == 0) ? ((i == 2) ? 1 : -1) : 0);
          float z = ((i % 2 != 0) ? ((i == 1) ? 1 : -1) : 0);
          if (i == 0)
          {
            x = 1;
            z = 0.5f;
          }

          foreach ( ParticleEmitter pSystem in systems )
            pSystem.Velocity = new Vector3 (x * 1.5f, 9.8f, z * 1.5f);
        }      
      }
    }

    public override void Damage (FInt d, WeaponData.DamageType damageType, GameplayEntity from)
    {
      // Dead, untargetable or invincible structures ignore damage. The AllUnitsInvulnerable rule
      // skips only the health loss; the HUD timer, hit animation and base call still run.
      if (!Alive)
        return;

      if (!TargetingAllowed ())
        return;

      if (Invincible)
        return;

      if (!World.GetRules().AllUnitsInvulnerable)
        Health -= d;

      // Reset the display time.
      HUDTimer = Math.Max (HUDTimer, 2f);

      // HACK: Only work if this is the only animation.
      PlayAnimation ("hit");

      base.Damage (d, damageType, from);
    }


    // Location management.
    public override void MoveTo (FPoint newPos)
    {
      // Clamps the structure to no lower than the visible elevation minus its standing height, and
      // cancels downward velocity when that clamp applies.
      FInt visibleElevation = _world.GetVisibleElevation(WorldPosition);
      FInt standingHeight = GetStandingHeight();
      FInt minY = visibleElevation - standingHeight;

      if (newPos.Y < minY)
      {
        newPos.Y = minY;

        Velocity = new FPoint(Velocity.X, FInt.Max(0, Velocity.Y), Velocity.Z);
      }

      if (newPos != WorldPosition)
      {
        WorldPosition = newPos;
      }
    }

    /// <summary>
    /// Empty override, so impulses do not move structures.
    /// </summary>
    public override void ApplyImpulse (FPoint vel)
    {

    }

    // @NOTE: This is super cheap to get the bottom right.
    public override bool IsColliding (DrawableEntity other)
    {
      // Use the collision tiles for user defined tiles.
      Rectangle rect;

      // Tests the other entity's soft radius against a one-tile rectangle for each collision tile,
      // then for the origin tile, before falling back to the base test.
      foreach (Point2 point in GetData ().CollisionTiles)
      {
        rect = new Rectangle ((int)(GridPosition.X + point.X - 0.5f), (int)(GridPosition.Z + point.Z - 0.5f), 1, 1);

        if (GameUtils.Intersects (other.WorldPosition, GetData ().CollisionRadiusSoft, rect))
          return true;
      }

      // Add in the grid position which in most cases for Structures is the top left block.
      rect = new Rectangle ((int)(GridPosition.X - 0.5f), (int)(GridPosition.Z - 0.5f), 1, 1);

      if (GameUtils.Intersects (other.WorldPosition, GetData ().CollisionRadiusSoft, rect))
        return true;

      // Default.
      return base.IsColliding (other);
    }

    public override bool CanSell ()
    {
      if (!base.CanSell ())
        return false;

      // Farms and campfires cannot be sold while the faction has no built farms, unless they are
      // still queued.
      if (GetData () == DataSet.Active.FarmData || GetData () == DataSet.Active.CampfireData )
      {
        if (Faction != null && Faction.BuiltFarmCount == 0 && !_world.Factions[PlayerIndex].Army.BuildQueue.Contains (this))
          return false;
      }

      // Completed structures need CanSell, unfinished ones need CanSellInProgress, and queued ones
      // can always be sold.
      if (GetData ().CanSell && BuildComplete)
        return true;

      if (GetData ().CanSellInProgress && !BuildComplete)
        return true;

      return (Faction != null && _world.Factions[PlayerIndex].Army.BuildQueue.Contains (this));
    }

    public override FInt GetSellCost ()
    {
      // Queued structures refund the full cost. Otherwise the cost is scaled by health over its
      // cap, clamped to 0..1 and truncated. For example, BuildCost 100 with 30 health against a
      // build-time cap of 60 returns 50.
      if (World.Factions[PlayerIndex].Army.BuildQueue.Contains (this))
        return BuildCost;
      else
        if (BuildComplete)
        return (int)(BuildCost * FInt.Clamp (Health / GetMaxHealth (), FIntConst.Zero, FIntConst.OneF));
      else
      {
        // The health cap here matches Heal, which treats StartBuildHealth as a fraction of max.
        FInt maxHealth = GetMaxHealth () * ( GetData ().StartBuildHealth + ( FIntConst.OneF - GetData ().StartBuildHealth ) * BuildProgress / GetData ().BuildTime );
        return (int)(BuildCost * FInt.Clamp (Health / maxHealth, FIntConst.Zero, FIntConst.OneF));
      }
    }
  }
}
