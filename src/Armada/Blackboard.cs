/*
 * Keeps one Brain's shared view of the game: economy figures, army strength estimates per team,
 * and play-area grids of threat, traffic, elevation differential and structure value. Start must
 * run once before anything else. It splits the deck, lists mill sites, precomputes path distances
 * and elevation differentials, and allocates the per-faction and per-team containers that later
 * methods index without checks. UpdateIncremental rebuilds threat and buildable territory from
 * visible enemy actors. Update runs CollectMyInfo, CollectEconValues, CollectMapValues and
 * CollectTeamValues in that order, and each one reads fields set by the ones before it. Grids use
 * play-area-local coordinates: a world grid position minus PlayArea.X and PlayArea.Y.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using Armada.Behaviors;

namespace Armada {
	public class Blackboard {

		#region Variables

		public static void InitClass()
		{

		}

		/// <summary>
		/// Source of the world, factions, teams, timers and personality for every calculation here.
		/// </summary>
		Brain _brain;

		#region Buildings
		/// <summary>
		/// Set once in Start from the faction's deck: cards with tier above zero go here, and
		/// tier-zero cards go to DeckDefense.
		/// </summary>
		public List<StructureData> DeckWarrens;
		public List<StructureData> DeckDefense;
		/// <summary>
		/// Rebuilt by each Update. OpenFarms holds free, non-empty farm tiles beside this player's
		/// operational mills and campfires. OwnedFarmland holds the same kind of tiles beside any
		/// of those mills, operational or not.
		/// </summary>
		public List<Point2> OpenFarms;
		public List<Point2> OwnedFarmland;
		public List<Structure> KnownGristmillsAndCampfires;
		public List<Structure> EnemyGristmillsAndCampfires;
		public List<Structure> Warrens;
		/// <summary>
		/// Filled by CollectMyInfo with structures owned by this brain's player that are farms or
		/// campfires, and read back by both team index and player index.
		/// </summary>
		public Dictionary<int, List<Structure>> Farms = new Dictionary<int, List<Structure>>();
		#endregion

		#region MineralSites
		public List<Mineral> Windmills;
		public List<Mineral> Campsites;
		public List<Mineral> CampfiresAndWindmills;
		public List<Mineral> ExploreTargets;
		#endregion

		#region State Information
		/// <summary>
		/// Explored windmill and campsite positions with no structure on them, recomputed on each
		/// Update.
		/// </summary>
		public List<Mineral> UnclaimedMills;
		public List<Mineral> UnclaimedCampfires;
		public List<Point2> BuildableTerritory;
		/// <summary>
		/// Sum of the build costs of everything in this player's army build queue.
		/// </summary>
		public int BuildQueueValue;
		public FInt ProductionCurrent = 0;
		public FInt ProductionPotential = 0;
		/// <summary>
		/// Farm count minus the food drawn per unit time by warrens. Potential counts every warren,
		/// Future counts only warrens below their spawn cap, and Current also counts only
		/// operational farms.
		/// </summary>
		public int PotentialMarginalIncome;
		public int FutureMarginalIncome;
		public int CurrentMarginalIncome;
		public bool EconBlocked;
		/// <summary>
		/// Food left after the queued build costs are paid; it can go negative.
		/// </summary>
		public FInt Bank;
		/// <summary>
		/// RemainingFood sums minerals under owned farms and campfires plus open farm tiles.
		/// UnplowedFood sums minerals on all owned farmland tiles.
		/// </summary>
		public FInt RemainingFood;
		public FInt UnplowedFood;
		/// <summary>
		/// Start creates an entry here for each non-neutral faction key, and CollectTeamValues
		/// looks entries up by team key.
		/// </summary>
		public Dictionary<int, TeamEconomy> EconomyValues = new Dictionary<int, TeamEconomy> ();
		public Dictionary<int, ArmyStats> ArmyPotential = new Dictionary<int, ArmyStats> ();
		public Dictionary<int, ArmyStats> ArmyCurrent = new Dictionary<int, ArmyStats> ();
		#endregion

		#region Army and Target info
		public List<Actor> MyArmy;
		public List<GameplayEntity> Targets;
		public List<GameplayEntity> ScoutTargets;
		/// <summary>
		/// Team index chosen by the highest ArmyPotential offense among other teams. CollectMyInfo
		/// reads the value set by the previous Update, so the first Update sees the default 0.
		/// </summary>
		public int StrongestEnemyOffense;
		#endregion

		#region Map Values
		/// <summary>
		/// One grid per team key that is zero or more. Its cells are objects created once in Start
		/// and then zeroed in place.
		/// </summary>
		public Dictionary<int, ArmyMapValues[,]> MapValues = new Dictionary<int, ArmyMapValues[,]>();
		/// <summary>
		/// Per-cell count of visible enemy actor sightings. Only Start reallocates it, so the
		/// counts keep growing across UpdateIncremental calls.
		/// </summary>
		public int [,] Traffic;
		public int TotalTraffic;
		/// <summary>
		/// Rebuilt from scratch by each UpdateIncremental.
		/// </summary>
		public FInt [,] Threat;
		/// <summary>
		/// Indexed by radius, from 1 to MaxElevationDifferentialRange; index 0 is left null.
		/// </summary>
		public FInt [][,] ElevationDifferential;
		/// <summary>
		/// Symmetric path distances between every pair of campsite and windmill sites. A site has
		/// no entry for itself.
		/// </summary>
		public Dictionary<Mineral, Dictionary<Mineral, int>> DistanceBetweenMills;
		#endregion
		#endregion

		#region Constructors
		/// <summary>
		/// Only BuildableTerritory is allocated here; the other collections stay null until Start
		/// or Update fills them.
		/// </summary>
		public Blackboard(Brain brain)
		{
			_brain = brain;
			BuildableTerritory = new List<Point2>();
		}
		#endregion


		#region State Info Methods
		public void Start()
		{
			// Data is projected from each card, so a card listed twice yields a duplicate entry.
			DeckWarrens = _brain.Faction.Deck.Cards.Where(w => w.Data.Tier > 0).Select(w => w.Data).ToList();
			DeckDefense = _brain.Faction.Deck.Cards.Where(w => w.Data.Tier == 0).Select(w => w.Data).ToList();

			CampfiresAndWindmills = _brain.World.EntityMinerals.Where(m => 
				m.GetData() == DataSet.Active.CampsiteData || 
				m.GetData() == DataSet.Active.WindmillData
			).ToList();
			Windmills = _brain.World.EntityMinerals.Where(m => m.GetData() == DataSet.Active.WindmillData).ToList();
			Campsites = _brain.World.EntityMinerals.Where(m => m.GetData() == DataSet.Active.CampsiteData).ToList();

			Threat = new FInt[_brain.World.PlayArea.Width, _brain.World.PlayArea.Height];
			Traffic = new int[_brain.World.PlayArea.Width, _brain.World.PlayArea.Height];
			DistanceBetweenMills = new Dictionary<Mineral, Dictionary<Mineral, int>>();
			// Every inner dictionary must exist before the pair loop below, because that loop
			// writes both directions of each pair.
			for (int i = 0; i < CampfiresAndWindmills.Count(); i++) {
				DistanceBetweenMills[CampfiresAndWindmills.ElementAt(i)] = new Dictionary<Mineral, int>();
			}
			// Each unordered pair is searched once and stored both ways. Three sites take three
			// path searches: (0,1), (0,2) and (1,2). An unreachable pair gets GetPathDistance's
			// maxDist of 60.
			for (int i = 0; i < CampfiresAndWindmills.Count() - 1; i++) {
				Mineral firstMineral = CampfiresAndWindmills.ElementAt(i);
				for (int j = i + 1; j < CampfiresAndWindmills.Count(); j++) {
					Mineral secondMineral = CampfiresAndWindmills.ElementAt(j);
					int pathDistance = GetPathDistance(firstMineral.GridPosition, secondMineral.GridPosition);
					DistanceBetweenMills[firstMineral][secondMineral] = pathDistance;
					DistanceBetweenMills[secondMineral][firstMineral] = pathDistance;
				}
			}
			// The array is sized Max+1 so that radius i is used directly as the index.
			ElevationDifferential = new FInt [_brain.MyPersonality.MaxElevationDifferentialRange + 1][,];
			for (int i = 1; i <= _brain.MyPersonality.MaxElevationDifferentialRange; i++) {
				ElevationDifferential[i] = new FInt[_brain.World.PlayArea.Width, _brain.World.PlayArea.Height];
				FInt[,] differentials = ElevationDifferential[i];
				for (int x = 0; x < _brain.World.PlayArea.Width; x++) for (int z = 0; z < _brain.World.PlayArea.Height; z++) { 
					int numNeighbors = 0;
					int totalDifferential = 0;
					// Sums the elevations of the neighbour cells visited around (x,z) at radius i,
					// keeping only those inside the play area. Local coordinates are shifted back
					// to world coordinates for GetElevation.
					ArmadaData.Utils.JaggedRadiusLoop(new Point2(x, z), i, delegate (int neighborX, int neighborZ) {
						if (neighborX >= 0 && neighborZ >= 0 && neighborX < _brain.World.PlayArea.Width && neighborZ < _brain.World.PlayArea.Height) {
							totalDifferential += _brain.World.GetElevation(neighborX + _brain.World.PlayArea.X, neighborZ + _brain.World.PlayArea.Y);
							numNeighbors++;
						}
					});
					Point2 gridPos = new Point2(x + _brain.World.PlayArea.X, z + _brain.World.PlayArea.Y);
					// Each cell stores its own elevation minus the integer mean of its in-bounds
					// neighbours within radius i, so positive means higher than its surroundings.
					// Example: elevation 10 with neighbours averaging 7 gives 3. The neighbour
					// test keeps only in-bounds cells, and the sum and count are integers, so
					// the mean truncates.
					differentials[x, z] = _brain.World.GetElevation(gridPos.X, gridPos.Z) - (totalDifferential / numNeighbors);
				}
			}

			// Every ArmyStats gets a DeckValue key for each card in any non-neutral faction's
			// deck, so later per-card additions find their key.
			List<Faction> factions = new List<Faction>();
			foreach (KeyValuePair<int, Faction> pair in _brain.Factions) {
				if (!pair.Value.IsNeutral) 
					factions.Add(pair.Value);
			}
			foreach (KeyValuePair<int, Faction> pair in _brain.Factions) {
				if (!pair.Value.IsNeutral) {
					ArmyCurrent[pair.Key] = new ArmyStats(factions);
					ArmyPotential[pair.Key] = new ArmyStats(factions);
					EconomyValues[pair.Key] = new TeamEconomy();
				}
			}
			// Negative team keys get no grid, which is why CollectMapValues uses TryGetValue when
			// it clears.
			foreach (KeyValuePair<int, Team> pair in _brain.Teams) {
				if (pair.Key >= 0) {
					MapValues [pair.Key] = new ArmyMapValues[_brain.World.PlayArea.Width, _brain.World.PlayArea.Height];
					for (int x = 0; x < _brain.World.PlayArea.Width; x++) for (int z = 0; z < _brain.World.PlayArea.Height; z++) {
						MapValues [pair.Key][x, z] = new ArmyMapValues();
					}
				}
			}
		}

		/// <summary>
		/// Run separately from Update. It refreshes the buildable part of this team's territory and
		/// spreads threat and traffic from enemy actors that this team can see.
		/// </summary>
		public void UpdateIncremental()
		{
			// Array.Clear is given Width*Height elements, which covers the whole 2D array.
			Array.Clear(Threat, 0, _brain.World.PlayArea.Width * _brain.World.PlayArea.Height);
			List<Point2> myTerritory = _brain.Teams[_brain.Faction.Team].Territory.GetTerritoryList();
			BuildableTerritory.Clear();
			foreach (Point2 point in myTerritory) {
				if (_brain.World.BuildableArea[point.X, point.Z])
					BuildableTerritory.Add(point);
			}
			var mySight = _brain.Teams[_brain.Faction.Team];
			// Counts only actors this team can see, inside the play area and on another team. Each
			// position is converted to local grid coordinates before indexing.
			foreach (Actor actor in _brain.World.EntityActors) {
				if (actor.IsVisible(mySight, true) && _brain.World.IsInPlayArea(actor.GridPosition) && actor.TeamIndex != _brain.Faction.Team) {
					Point2 actorPos = new Point2(actor.GridPosition.X - _brain.World.PlayArea.X, actor.GridPosition.Z - _brain.World.PlayArea.Y);
					Traffic[actorPos.X, actorPos.Z]++;
					TotalTraffic++;
				
					// Threat is weighted by the actor's production cost. It falls off as 1 - d²/r²
					// inside the range, and cells with d² >= r² get none. Example: range 4 (r²
					// 16), offset (2,1) gives d² 5, so weight 11/16; a cost of 100 adds 68.75.
					FInt actorValue = new FInt(actor.GetData().GetProductionCost());
					int rangeThreat = _brain.MyPersonality.StandardThreatRange;
					int rangeThreatSqr = rangeThreat * rangeThreat;
					for (int x = -rangeThreat; x <= rangeThreat; x++) for (int z = -rangeThreat; z <= rangeThreat; z++) {
						Point2 threatenedPos = new Point2(actorPos.X + x, actorPos.Z + z);
						if (threatenedPos.X >= 0 && threatenedPos.Z >= 0 && threatenedPos.X < _brain.World.PlayArea.Width && threatenedPos.Z < _brain.World.PlayArea.Height) {
							FInt distFromActorSqr = new FInt(x * x + z * z);
							if (distFromActorSqr < rangeThreatSqr) {
								Threat[threatenedPos.X, threatenedPos.Z] += (FIntConst.OneF - distFromActorSqr / rangeThreatSqr) * actorValue;
							}
						}								
					}
				}
			}
		}

		public void Update()
		{
			// Ghost structures are what this team knows of buildings. They drive targets, map
			// values and team stats, while live structures drive this player's own data.
			List<Structure> structures = _brain.World.EntityStructures;
			List<Structure> ghosts = new List<Structure>();
			Dictionary<int, List<Structure>> ghostsByTeam = new Dictionary<int, List<Structure>>();
			// A list is created for every team key so that CollectTeamValues can index
			// ghostsByTeam for each team.
			foreach (KeyValuePair<int, Team> pair in _brain.Teams) {
				ghostsByTeam.Add(pair.Key, new List<Structure>());
			}
			foreach (KeyValuePair<int, GameplayEntity> pair in _brain.Teams[_brain.Faction.Team].GhostStructures) {
				Structure owned = pair.Value as Structure;
				if (owned != null) {
					ghosts.Add(owned);
					ghostsByTeam[owned.TeamIndex].Add(owned);
				}
			}

			UnclaimedMills = Windmills.Where(s => _brain.World.GetExplored(_brain.Faction.Team, s.GridPosition) && _brain.World.GetStructure(s.GridPosition) == null).ToList();
			UnclaimedCampfires = Campsites.Where(s => _brain.World.GetExplored(_brain.Faction.Team, s.GridPosition) && _brain.World.GetStructure(s.GridPosition) == null).ToList();
			// Sites on tiles this team has not explored become exploration targets.
			ExploreTargets = CampfiresAndWindmills.Where(w => !_brain.World.GetExplored(_brain.Faction.Team, w.GridPosition)).ToList();
			// The order matters. Econ values read Warrens and Farms from CollectMyInfo, and team
			// values read the Protection that CollectMapValues writes.
			CollectMyInfo(structures, ghosts);
			CollectEconValues();
			CollectMapValues(ghosts);
			CollectTeamValues(ghostsByTeam);
		}

		private void CollectMyInfo(List<Structure> structures, List<Structure> ghosts)
		{
			Farms.Clear();
			foreach (KeyValuePair<int, Faction> pair in _brain.Factions) {
				Farms[pair.Key] = structures.Where(s => s.PlayerIndex == _brain.PlayerIndex && (s.GetData() == DataSet.Active.FarmData || s.GetData() == DataSet.Active.CampfireData)).ToList();
			}
			List<Structure> campfires = structures.Where(s => s.PlayerIndex == _brain.PlayerIndex && s.GetData() == DataSet.Active.CampfireData).ToList();
			// Mills here include campfires, so campfire neighbours also count as farmland.
			List<Structure> mills = structures.Where(s => s.PlayerIndex == _brain.PlayerIndex && (s.GetData() == DataSet.Active.GristmillData || s.GetData() == DataSet.Active.CampfireData)).ToList();
			// Enemy sites come from live structures, known ones from this team's ghosts.
			EnemyGristmillsAndCampfires = structures.Where(s => s.TeamIndex != _brain.Faction.Team && (s.GetData() == DataSet.Active.GristmillData || s.GetData() == DataSet.Active.CampfireData)).ToList();
			KnownGristmillsAndCampfires = ghosts.Where(s => s.GetData() == DataSet.Active.GristmillData || s.GetData() == DataSet.Active.CampfireData).ToList();
			// Warrens are this player's structures that have a Production behaviour and a positive
			// ProductionTime.
			Warrens = structures.Where(s => s.PlayerIndex == _brain.PlayerIndex && s.GetBehavior<Production>() != null && s.GetData().ProductionTime > 0).ToList();
			// Blocked if any warren has something enqueued, or if a farm at that warren's position
			// is unaffordable while the army build queue is non-empty.
			EconBlocked = Warrens.Any(s => 
				(s.GetBehavior<Production>().IsEnqueued()) ||
				((!_brain.Faction.CanAfford(DataSet.Active.FarmData, s.GridPosition)) && _brain.Factions[_brain.PlayerIndex].Army.BuildQueue.Count > 0));

			ScoutTargets = structures.Where(b => b.TeamIndex >= 0 && b.TeamIndex != _brain.Faction.Team && _brain.World.GetExplored(_brain.Faction.Team, b.GridPosition)).Cast<GameplayEntity>().ToList();

			// With TargetPlayer set, targets narrow to the strongest enemy team's known buildings
			// unless that index is this team's own. Otherwise every known building on another
			// non-negative team is a target.
			if (_brain.MyPersonality.TargetPlayer && _brain.Faction.Team != StrongestEnemyOffense) {
				Targets = ghosts.Where(b => b.TeamIndex >= 0 && b.TeamIndex == StrongestEnemyOffense).Cast<GameplayEntity>().ToList();
			}
			else {
				Targets = ghosts.Where(b => b.TeamIndex >= 0 && b.TeamIndex != _brain.Faction.Team).Cast<GameplayEntity>().ToList();
			}
			OpenFarms = new List<Point2>();
			OwnedFarmland = new List<Point2>();
			// The neighbour query is lazy and runs again at Count and at AddRange. A tile next to
			// two mills is added once per mill, so it counts once per mill in the food sums below.
			foreach (var mill in mills) {
				var neighbors = _brain.World.GetNeighboringFarms(_brain.World.GetMineral(mill.GridPosition)).Where(f => _brain.World.GetStructure(f) == null && _brain.World.GetMineral(f).Minerals > 0);
				if (neighbors.Count() > 0) {
					OwnedFarmland.AddRange(neighbors);
					if (mill.IsOperational()) {
						OpenFarms.AddRange(neighbors);
					}
				}
			}
			UnplowedFood = 0;
			RemainingFood = 0;
			foreach(Structure farm in Farms[_brain.Faction.Team]) {
				Mineral mineral = _brain.World.GetMineral(farm.GridPosition);
				if (mineral != null)
					RemainingFood += mineral.Minerals;
			}
			foreach(var pos in OpenFarms) {
				Mineral mineral = _brain.World.GetMineral(pos);
				if (mineral != null)
					RemainingFood += mineral.Minerals;
			}
			foreach (var pos in OwnedFarmland) {
				Mineral mineral = _brain.World.GetMineral(pos);
				if (mineral != null)
					UnplowedFood += mineral.Minerals;
			}
			// Only rallyable units that are Actors make up MyArmy.
			MyArmy = _brain.Faction.RallyableUnits.Where(u => u is Actor).Cast<Actor>().ToList();
		}

		/// <summary>
		/// Clears every team's grid in place, then has each known structure add per-tile Value on
		/// its own footprint. Non-defence structures add Cluster around themselves, and structures
		/// with weapons add Protection.
		/// </summary>
		private void CollectMapValues(List<Structure> ghosts)
		{
			//Estimated average cost for the AI
			int buildingValue = DataSet.Active.GristmillData.BuildCost + 8 * DataSet.Active.FarmData.BuildCost;
			FInt warrenProtectionValue = DataSet.Active.FarmData.BuildCost * _brain.MyPersonality.BattleMultiplierPigBonus;
			foreach (KeyValuePair<int, Team> pair in _brain.Teams) {
				ArmyMapValues[,] teamValues;
				if (MapValues.TryGetValue(pair.Key, out teamValues)) {
					for (int x = 0; x < _brain.World.PlayArea.Width; x++) for (int z = 0; z < _brain.World.PlayArea.Height; z++) {
						ArmyMapValues values = teamValues[x, z];
						values.Cluster = 0;
						values.Protection = 0;
						values.Value = 0;
					}
				}
			}
			foreach (Structure structure in ghosts) {
				Microsoft.Xna.Framework.Rectangle structureBounds = structure.GetData().GetBounds();
				int extendedRange = 0;
				FInt extendedVal = 0;
				int clusterRange;
				FInt value = 0;
				bool isDefense = structure.GetData().Weapons.Count > 0;
				FInt clusterValue;
				if (structure.GetData() == DataSet.Active.GristmillData) {
					clusterRange = 4;
					clusterValue = new FInt(buildingValue);
					extendedRange = 4;
					extendedVal = warrenProtectionValue;
				}
				else if (structure.GetData() == DataSet.Active.FarmData) {
					extendedRange = 4;
					extendedVal = DataSet.Active.FarmData.BuildCost * _brain.MyPersonality.BattleMultiplierPigBonus;
					clusterRange = extendedRange;
					clusterValue = new FInt(structure.GetData().BuildCost);
				}
				else if (isDefense) {
					// A defence's reach is its first weapon's range plus the personality's
					// extension, and its protection strength is build cost times the defence
					// bonus.
					extendedRange = (int)structure.GetData().Weapons[0].AttackRange + _brain.MyPersonality.AttackRangeProtectionExtension;
					extendedVal = structure.GetData().BuildCost * _brain.MyPersonality.BattleMultiplierDefenseBonus;
					clusterRange = 0;
					clusterValue = 0;
				}
				else {
					clusterRange = _brain.MyPersonality.WarrenClusterRange;
					clusterValue = new FInt(structure.GetData().BuildCost);
				}
				// Spreads a non-defence structure's cost evenly over its tiles: a cost of 120 on 4
				// tiles adds 30 to each tile's Value.
				if (!isDefense) {
					value = new FInt(structure.GetData().BuildCost) / structure.GetData().Tiles.Count;
				}

				int clusterRangeSqr = clusterRange * clusterRange;
				int extendedRangeSqr = extendedRange * extendedRange;
				// Bounds offsets are added to GridPosition, and Right and Bottom are included.
				for (int x = structureBounds.X; x <= structureBounds.Right; x++) for (int z = structureBounds.Y; z <= structureBounds.Bottom; z++) {
						Point2 mapValuePoint = new Point2(structure.GridPosition.X + x - _brain.World.PlayArea.X, structure.GridPosition.Z + z - _brain.World.PlayArea.Y);
						ArmyMapValues mapValue = MapValues[structure.TeamIndex][mapValuePoint.X, mapValuePoint.Z];
						mapValue.Value += value;
					}
				// Scans the footprint widened by clusterRange on each side; defences use 0, so
				// they scan only their bounds.
				for (int x = structureBounds.X - clusterRange; x <= structureBounds.Right + clusterRange; x++) for (int z = structureBounds.Y - clusterRange; z <= structureBounds.Bottom + clusterRange; z++) {
						Point2 mapValuePoint = new Point2(structure.GridPosition.X + x - _brain.World.PlayArea.X, structure.GridPosition.Z + z - _brain.World.PlayArea.Y);
						if (mapValuePoint.X >= 0 && mapValuePoint.Z >= 0 && mapValuePoint.X < _brain.World.PlayArea.Width && mapValuePoint.Z < _brain.World.PlayArea.Height) {
							// Squared distance of the offset after subtracting half the footprint
							// size on each axis. Example: a 2x2 structure at offset (3,0) gives
							// (3-1)² + (0-1)² = 5.
							FInt midpointDist = (FInt.Pow(FInt.Abs(new FInt(x)) - new FInt(structureBounds.Width) / 2, 2) + FInt.Pow(FInt.Abs(new FInt(z)) - new FInt(structureBounds.Height) / 2, 2));
							if (!isDefense) {
								
								// Cluster falls off as 1 - (d²/r²)². Example: range 4 and d² 8
								// give a ratio of 0.5, so a weight of 0.75 times clusterValue.
								if (midpointDist < clusterRangeSqr) {
									ArmyMapValues mapValue = MapValues[structure.TeamIndex][mapValuePoint.X, mapValuePoint.Z];
									mapValue.Cluster += (FIntConst.OneF - FInt.Pow(midpointDist / clusterRangeSqr, 2)) * clusterValue;
								}
							}
							else if (extendedVal > 0 && midpointDist < extendedRangeSqr) {
								ArmyMapValues mapValue = MapValues[structure.TeamIndex][mapValuePoint.X, mapValuePoint.Z];
								mapValue.Protection += (FIntConst.OneF - FInt.Pow(midpointDist / extendedRangeSqr, 2)) * extendedVal;
							}
						}
					}
			}
		}

		/// <summary>
		/// Each warren draws ProductionCost/ProductionTime, truncated to an integer: 30/4 gives 7.
		/// Only warrens below MaxSpawnedAtOnce count toward fullValueWarrens.
		/// </summary>
		private void CollectEconValues()
		{
			int fullValueWarrens = 0, allWarrensValue = 0;
			foreach (Structure warren in Warrens) {
				int value = (int)(warren.GetData().ProductionCost / warren.GetData().ProductionTime);
				allWarrensValue += value;
				Production warrenProduction = warren.GetBehavior<Production>();
				if (warrenProduction.Produced.Count < (warrenProduction.Data as BehaviorDataProduction).MaxSpawnedAtOnce) {
					fullValueWarrens += value;
				}
			}
			BuildQueueValue = 0;
			foreach (var buildRef in _brain.Factions[_brain.PlayerIndex].Army.BuildQueue.Queue) {
				BuildQueueValue += buildRef.Get(_brain.World).GetData().BuildCost;
			}
			Bank = _brain.Faction.Food - BuildQueueValue;
			// Example: 10 farms with 8 operational, warren draws of 7 and 5, and the 5 at its cap.
			// Potential is 10-12 = -2, Future is 10-7 = 3, Current is 8-7 = 1.
			PotentialMarginalIncome = Farms[_brain.PlayerIndex].Count - allWarrensValue;
			FutureMarginalIncome = Farms[_brain.PlayerIndex].Count - fullValueWarrens;
			CurrentMarginalIncome = Farms[_brain.PlayerIndex].Where(f => f.IsOperational()).Count() - fullValueWarrens;
		}

		/// <summary>
		/// For each team it resets the stats objects and fills potential values from that team's
		/// known structures. It then adds an uncertainty allowance for unseen offense, picks
		/// StrongestEnemyOffense, and scores each team's defence against its opponent.
		/// </summary>
		private void CollectTeamValues(Dictionary<int, List<Structure>> structuresByTeam)
		{
			foreach (var teamPair in _brain.Teams) {
				List<Faction> factions = _brain.Factions.Where(f => f.Value.Team == teamPair.Key).Select(f => f.Value).ToList();
				ArmyStats armyCurrent = ArmyCurrent[teamPair.Key];
				ArmyStats armyPotential = ArmyPotential[teamPair.Key];
				TeamEconomy teamEconomy = EconomyValues[teamPair.Key];
				armyCurrent.Reset();
				armyPotential.Reset();
				teamEconomy.Reset();
				// The out arguments write straight into the stats fields. DeckValue and the
				// counter arrays are changed in place through the ref arguments.
				CalculateBasicTeamValues(structuresByTeam[teamPair.Key], out teamEconomy.ProductionCost, out teamEconomy.Farms, out armyPotential.Defense, out armyPotential.Protection, out armyCurrent.Defense, out armyPotential.Offense, ref armyPotential.DeckValue, ref armyPotential.CounterValuesOffense, ref armyPotential.CounterValuesDefense);

				// Example: MinUncertaintyFarms 4, 6 known farms and a production draw of 2.5 leave
				// 3.5 farms of unexplained income, never below 0.
				FInt possibleFarms = FInt.Max(0, FInt.Max(_brain.MyPersonality.MinUncertaintyFarms, teamEconomy.Farms) - teamEconomy.ProductionCost);
				// The allowance grows with the scout timer's elapsed time, or MinUncertaintyTime
				// if that is larger, and with the spare farms. It shrinks to zero as the
				// uncertainty timer's progress reaches 1.
				FInt possibleOffense = (FIntConst.OneF - _brain.Timers[Brain.Timer.Uncertainty].Progress) * FInt.Max(_brain.Timers[Brain.Timer.Scout].Progress * _brain.Timers[Brain.Timer.Scout].TotalTime, _brain.MyPersonality.MinUncertaintyTime) * possibleFarms * _brain.MyPersonality.UncertaintyMultiplier;
				armyCurrent.Uncertainty = armyPotential.Uncertainty = possibleOffense;
				
				armyCurrent.Protection = armyPotential.Protection;
				// Other teams' current offense and deck values are copied from potential, since
				// only their structures are known. For this team, current offense instead comes
				// from its live non-pig actors below.
				if (teamPair.Key != _brain.Faction.Team) {
					armyCurrent.Offense = armyPotential.Offense;
					armyCurrent.DeckValue = armyPotential.DeckValue;
					armyCurrent.CounterValuesOffense = armyPotential.CounterValuesOffense;
					armyCurrent.CounterValuesDefense = armyPotential.CounterValuesDefense;
				}
				else {
					foreach(Actor actor in _brain.World.EntityActors.Where(a => a.TeamIndex == _brain.Faction.Team && a.GetData() != DataSet.Active.PigData)) {
						StructureData producer = actor.GetData().ProductionFacility;
						if (producer != null) {
							// A producer missing from every deck gets its key added here before
							// any addition.
							if (!armyCurrent.DeckValue.ContainsKey(producer))
								armyCurrent.DeckValue.Add(producer, 0);
							if (!armyPotential.DeckValue.ContainsKey(producer))
								armyPotential.DeckValue.Add(producer, 0);
							FInt actorValue = actor.GetData().GetProductionCost();
							armyCurrent.Offense += actorValue;
							armyCurrent.DeckValue[producer] += actorValue;
							UnitPreference preference;
							if (_brain.MyPersonality.TryGetPreference(producer.GetName(), out preference)) {
								foreach (KeyValuePair<UnitPreference.CounterClass, FInt> counter in preference.Counters) {
									armyCurrent.CounterValuesOffense[(int)counter.Key] += actorValue * counter.Value;
								}
							}
							// Only actors from summoning producers also add to potential.
							if (producer.GetBehavior<BehaviorDataProduction>().Summon) {
								armyPotential.Offense += actorValue;
								armyPotential.DeckValue[producer] += actorValue;
								if (_brain.MyPersonality.TryGetPreference(producer.GetName(), out preference)) {
									foreach (KeyValuePair<UnitPreference.CounterClass, FInt> counter in preference.Counters) {
										armyPotential.CounterValuesOffense[(int)counter.Key] += actorValue * counter.Value;
									}
								}
							}
						}
					}
				}
			}
			if (_brain.MyPersonality.TargetPlayer) {
				// With TargetPlayer set, only teams that have a player-controlled faction are
				// candidates.
				StrongestEnemyOffense = GameUtils.GetMax(ArmyPotential.Keys.Where(o => o != _brain.Faction.Team && _brain.Factions.Values.Any(f => f.Team == o && f.PlayerControlled)).ToList(), delegate (int t) { return ArmyPotential[t].Offense; });
			}
			else {
				StrongestEnemyOffense = GameUtils.GetMax(ArmyPotential.Keys.Where(o => o != _brain.Faction.Team).ToList(), delegate (int t) { return ArmyPotential[t].Offense; });
			}
			foreach (var teamPair in _brain.Teams) {
				if (teamPair.Key >= 0) {
					FInt armyScoreDefense = 0;
					int defenseTeam = teamPair.Key;
					// This team is scored against the strongest enemy, and every other team is
					// scored against this team.
					int offenseTeam = defenseTeam == _brain.Faction.Team ? StrongestEnemyOffense : _brain.Faction.Team;
					ArmyPotential[teamPair.Key].ArmyScoreDefense = CalculateDefenseScore(ArmyPotential[defenseTeam], ArmyPotential[offenseTeam]);
				}
			}
		}

		/// <summary>
		/// Starts from the counter-adjusted score. When MaxDiversityDeviation is positive, it
		/// multiplies in Brain.WeightedValue of one minus the deck's mean absolute deviation
		/// normalized against that limit, using DiversityWeight.
		/// </summary>
		public FInt CalculateDefenseScore(ArmyStats defender, ArmyStats offender)
		{
			FInt score = CalculateAdjustedDefenseScore(defender, offender);
			if (_brain.MyPersonality.MaxDiversityDeviation > 0) {
				
				FInt diversity = CalculateDiversity(defender);
				score *= Brain.WeightedValue(FIntConst.OneF - Brain.NormalizedValue(diversity, 0, _brain.MyPersonality.MaxDiversityDeviation), _brain.MyPersonality.DiversityWeight);
			}
			return score;
		}
		/**
		 * Attempts to cancel out counters with counterpart armyData values, and then gives offensive 
		 * and support values to each unit based on personality.
		 **/
		FInt CalculateAdjustedDefenseScore(ArmyStats defender, ArmyStats offender)
		{
			FInt total = 0, offense = 0, support = 0;
			// Copies the six offender counter pools so that cancelling does not change the
			// offender's own stats.
			FInt[] offenseClasses = new FInt[6];
			for (int i = 0; i < 6; i++) {
				offenseClasses[i] = offender.CounterValuesOffense[i];
			}
			// Each deck entry spends its value against the pool of each class it counters, in
			// dictionary order. Example: value 100 against a pool of 40 leaves 60 and empties the
			// pool, so later entries of that class cancel nothing. Null keys and entries without a
			// preference add nothing.
			foreach (var deckPair in defender.DeckValue) {
				FInt value = deckPair.Value;
				UnitPreference preference;
				if (deckPair.Key != null && _brain.MyPersonality.TryGetPreference(deckPair.Key.GetName(), out preference)) {
					// For each primary class
					foreach (var counter in preference.CounterClasses) {
						// Apply ally value to remove incoming counter value
						FInt counterValue = offenseClasses[(int)counter];
						if (counterValue > 0) {
							FInt subtractable = FInt.Min(counterValue, value);
							value -= subtractable;
							offenseClasses[(int)counter] -= subtractable;
						}
					}
					offense += (FInt)(double)preference.OffenseValue * value;
					support += (FInt)(double)preference.SupportValue * value;
				}
			}
			
			return GetAdjustedSupportValue(offense, support);
				
		}

		/// <summary>
		/// Mean absolute deviation of DeckValue; an empty deck gives 0. Example: values 10 and 30
		/// have a mean of 20 and deviations of 10 each, giving 10.
		/// </summary>
		private static FInt CalculateDiversity(ArmyStats defender)
		{
			if (defender.DeckValue.Count == 0)
				return 0;
			FInt avg = 0;
			foreach (FInt value in defender.DeckValue.Values) {
				avg += value;
			}
			avg /= defender.DeckValue.Count;
			FInt deviation = 0;
			foreach (var pair in defender.DeckValue) {
				deviation += FInt.Abs(pair.Value - avg);
			}
			FInt organizedDeviation = deviation / defender.DeckValue.Count;
			return organizedDeviation;
		}

		public ArmyStats MyPotentialArmyStats {
			get {
				return ArmyPotential[_brain.Faction.Team];
			}
		}
		/// <summary>
		/// Sums one team's structures into economy and army figures. Farms count as pig defence,
		/// structures with an Attack behaviour as defence, and producing warrens as offense.
		/// Completed farms and defences also go into defenseComplete.
		/// </summary>
		private void CalculateBasicTeamValues(List<Structure> structures, out FInt productionCost, out int farms, out FInt defense, out FInt protection, out FInt defenseComplete, out FInt offense, ref Dictionary<StructureData, FInt> deckValue, ref FInt[] countersOffense, ref FInt[] countersDefense)
		{
			productionCost = 0;
			defense = 0;
			offense = 0;
			defenseComplete = 0;
			protection = 0;
			farms = 0;
			int notDef = 0;
			foreach (Structure structure in structures) {
				FInt totalTileValue = 0;
				foreach (Point2 tile in structure.GetData().Tiles) {
					// Reads Protection at the structure's grid position once per tile, so dividing
					// by the tile count gives that cell's value. The sum over structures is later
					// divided by the number of non-defence structures.
					totalTileValue += MapValues[structure.TeamIndex][structure.GridPosition.X - _brain.World.PlayArea.X, structure.GridPosition.Z - _brain.World.PlayArea.Y].Protection;
				}
				protection += totalTileValue / structure.GetData().Tiles.Count;

				bool isDefense = structure.GetBehavior<Attack>() != null;
				if (!isDefense)
					notDef++;
				if (structure.GetData() == DataSet.Active.FarmData) {
					defense += structure.GetData().BuildCost * _brain.MyPersonality.BattleMultiplierPigBonus;
					if (structure.BuildComplete) {
						farms++;
						defenseComplete += structure.GetData().BuildCost * _brain.MyPersonality.BattleMultiplierPigBonus;
					}
				} else if (isDefense) {
					if (!deckValue.ContainsKey(structure.GetData()))
						deckValue.Add(structure.GetData(), 0);
					defense += structure.GetData().BuildCost;
					if (structure.BuildComplete)
						defenseComplete += structure.GetData().BuildCost;
					deckValue[structure.GetData()] += structure.GetData().BuildCost;
					UnitPreference preference;
					if (_brain.MyPersonality.TryGetPreference(structure.GetData().GetName(), out preference)) {
						foreach (var counter in preference.Counters) {
							countersDefense[(int)counter.Key] += structure.GetData().BuildCost * counter.Value;
						}
					}
				} else if (structure.GetBehavior<Production>() != null && structure.GetData().ProductionTime > 0) {
					if (!deckValue.ContainsKey(structure.GetData()))
						deckValue.Add(structure.GetData(), 0);
					// Offense counts a full spawn cap of units, plus the building if it summons.
					// Example: cost 20, cap 3, summon, build 50 gives 110. productionCost adds the
					// per-time rate, so 20/5 adds 4.
					FInt cost = structure.GetData().ProductionCost * structure.GetData().GetBehavior<BehaviorDataProduction>().MaxSpawnedAtOnce;
					if (structure.GetData().GetBehavior<BehaviorDataProduction>().Summon) {
						cost += structure.GetData().BuildCost;
					}
					productionCost += new FInt(structure.GetData().ProductionCost) / structure.GetData().ProductionTime;
					offense += cost;
					deckValue[structure.GetData()] += cost;
					UnitPreference preference;
					if (_brain.MyPersonality.TryGetPreference(structure.GetData().GetName(), out preference)) {
						foreach (var counter in preference.Counters) {
							countersOffense[(int)counter.Key] += cost * counter.Value;
						}
					}
				}
			}
			// Without non-defence structures the protection sum is left undivided.
			if (notDef > 0) {
				protection /= notDef;
			}
		}

		#region Map Analysis Methods

		private bool IsInCounterClass(UnitPreference.CounterClass counterClass, StructureData structure)
		{
			return false;
		}
		#endregion

		#region Utility Methods
		/// <summary>
		/// Path length from the Commander to pos. A tile counts as arrival when its squared offset
		/// is below the tolerance squared (under 9 by default). If no path is found, maxDist is
		/// returned.
		/// </summary>
		public int GetPathDistance(Point2 pos, int destinationTolerance = 3, int maxDist = 60)
		{
			int destToleranceSquared = destinationTolerance * destinationTolerance;

			List<Point2> path;
			if (_brain.PathFinder.CreatePath(out path, _brain.Commander.CanTravel, _brain.Commander, _brain.Commander.GridPosition, pos, maxDist, false, true, false, delegate (Point2 tPos) {
				Point2 deltaPos = tPos - pos;
				return deltaPos.LengthSquared() < destToleranceSquared;
			})) {
				return path.Count;
			}
			return maxDist;
		}

		public int GetPathDistance(Point2 posA, Point2 posB, int destinationTolerance = 3, int maxDist = 60)
		{
			int destToleranceSquared = destinationTolerance * destinationTolerance;

			List<Point2> path;
			// Same as the overload above but between two given points, with no mover passed to the
			// path finder.
			if (_brain.PathFinder.CreatePath(out path, _brain.Commander.CanTravel, null, posA, posB, maxDist, false, true, false, delegate (Point2 tPos) {
				Point2 deltaPos = tPos - posB;
				return deltaPos.LengthSquared() < destToleranceSquared;
			})) {
				return path.Count;
			}
			return maxDist;
		}

		/// <summary>
		/// Scales support by the offense share divided by one minus DesiredSupportShare; both
		/// values zero gives 0. Example: offense 60, support 40 and desired 0.25 give a share of
		/// 0.6 and a handicap of 0.8, so 60 + 32 = 92.
		/// </summary>
		public FInt GetAdjustedSupportValue(FInt offenseValue, FInt supportValue)
		{
			FInt handicap;
			FInt totalValue = offenseValue + supportValue;
			if (totalValue == 0)
				return 0;
			FInt offenseShareFactor = offenseValue / totalValue;
			FInt effectiveSupportShare = FIntConst.OneF - _brain.MyPersonality.DesiredSupportShare;
			handicap = offenseShareFactor / effectiveSupportShare;
			return offenseValue + handicap * supportValue;
		}

		public class TeamEconomy
		{
			public int Farms;
			public FInt ProductionCost;
			public void Reset()
			{
				Farms = 0;
				ProductionCost = 0;
			}
		}
		public class ArmyStats : ICloneable
		{
			/// <summary>
			/// Leaves DeckValue null; Clone supplies its own dictionary.
			/// </summary>
			public ArmyStats()
			{
			}
			public FInt Protection, Defense, Offense, Uncertainty;
			public Dictionary<StructureData, FInt> DeckValue;
			/// <summary>
			/// Both arrays have six slots, one per counter class, matching the fixed loops
			/// elsewhere.
			/// </summary>
			public FInt[] CounterValuesOffense = new FInt[6];
			public FInt[] CounterValuesDefense = new FInt[6];
			public FInt ArmyScoreDefense;
			public ArmyStats(List<Faction> factions)
			{
				DeckValue = new Dictionary<StructureData, FInt>();
				foreach (Faction faction in factions) {
					foreach (DeckData.Card card in faction.Deck.Cards) {
						if (!DeckValue.ContainsKey(card.Data))
							DeckValue.Add(card.Data, 0);
					}
				}
				
			}
			/// <summary>
			/// Keeps every DeckValue key and zeroes its value, so the keys set up in the
			/// constructor survive each update.
			/// </summary>
			public void Reset()
			{
				Protection = 0;
				Defense = 0;
				Offense = 0;
				List<StructureData> keys = DeckValue.Keys.ToList();
				foreach (StructureData key in keys) {
					DeckValue[key] = 0;
				}
				for (int i = 0; i < 6; i++) {
					CounterValuesOffense[i] = 0;
					CounterValuesDefense[i] = 0;
				}
				ArmyScoreDefense = 0;
			}
			public object Clone()
			{
				// DeckValue and the counter arrays get fresh copies, so changing the clone leaves
				// the original alone.
				ArmyStats copy = new ArmyStats {
					Protection = Protection,
					Defense = Defense,
					Offense = Offense,
					DeckValue = new Dictionary<StructureData, FInt>(DeckValue),
					CounterValuesOffense = (FInt[])CounterValuesOffense.Clone(),
					CounterValuesDefense = (FInt[])CounterValuesDefense.Clone(),
					ArmyScoreDefense = ArmyScoreDefense
				};
				return copy;
			}


		}
		/// <summary>
		/// Defence share of the combined strength, in the range 0 to 1 for non-negative inputs.
		/// Example: 30 defence against 10 offense gives 0.75. When both are zero the result is one
		/// half.
		/// </summary>
		public FInt GetRelativeArmyStrength(int defenseTeam, int offenseTeam, bool includeDefense, bool includeProtection, bool usePotentialArmy, FInt uncertaintyDefense, FInt uncertaintyOffense)
		{
			ArmyStats defense = usePotentialArmy ? ArmyPotential[defenseTeam] : ArmyCurrent[defenseTeam];
			ArmyStats offense = usePotentialArmy ? ArmyPotential[offenseTeam] : ArmyCurrent[offenseTeam];
			// includeDefense adds Defense and includeProtection adds Protection.
			FInt effectiveDefense = defense.Offense + uncertaintyDefense;
			if (includeDefense) effectiveDefense += defense.Defense;
			if (includeProtection) effectiveDefense += defense.Protection;
			FInt effectiveOffense = offense.Offense + uncertaintyOffense;
			if (effectiveOffense == 0 && effectiveDefense == 0) {
				return FIntConst.OneHalf;
			}
			return effectiveDefense / (effectiveDefense + effectiveOffense);
		}

		public FInt GetBattleMultiplier(int defenseTeam, int offenseTeam, bool includeDefense, bool includeProtection, bool usePotentialArmy, FInt uncertaintyDefense, FInt uncertaintyOffense)
		{
			// Maps strength to a lead between -1 and 1, takes the square root of its size while
			// keeping the sign, and maps back. Example: 0.75 becomes a lead of 0.5, then about
			// 0.707, giving roughly 0.854.
			FInt strLead = (GetRelativeArmyStrength(defenseTeam, offenseTeam, includeDefense, includeProtection, usePotentialArmy, uncertaintyDefense, uncertaintyOffense) * 2 - 1);
			return ((FInt.Sqrt(FInt.Abs(strLead)) * FInt.Sign(strLead)) / 2) + FIntConst.OneHalf;
		}

		#endregion

		/// <summary>
		/// A class rather than a struct, so the grid cells can be changed in place through a local
		/// reference.
		/// </summary>
		public class ArmyMapValues
		{
			public FInt Cluster, Value, Protection;
		}
		#endregion


	}
}
