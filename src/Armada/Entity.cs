/*
 * Entity is the serializable base for objects that live in a World. It holds a reference to shared
 * EntityData that is looked up by name, a lowercase group kept in step with the world's squads,
 * and parent and child links stored as EntityReference values that resolve only against a world.
 * OnCreate registers the entity and takes its id, PostLoad files it into the world's indexes, and
 * Update fires timer events. Remove flags and queues the entity and its children for removal, and
 * Restore undoes this. Every ExecuteEvent overload funnels into the four-argument form, which is
 * empty here and meant to be overridden.
 */
namespace Armada
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Xml.Serialization;
  using ArmadaData;

  /// <summary>
  /// The XmlInclude list lets XmlSerializer write and read these subclasses where an Entity is
  /// declared.
  /// </summary>
  [Serializable]
  [XmlInclude(typeof(Structure))]
  [XmlInclude(typeof(Actor))]
  [XmlInclude(typeof(Mineral))]
  [XmlInclude(typeof(Bullet))]
  [XmlInclude(typeof(Entity))]
  [XmlInclude(typeof(Decor))]
  [XmlInclude(typeof(PhysicsMineral))]
  [XmlInclude(typeof(TileEffect))]
  public class Entity : ICloneable
  {
    // Compulsory requirements
    protected EntityData _data;
    [XmlAttribute("ID")]
    public int EntityId;

    private string _group;

    public FPoint ParentOffset; // child

    // Internal
    public FInt Timer;
    public bool WaitToSpawn;

    /// <summary>
    /// Each entry points at a child; the Parent setter and UpdateChildren add and remove entries so
    /// a child appears here when its parent link resolves.
    /// </summary>
    private List<EntityReference<Entity>> _children = new List<EntityReference<Entity>>();

    protected bool _isGhost;

    [XmlIgnore]
    public int TargetType;

    [XmlIgnore]
    public bool Spawned; // for debuggery

    private EntityReference<Entity> _parent;
    private bool _removeFlag;
    protected World _world;

    public Entity()
    {
    }

    public virtual Entity Clone(World newWorld)
    {
      // This is a shallow copy, so the clone shares the _parent reference with the original, but
      // starts with an empty _children list of its own and is bound to newWorld, since the
      // original's children stay in the old world. Subclasses that override this must rebind
      // anything else tied to the world themselves.
      var clone = (Entity)this.Clone();
      clone._children = new List<EntityReference<Entity>>();
      clone._world = newWorld;
      return clone;
    }

    public object Clone()
    {
      return MemberwiseClone();
    }

    /// <summary>
    /// Copies by an XML round trip of the runtime type, so only serialized members survive; fields
    /// such as _children, _parent and _world come back at their defaults, and DataName re-resolves
    /// the data from DataSet.Active.
    /// </summary>
    public Entity DeepClone()
    {
      using (var memoryStream = new MemoryStream())
      {
        XmlSerializer serializer = new XmlSerializer(this.GetType());
        serializer.Serialize(memoryStream, this);

        // Rewinds the stream because Serialize leaves the position at the end, and Deserialize
        // would otherwise read nothing.
        memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
        return (Entity)serializer.Deserialize(memoryStream);
      }
    }

    public virtual EntityData GetData()
    {
      return _data;
    }

    /// <summary>
    /// ReloadData then replaces d with the active data set's entry that has the same name, so what
    /// ends up stored is that entry.
    /// </summary>
    public void SetData(EntityData d)
    {
      _data = d;
      this.ReloadData();
    }

    [XmlAttribute("Data")]
    public virtual string DataName
    {
      get { return _data.GetName(); }
      // A name that resolves to data that is not EntityData leaves _data null because of the as
      // cast.
      set { _data = DataSet.Active.GetAnonData(value, true) as EntityData; }
    }

    [XmlAttribute("Group")]
    public string Group
    {
      get
      {
        return this._group;
      }
      set
      {
        // Names are lowercased so "Alpha" and "alpha" are one group; a null value clears the
        // group.
        string newGroup = null;
        if (value != null)
        {
          newGroup = value.ToLowerInvariant();
        }

        // Squads are touched only when the group actually changes and the world and its squads
        // exist, so a group set while deserializing, before any world is bound, only sets the
        // field.
        if (_group != newGroup && _world != null && _world.Squads != null && this is GameplayEntity)
        {
          if (_group != null)
          {
            _world.Squads.Remove(this as GameplayEntity, _group);
          }

          if (newGroup != null)
          {
            _world.Squads.Add(this as GameplayEntity, newGroup);
          }
        }

        this._group = newGroup;
      }
    }

    public virtual void ReloadData()
    {
      this._data = DataSet.Active.GetAllData()[this.DataName] as EntityData;
    }

    public EntityReference<Entity> Parent
    {
      get { return this._parent; }
      set
      {
        // kill any previous parents
        var parent = this._parent.Get(_world);
        if (parent != null)
        {
          for (int i = 0; i < parent.GetChildren().Count; i++)
          {
            if (parent.GetChildren()[i].Get(_world) == this)
            {
              parent.GetChildren().RemoveAt(i);
              i--;
            }
          }
        }

        this._parent = value;
        // References can only be resolved against a world, so registration with the new parent
        // waits until one is bound.
        if (_world != null)
        {
          this.UpdateChildren();
        }
      }
    }

    private void UpdateChildren()
    {
      // A reference that no longer resolves in this world is reset, so later lookups see no
      // parent.
      if (this._parent.Get(_world) == null)
      {
        this._parent.Set(null);
      }

      // ensure the reference is alive and exists
      if (_world != null && this._parent.Get(_world) != null && !this._parent.Get(_world).GetChildren().Any(x => x.ID == this.EntityId))
      {
        this._parent.Get(_world).AddChild(new EntityReference<Entity>(this));
      }
    }

    [XmlIgnore]
    public virtual EntityReference<GameplayEntity> GhostParent { get; set; }

    [XmlIgnore]
    public bool IsGhost
    {
      get
      {
        return _isGhost;
      }
    }

    public List<EntityReference<Entity>> GetChildren()
    {
      return this._children;
    }

    public void AddChild(EntityReference<Entity> e)
    {
      this._children.Add(e);
    }

    protected bool _postLoaded { get; private set; }

    /// <summary>
    /// Unlike UpdateChildren, this adds to the parent's child list without checking whether the
    /// entry already exists.
    /// </summary>
    public virtual void SetWorld(World w)
    {
      _world = w;
      if (_parent.Get(_world) != null)
      {
        _parent.Get(_world).GetChildren().Add(new EntityReference<Entity>(this));
      }
    }

    public World World
    {
      get { return _world; }
    }

    public virtual void Dispose()
    {
    }

    /// <summary>
    /// The timer and remove flag are reset, but only an entity with data is added to the world and
    /// takes the id it returns; otherwise EntityId keeps its prior value.
    /// </summary>
    public virtual void OnCreate(World world, EntityData data)
    {
      _world = world;
      _data = data;
      Timer = (FInt)0;
      _removeFlag = false;
      if (_data != null)
      {
        EntityId = world.AddEntity(this);
      }
    }

    /// <summary>
    /// Ghosts stay out of the world's indexes yet still link to their parent and fire OnLoad.
    /// </summary>
    public virtual void PostLoad()
    {
      if (!this.IsGhost)
      {
        this.World.Entities.Add(this);
        if (this.GetData().IsSimulatedObject())
        {
          this.World.EntitiesSimulated.Add(this);
        }

        var b = this as Buildable;
        // A Buildable is queued only when the world already has a queue for its BehaviorGroup.
        if (b != null && this.World.EntityBuildable[b.BehaviorGroup] != null)
        {
          this.World.EntityBuildable[b.BehaviorGroup].Enqueue(b);
        }

        if (!(this is Decor))
        {
          this.World.EntityNonDecor.Add(this);
        }

        var ge = this as GameplayEntity;
        if (ge != null && ge.DialogComponent != null)
        {
          this.World.EntityDialog.Add(ge.DialogComponent);
        }
      }

      this.UpdateChildren();
      this.ExecuteEvent(EventType.OnLoad);
    }

    public virtual void Start()
    {
      this.ExecuteEvent(EventType.OnStart);
    }

    public virtual void Spawn()
    {
      Spawned = true;
      this.ExecuteEvent(EventType.OnSpawn);
    }

    public virtual void SetPaused(bool p)
    {
    }

    public virtual void Delete()
    {
      _world.EntitiesById.Remove(EntityId);
      _world.Entities.Remove(this);

      // kill all references
      while (this._children.Count > 0)
      {
        var child = this._children[0];
        child.Get(_world).Parent.Clear();
      }

      var p = this.Parent;
      if (p.Get(_world) != null)
      {
        this.Parent.Clear();
      }
    }

    public virtual void Update(FInt dt)
    {
      // With Time 2, Timer 1.5 and dt 1, Timer reaches 2.5, is reset to zero and fires once, so
      // the extra 0.5 is dropped; because the reset is to zero and Time is positive, the loop
      // fires at most once per call.
      var timerEvent = GetData().GetEvent(EventType.OnTimer);
      if (timerEvent != null && timerEvent.Time > 0)
      {
        Timer += dt;
        while (Timer >= timerEvent.Time)
        {
          Timer = FIntConst.Zero;
          ExecuteEvent(timerEvent.Type);
        }
      }
    }

    public int GetId()
    {
      return EntityId;
    }

    /// <summary>
    /// Only marks and queues the entity; the world takes it out later, and removal cascades to
    /// every child that still resolves.
    /// </summary>
    public virtual void Remove()
    {
      this._removeFlag = true;
      if (!this.IsGhost)
      {
        this.World.EntitiesToRemove.Add(this);
      }

      foreach (EntityReference<Entity> child in this.GetChildren())
      {
        if (child.Get(_world) != null)
        {
          child.Get(_world).Remove();
        }
      }
    }

    /// <summary>
    /// Mirrors Remove: clears the flag, hands the entity back to the world and restores each
    /// resolvable child.
    /// </summary>
    public virtual void Restore()
    {
      this._removeFlag = false;
      _world.RestoreEntity(this);
      foreach (EntityReference<Entity> child in this.GetChildren())
      {
        if (child.Get(_world) != null)
        {
          child.Get(_world).Restore();
        }
      }
    }

    public virtual void OnActualRemoval()
    {
    }

    public bool IsRemoving()
    {
      return this._removeFlag;
    }

    /// <summary>
    /// The base type is visible to no team.
    /// </summary>
    public virtual bool IsVisible(Team team, bool useCloak = true)
    {
      return false;
    }

    public override string ToString()
    {
      return this.DataName;
    }

    public delegate void ActionFunction(Entity e, ActionData f, FInt value, GameplayEntity target);

    public class ActionRouter
    {
      public Dictionary<ActionType, ActionFunction> ActionHandlers = new Dictionary<ActionType, ActionFunction>();
    }

    public virtual ActionRouter Actions
    {
      get { return null; }
    }

    /// <summary>
    /// EventRemove takes an Entity target while ActionFunction passes a GameplayEntity; parameter
    /// contravariance lets the method group convert.
    /// </summary>
    public static void InitClass(ActionRouter router)
    {
      router.ActionHandlers.Add(ActionType.Remove, EventRemove);
    }

    /// <summary>
    /// These overloads default eventName to null and value to one, then all reach the four-argument
    /// overload.
    /// </summary>
    public virtual void ExecuteEvent(EventType eventType, Entity other = null)
    {
      this.ExecuteEvent(eventType, null, FIntConst.OneF, other);
    }
    public virtual void ExecuteEvent(EventType eventType, FInt value, Entity other = null)
    {
      this.ExecuteEvent(eventType, null, value, other);
    }

    public virtual void ExecuteEvent(EventType eventType, string eventName, Entity other = null)
    {
      this.ExecuteEvent(eventType, eventName, FIntConst.OneF, other);
    }
    public virtual void ExecuteEvent(EventType eventType, string eventName, FInt value, Entity other = null)
    {
    }

    private static void EventRemove(Entity e, ActionData f, FInt value, Entity target)
    {
      e.Remove();
    }
  }
}
