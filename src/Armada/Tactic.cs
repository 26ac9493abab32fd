/*
 * Drives a computer player's commander: each Tactic subclass turns one goal into one Input per
 * call of CollectInputs. Most subclasses delegate to MoveToAndApplyAction. That method keeps
 * CurrentPath across calls, rebuilds it through the brain's PathFinder when it is missing, empty
 * or has drifted, may choose a gristmill to burrow home through, and steers with FollowPath's
 * thrust until the completion check passes. Subclasses then add rally or group actions gated by
 * the brain's timers. Tactics are XML-serialized but _brain is not, so PostLoad must run before a
 * loaded tactic is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using ArmadaData;

namespace Armada
{
    /// <summary>
    /// Registers these subclasses with XmlSerializer, so a field typed as Tactic can hold them when
    /// saved and loaded.
    /// </summary>
    [XmlInclude(typeof(TacticAttack))]
    [XmlInclude(typeof(TacticBuild))]
    [XmlInclude(typeof(TacticDefend))]
    [XmlInclude(typeof(TacticRally))]
    [XmlInclude(typeof(TacticScout))]
    [XmlInclude(typeof(TacticFollow))]
    [XmlInclude(typeof(TacticSell))]
    [XmlInclude(typeof(TacticIdle))]
    [Serializable]
    public abstract class Tactic
    {
        protected Brain _brain;
        public Tactic() { }
        public Tactic(Brain brain, string name) { _brain = brain; Name = name; }
        public void PostLoad(Brain brain) { _brain = brain; }
        /// <summary>
        /// Excluded from XML, so a deserialized tactic does not get its Name from the saved data.
        /// ToString then returns whatever Name holds.
        /// </summary>
        [XmlIgnore]
        public string Name;
        public FInt Score;
        public abstract bool IsValid();
        public abstract Input CollectInputs();
        /// <summary>
        /// Stored in reverse order. The last element is the next cell to reach, and nodes are
        /// removed from the end as they are passed.
        /// </summary>
        public List<Point2> CurrentPath;

        public EntityReference<Structure> BurrowDestination;
        /// <summary>
        /// Wraps BurrowDestination, so the chosen gristmill survives serialization as an entity
        /// reference. Assigning null stores a reference that holds null.
        /// </summary>
        private Structure _burrowDest { get { return BurrowDestination.Get(_brain.World); } set { BurrowDestination = new EntityReference<Structure>(value); } }

        /// <summary>
        /// Ensures the gristmill search in MoveToAndApplyAction runs at most once for each tactic
        /// instance.
        /// </summary>
        public bool BurrowChecked;

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Computes a steering vector toward the next reachable path cell and trims the cells
        /// already passed. It returns false only when canTravel rejects the step from the
        /// commander's cell to the chosen node. The caller then drops the path.
        /// </summary>
        private bool FollowPath(out FPoint thrust, Actor Me, ref List<Point2> path, FPoint desiredPos, FInt destinationTolerance, PathManager.CanTravelFn canTravel)
        {
            // Pops from the end while the commander stands on any of the next three nodes.
            // Example: standing on the third-from-last node removes the last node, then the next,
            // then the node it stands on, so skipped cells are discarded as well.
            while (path.Count > 0 && (Me.GridPosition == path[path.Count - 1] || (path.Count > 1 && Me.GridPosition == path[path.Count - 2]) || (path.Count > 2 && Me.GridPosition == path[path.Count - 3])))
            {
                path.RemoveAt(path.Count - 1);
            }
            thrust = FPoint.Zero;
            var delta = desiredPos - Me.WorldPosition;
            var deltaLen = delta.LengthXZ();
            // Within tolerance of the goal, the target becomes the current position, so horizontal
            // thrust is zero.
            if (deltaLen <= destinationTolerance)
            {
                desiredPos = Me.WorldPosition;
            }
            else if (path.Count > 0)
            {
                int offset = 2;
                // Tries to aim two nodes ahead, then one. A node is accepted only if every cell in
                // the box between the commander and it is traversable and no slower than the node
                // itself. If neither passes, offset ends at 0, which is the next node.
                for (offset = 2; offset > 0; --offset) // how many nodes forward can we see?
                {
                    if (path.Count > offset)
                    {
                        int ind = path.Count - 1 - offset;
                        bool blocked = false;
                        var speed = _brain.World.GetMovementSpeed(path[ind], Me);
                        for (int x = Math.Min(Me.GridPosition.X, path[ind].X); !blocked && x <= Math.Max(Me.GridPosition.X, path[ind].X); x++)
                        {
                            for (int z = Math.Min(Me.GridPosition.Z, path[ind].Z); !blocked && z <= Math.Max(Me.GridPosition.Z, path[ind].Z); z++)
                            {
                                var p = new Point2(x, z);
                                if (!Me.CanTraverse(p) || _brain.World.GetMovementSpeed(p, Me) < speed)
                                {
                                    blocked = true;
                                }
                            }
                        }
                        if (!blocked)
                        {
                            break;
                        }
                    }
                }
                var ind2 = path.Count - 1 - offset;
                if (!canTravel(Me.GridPosition, path[ind2]))
                {
                    return false;
                }
                // Aims at the centre of the chosen cell. Y is 0 here and is only adjusted below
                // for flyers.
                desiredPos = new FPoint(path[ind2].X + FIntConst.OneHalf, 0, path[ind2].Z + FIntConst.OneHalf);
            }
            if (Me.IsFlying())
            {
                // Flyers aim at terrain height plus a fixed offset, so their thrust also carries a
                // vertical component.
                desiredPos.Y = _brain.World.GetElevation((int)desiredPos.X, (int)desiredPos.Z) + FInt.CreateWithMultiple(4);
            }
            thrust = desiredPos - Me.WorldPosition;
            return true;
        }
        protected delegate bool IsReady();
        /// <summary>
        /// Builds an input from the commander's current position with one action set. A sell target
        /// and a thrust are added only when given.
        /// </summary>
        protected Input CreateGameInput(FPoint? thrust, StructureData buildStructure, GameplayEntity sellEntity, Input.ActionType action)
        {
            Faction factionMe = _brain.World.GetFaction(_brain.PlayerIndex);
            Input input = new Input();
            input.BuildStructure = (byte)factionMe.Deck.FindIndex(buildStructure);
            if (sellEntity != null)
            {
                input.SellEntity = sellEntity.EntityId;
            }
            input.SetPosition(_brain.Commander.WorldPosition, _brain.World);
            input.SetAction(action, true);

            if (thrust != null)
            {
                input.DesiredThrust = new ShortVector2(thrust.Value);
            }

            return input;
        }

        /// <summary>
        /// Returns the given input only when the commander has arrived and isReadyFunc agrees, and
        /// it clears the brain's current strategy at that point. Every other return is a newly
        /// built input, so actions set on the given input take effect only on arrival.
        /// </summary>
        protected Input MoveToAndApplyAction(
            Point2 position, Input input,
            PathManager.CanTravelFn canTravel, PathManager.PathSuccessFn isMoveToCompleteFunc, IsReady isReadyFunc)
        {
            var factionMe = _brain.World.GetFaction(_brain.PlayerIndex);
            bool isPathComplete = isMoveToCompleteFunc(_brain.Commander.GridPosition);
            if (isPathComplete && isReadyFunc())
            {
                _brain.SetCurrentStrategy(null);
                return input;
            }
            // During a burrow-home posture, no pathing is done. The method either ends the burrow
            // with a bare build-structure input, once the mill is gone, not operational, or
            // reached at its spawn cell, or it keeps issuing the warp-home-right action.
            if (factionMe.Commander.IsPostureActive(PostureType.BURROW_HOME))
            {
                if (_burrowDest == null || !_burrowDest.IsOperational() || _brain.Commander.GridPosition == _burrowDest.GridPosition + _burrowDest.SpawnOffset)
                {
                    _burrowDest = null;
                    CurrentPath = null;
                    return CreateGameInput(null, null, null, Input.ActionType.eBuildStructure);
                }
                else
                {
                    return CreateGameInput(null, null, null, Input.ActionType.eWarpHomeRight);
                }
            }
            else
            {
                // A leftover burrow target without a path is dropped, so a new path is planned
                // normally.
                if (CurrentPath == null && _burrowDest != null)
                {
                    _burrowDest = null;
                }
            }
            // Rebuilds when there is no path and no burrow plan, or when the path is empty with no
            // burrow plan, or when the next node is more than 3 cells away. Example: next node
            // (10,10) with the commander at (13,11) gives 9+1=10, which is over 9, so the path is
            // rebuilt.
            bool recreatePath =
                (CurrentPath == null && _burrowDest == null && factionMe.Commander.IsPostureInactive(PostureType.BURROW_HOME)) ||
                (CurrentPath != null && CurrentPath.Count == 0 && _burrowDest == null) ||
                (CurrentPath != null && CurrentPath.Count > 0 && (CurrentPath[CurrentPath.Count - 1] - _brain.Commander.GridPosition).LengthSquared() > 3 * 3);
            if (recreatePath)
            {
                _brain.PathFinder.CreatePath(
                    out CurrentPath, canTravel, _brain.Commander,
                    _brain.Commander.GridPosition,
                    position, 100, true, false, false, isMoveToCompleteFunc);
            }

            if (CurrentPath != null)
            {
                if (!BurrowChecked)
                {
                    BurrowChecked = true;
                    // Estimates burrow cost in path cells: entry plus exit time plus one half,
                    // times the commander's speed, truncated to an int.
                    int burrowTime = (int)((_brain.Commander.GetData().BurrowData.EntryTime + _brain.Commander.GetData().BurrowData.ExitTime + FIntConst.OneHalf) * _brain.Commander.GetSpeed());
                    // A burrow is only considered when the path is longer than that cost.
                    if (CurrentPath.Count > burrowTime)
                    {
                        var grissmills = _brain.World.EntityStructures.Where(
                            (s) => s.PlayerIndex == _brain.PlayerIndex && s.GetData() == DataSet.Active.GristmillData && s.IsOperational());
                        // Selects the operational gristmill of this player whose path from its
                        // spawn cell to the goal is shortest and still shorter than the walk minus
                        // the burrow cost. Example: a 40-cell walk with cost 10 needs a mill path
                        // under 30, and a 25-cell mill path wins.
                        var bestCount = CurrentPath.Count - burrowTime;
                        _burrowDest = null;
                        foreach (var gristMill in grissmills)
                        {
                            List<Point2> testPath;
                            bool hasPath = _brain.PathFinder.CreatePath(out testPath, canTravel, _brain.Commander, gristMill.GridPosition + gristMill.SpawnOffset, position, 100, false, false, false, isMoveToCompleteFunc);
                            if (hasPath && testPath.Count < bestCount)
                            {
                                bestCount = testPath.Count;
                                _burrowDest = gristMill;
                            }
                        }
                    }
                }
                // Warps home only once the commander-damage timer has completed and the commander
                // reports it can burrow.
                if (_burrowDest != null && _brain.Timers[Brain.Timer.CommanderDamage].IsComplete)
                {
                    if (_brain.Commander.CanBurrowHome())
                    {
                        return CreateGameInput(null, null, null, Input.ActionType.eWarpHome);
                    }
                }
                FPoint thrust = FPoint.Zero;
                // Skips steering after arrival, so thrust stays zero. A refused step clears the
                // path, which forces a rebuild on the next call.
                if (!isPathComplete && !FollowPath(out thrust, _brain.Commander, ref CurrentPath, _brain.World.GetWorldPosition(position), FInt.Create(.1), canTravel))
                {
                    CurrentPath = null;
                }
                // Long vectors are clamped to unit length in XZ, so thrust never exceeds 1.
                // Shorter ones keep their length, which slows the commander near the target.
                if (thrust.LengthSquaredXZ() > 1)
                {
                    thrust.NormalizeXZ();
                }
                return CreateGameInput(thrust, null, null, Input.ActionType.eNone);
            }
            // No path could be built, so an empty input is returned.
            return new Input();
        }
        public virtual void Start() { } // tactic is starting up, so reset timers and maybe do other things
        public virtual void Stop() { } // tactic is ending
    }

    public class TacticAssassinate : TacticRally
    {
        public EntityReference<Buildable> Target;
        public TacticAssassinate() { }
        /// <summary>
        /// Rallies to the target's cell as it was at construction, with a tolerance of 2.
        /// </summary>
        public TacticAssassinate(Brain brain, string name, GameplayEntity target) : base(brain, name, target.GridPosition, 2) { Target = new EntityReference<Buildable>(target); }


        public override void Start() { _brain.Timers[Brain.Timer.Attack].Reset(); }
        public override Input CollectInputs()
        {
            _brain.Timers[Brain.Timer.Scout].Reset();
            var target = Target.Get(_brain.World);
            // Drops the path when the living target has moved off Position, letting
            // MoveToAndApplyAction plan again.
            if (target != null && target.Alive && target.GridPosition != Position)
            {
                CurrentPath = null;
            }
            var input = MoveToAndApplyAction(Position, CreateGameInput(null, null, null, Input.ActionType.eNone), _brain.Commander.CanTravel, MoveComplete, () => { return true; });
            if (!MoveComplete(_brain.Commander.GridPosition))
            {
                // Keeps adding the rally action while the commander is still moving. On arrival,
                // MoveToAndApplyAction has already returned the given input.
                input.SetAction(Input.ActionType.eRallyGroup2, true);
            }
            return input;
        }

        private bool MoveComplete(Point2 p)
        {
            // Arrived when within DistTolerance of Position and no more than 1 elevation level
            // below it.
            return ArmadaData.Utils.IsWithinGridCircle(p, Position, DistTolerance) && _brain.World.GetElevation(p) >= _brain.World.GetElevation(Position) - 1;
        }

    }

    public class TacticAttack : TacticRally
    {
        public EntityReference<Buildable> Target;
        public TacticAttack() { }
        public TacticAttack(Brain brain, string name, GameplayEntity target) : base(brain, name, target.GridPosition, 2) { Target = new EntityReference<Buildable>(target); }


        public override void Start() { _brain.Timers[Brain.Timer.Attack].Reset(); }
        public override Input CollectInputs()
        {
            _brain.Timers[Brain.Timer.Scout].Reset();
            var target = Target.Get(_brain.World);
            // Unlike the assassinate tactic, the path is only reset when the moved target is
            // visible to this brain's team.
            if (target != null && target.Alive && target.IsVisible(_brain.World.Teams[_brain.Faction.Team], true) && target.GridPosition != Position)
            {
                CurrentPath = null;
            }
            var input = base.CollectInputs();
            // Adds the rally action at most once each time the attack-click timer completes, then
            // restarts the timer.
            if (_brain.Timers[Brain.Timer.AttackClick].IsComplete)
            {
                _brain.Timers[Brain.Timer.AttackClick].Reset();
                input.SetAction(Input.ActionType.eRallyGroup2, true);
            }
            return input;
        }
    }

    public class TacticBuild : Tactic
    {
        public Point2 Position;
        public DataReference<StructureData> BuildStructure;

        public TacticBuild() { }
        public TacticBuild(Brain brain, string name, StructureData s, Point2 pos) : base(brain, name)
        {
            Position = pos;
            BuildStructure = new DataReference<StructureData>(s);
        }

        public override bool IsValid()
        {
            int result = _brain.World.Factions[_brain.PlayerIndex].Army.CanBuild(BuildStructure.Data, Position);
            // Valid only when the build check returns Valid and no other flag.
            return Utils.Bitwise.HasOnly(result, Army.BuildResponse.Valid);
        }

        public override Input CollectInputs()
        {
            // canTravel always allows the step onto the build cell itself. Readiness needs
            // infinite food, or an empty build queue together with either enough food or a
            // queueable structure.
            return MoveToAndApplyAction(Position, CreateGameInput(null, BuildStructure.Data, null, Input.ActionType.eBuildStructure),
                (a, b) => Position == b || _brain.Commander.CanTravel(a, b),
                (p) => _brain.IsInBuildPosition(p, Position, BuildStructure.Data),
                () => _brain.Faction.InfiniteFood || (_brain.World.Factions[_brain.PlayerIndex].Army.BuildQueue.Count == 0 && (BuildStructure.Data.BuildCost <= _brain.World.GetFaction(_brain.PlayerIndex).Food || BuildStructure.Data.CanQueue)));
        }

        public override void Stop()
        {
            // Clears the brain's warren goal when building stops.
            _brain.GoalWarren = null;
            base.Stop();
        }

        public override string ToString()
        {
            string s = Name;
            if (BuildStructure != null)
            {
                s += " " + BuildStructure.Data.DisplayName;
            }
            return s;
        }
    }

    public class TacticDefend : TacticRally
    {
        public EntityReference<Buildable> Target;
        public TacticDefend() { }
        public TacticDefend(Brain brain, string name, GameplayEntity target) : base(brain, name, target.GridPosition, 2) { Target = new EntityReference<Buildable>(target); }

        /// <summary>
        /// Replaces the rally Start, so the gather timer is not reset here. It resets the defend
        /// timer and clears the brain's defend targets.
        /// </summary>
        public override void Start() { _brain.Timers[Brain.Timer.Defend].Reset(); _brain.DefendTarget.Clear(); }
    }

    public class TacticFollow : Tactic
    {
        public EntityReference<GameplayEntity> FollowTarget;
        public TacticFollow() { }
        public TacticFollow(Brain brain, string name, GameplayEntity target) : base(brain, name) { FollowTarget.Set(target); }

        public override bool IsValid() { return true; }

        public override Input CollectInputs()
        {
            var followTarget = FollowTarget.Get(_brain.World);
            Point2 goalPos = followTarget.GridPosition;
            Input myInput = CreateGameInput(null, null, null, Input.ActionType.eNone);
            // Moves to within grid distance 2 of the followed entity, no more than 1 level below
            // it. The entity's cell itself may be entered.
            var input = MoveToAndApplyAction(goalPos, myInput,
                (a, b) => goalPos == b || _brain.Commander.CanTravel(a, b),
                (p) => ArmadaData.Utils.GridDistBetweenPoints(p, goalPos) <= 2 && _brain.World.GetElevation(p) >= _brain.World.GetElevation(goalPos) - 1,
                () => true);
            // Compares both factions' rally order in slot 9.
            var followRallyPoint = followTarget.Faction.Army.Orders[9].OrderPosition;
            var myRallyPoint = _brain.Faction.Army.Orders[9].OrderPosition;
            // When the two rally points are more than 2 apart and the commander stands within 2 of
            // the followed one, the action goes on myInput. That object is the one returned only
            // when MoveToAndApplyAction took its arrival branch.
            if ((followRallyPoint - myRallyPoint).LengthXZ() > 2 && (followRallyPoint - _brain.Commander.WorldPosition).LengthXZ() <= 2)
            {
                myInput.SetAction(Input.ActionType.eRallyGroup2, true);
            }
            else if (followTarget.Faction.Army.Orders[9].RallyOrderActive)
            {
                input.SetAction(Input.ActionType.eRallyGroup2, true);
            }

            return input;
        }
    }

    // TacticIdle does nothing all day. This is necessary sometimes!
    public class TacticIdle : Tactic
    {
        public TacticIdle() { }
        /// <summary>
        /// The structure and position arguments are accepted but not stored.
        /// </summary>
        public TacticIdle(Brain brain, string name, StructureData s, Point2 pos)
            : base(brain, name)
        {
        }

        public override bool IsValid() { return true; }

        public override Input CollectInputs()
        {
            // Emits an input with no action and no thrust on every call.
            return CreateGameInput(null, null, null, Input.ActionType.eNone);
        }

        public override void Stop()
        {
            base.Stop();
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class TacticRally : Tactic
    {
        public Point2 Position;
        public int DistTolerance;
        public TacticRally() { }
        public TacticRally(Brain brain, string name, Point2 pos, int distTolerance) : base(brain, name) { Position = pos; DistTolerance = distTolerance; }

        public override void Start()
        {
            _brain.Timers[Brain.Timer.Gather].Reset();
        }

        public override bool IsValid() { return true; }
        public override Input CollectInputs()
        {
            // The rally action sits on the given input, so it is issued only on arrival, once the
            // arrival check has passed.
            var input = MoveToAndApplyAction(
                Position,
                CreateGameInput(null, null, null, Input.ActionType.eRallyGroup2),
                _brain.Commander.CanTravel,
                (p) => ArmadaData.Utils.IsWithinGridCircle(p, Position, DistTolerance) && _brain.World.GetElevation(p) >= _brain.World.GetElevation(Position) - 1,
                () => true
                );
            return input;
        }
    }
    public class TacticRallyGroup : TacticRally
    {
        public StructureData Group;
        public TacticRallyGroup() { }
        public TacticRallyGroup(Brain brain, string name, StructureData group, Point2 rallyPos, int distTolerance) : base(brain, name, rallyPos, distTolerance) { Group = group; }

        /// <summary>
        /// Left empty, which keeps the gather timer from being reset as TacticRally.Start would.
        /// </summary>
        public override void Start()
        {
        }

        public override Input CollectInputs()
        {
            _brain.Timers[Brain.Timer.Scout].Reset();
            var input = MoveToAndApplyAction(
                Position,
                CreateGameInput(null, Group, null, Input.ActionType.eNone), _brain.Commander.CanTravel,
                (p) => ArmadaData.Utils.IsWithinGridCircle(p, Position, DistTolerance) && _brain.World.GetElevation(p) >= _brain.World.GetElevation(Position) - 1,
                () => true
                );

            if (_brain.Timers[Brain.Timer.AttackClick].IsComplete)
            {
                // Reapplied here because the input returned before arrival is newly built without
                // the group. It selects Group by deck index and issues the group-one rally each
                // time the attack-click timer completes.
                input.BuildStructure = (byte)_brain.Faction.Deck.FindIndex(Group);
                _brain.Timers[Brain.Timer.AttackClick].Reset();
                input.SetAction(Input.ActionType.eRallyGroup1, true);
            }
            return input;
        }
    }
    public class TacticRandomRally : Tactic
    {
        public Point2 Position;
        public bool Rallying;
        public int DistTolerance;
        public TacticRandomRally() { }
        public TacticRandomRally(Brain brain, string name, Point2 pos) : base(brain, name) { Position = pos; DistTolerance = 2; }

        public override void Start()
        {
            _brain.Timers[Brain.Timer.Gather].Reset();
        }

        public override bool IsValid() { return true; }
        public override Input CollectInputs()
        {
            Input me = CreateGameInput(null, null, null, Input.ActionType.eNone);
            var input = MoveToAndApplyAction(
                Position,
                me,
                _brain.Commander.CanTravel,
                (p) => ArmadaData.Utils.IsWithinGridCircle(p, Position, DistTolerance) && _brain.World.GetElevation(p) >= _brain.World.GetElevation(Position) - 1,
                () => true
                );
            if (_brain.Timers[Brain.Timer.AttackClick].IsComplete)
            {
                _brain.Timers[Brain.Timer.AttackClick].Reset();
                // Flips on every completion of the attack-click timer, so rallying alternates on
                // and off between timer cycles.
                Rallying = !Rallying;
            }
            if (Rallying)
            {
                input.SetAction(Input.ActionType.eRallyGroup2, true);
            }
            return input;
        }
    }
    public class TacticRetreat : Tactic
    {
        public Point2 Position;
        public int DistTolerance;
        public TacticRetreat() { }
        public TacticRetreat(Brain brain, string name, Point2 pos, int distTolerance) : base(brain, name) { Position = pos; DistTolerance = distTolerance; }

        public override void Start()
        {
            _brain.Timers[Brain.Timer.Gather].Reset();
        }

        public override bool IsValid() { return true; }
        public override Input CollectInputs()
        {
            Input me = CreateGameInput(null, null, null, Input.ActionType.eNone);
            var input = MoveToAndApplyAction(
                Position,
                me,
                _brain.Commander.CanTravel,
                (p) => ArmadaData.Utils.IsWithinGridCircle(p, Position, DistTolerance) && _brain.World.GetElevation(p) >= _brain.World.GetElevation(Position) - 1,
                () => true
                );
            // Adds the rally action on every call, whether the commander is still moving or has
            // arrived.
            input.SetAction(Input.ActionType.eRallyGroup2, true);
            return input;
        }
    }
    public class TacticScout : Tactic
    {
        public Point2 Position;
        public TacticScout() { }
        public TacticScout(Brain brain, string name, Point2 pos) : base(brain, name) { Position = pos; }

        public override bool IsValid() { return true; }

        public override Input CollectInputs()
        {
            // Resets the scout timer every call while scouting.
            _brain.Timers[Brain.Timer.Scout].Reset();
            // The target cell may always be entered. Arrival is within grid distance 4 and no more
            // than 1 level below the target.
            return MoveToAndApplyAction(Position, CreateGameInput(null, null, null, Input.ActionType.eNone),
                (a, b) => Position == b || _brain.Commander.CanTravel(a, b),
                (p) => ArmadaData.Utils.GridDistBetweenPoints(p, Position) <= 4 && _brain.World.GetElevation(p) >= _brain.World.GetElevation(Position) - 1,
                () => true);
        }
    }

    public class TacticSell : Tactic
    {
        public EntityReference<Structure> SellStructure;
        /// <summary>
        /// The structure is cached by the constructor; after loading it is resolved from
        /// SellStructure on first use.
        /// </summary>
        private Structure _sellStructure;
        public TacticSell() { }
        public TacticSell(Brain brain, string name, Structure s) : base(brain, name) { SellStructure = new EntityReference<Structure>(s); _sellStructure = s; }

        public override bool IsValid()
        {
            var sStruct = SellStructure.Get(_brain.World);
            // Valid only while the referenced structure resolves, is alive and is not being
            // removed.
            return (sStruct != null && sStruct.Alive && !sStruct.IsRemoving());
        }

        public override Input CollectInputs()
        {
            // A loaded tactic has no cached structure, so it is resolved from the reference on
            // first use.
            if (_sellStructure == null)
            {
                _sellStructure = SellStructure.Get(_brain.World);
            }
            // Counts as arrived either on the structure's cell or while the commander is pushing
            // that structure.
            return MoveToAndApplyAction(_sellStructure.GridPosition, CreateGameInput(null, null, _sellStructure, Input.ActionType.eSellStructure),
                (a, b) => _sellStructure.GridPosition == b || _brain.Commander.CanTravel(a, b),
                (p) => p == _sellStructure.GridPosition || _brain.Commander.CurrentlyPushedStructure == _sellStructure,
                () => true);
        }

        public override string ToString()
        {
            string s = Name;
            // Resolves the reference twice, so both calls go to the world lookup.
            if (SellStructure.Get(_brain.World) != null)
            {
                s += " " + SellStructure.Get(_brain.World).GetData().DisplayName;
            }
            return s;
        }
    }
}
