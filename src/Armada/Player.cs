/*
 * Holds one match participant's settings, with the fields marked XmlIgnore kept out of XML as
 * runtime-only state. Create fills in a new player, sets every unit binding to -1 and registers
 * the player in PlayerGroup.Active. For a player that is neither local nor a bot, Create also
 * sends an intro through the game client. The player's faction in a running session is looked up
 * by ArmyIndex, and the gamepad index comes from Party.Active.
 */
using Armada.Graphics;
using ArmadaData;
using System.Xml.Serialization;

namespace Armada
{
	public class Player
	{
		public enum Platform
		{
			Unknown = 0,
			PC = 1,
			PS4 = 2,
		};

		public PlayerId Identity;
		public bool IsBot;
		public bool Observer;
		public DataReference<PersonalityData> Personality = new DataReference<PersonalityData>();
		public DeckData Deck;
		/// <summary>
		/// Besides being the start point, ArmyIndex is the key GetFaction uses in the world's
		/// faction table.
		/// </summary>
		public int ArmyIndex;		// Map start point index
		public int FactionId;
		public int Team;
		public int Flag;	        // Symbol
		public Platform PlayerPlatform;
		[XmlIgnore]
		public int[] UnitBindings = new int[10];
		[XmlIgnore]
		public PlayerLobbyState LobbyState;
		[XmlIgnore]
		public int RequestWorld;
		[XmlIgnore]
		public int RequestWorldRandom;
		[XmlIgnore]
		public int RequestWorldRandomClass;
		[XmlIgnore]
		public PlayerStats Stats;
		[XmlIgnore]
		public bool Local;

		public Faction GetFaction(Session session)
		{
			// Observers have no faction. Otherwise the lookup is by ArmyIndex rather than
			// FactionId, and it returns null when nothing matches.
			if (Observer) return null;

			Faction faction = null;
			session.World.Factions.TryGetValue(ArmyIndex, out faction);
			return faction;
		}

		public void SetFaction(int factionId)
		{
			FactionId = factionId;
			if (IsBot)
			{
				// A bot's display name follows its faction's commander name each time the faction
				// changes.
				Identity.Name = DataSet.Active.Factions[factionId].CommanderName;
			}
		}

		public static Player Create(PlayerId identity, bool isLocal, Platform platform, int faction, int flag, DeckData deck, int team, bool observer, bool isBot = false, PersonalityData personality = null)
		{
			var player = new Player();
			player.Identity = identity;
			player.Deck = deck;
			player.Flag = flag;
			player.PlayerPlatform = platform;
			// A negative faction argument leaves FactionId at its default of 0.
			if (faction >= 0)
			{
				player.FactionId = faction;
			}
			player.Team = team;
			player.Observer = observer;
			if (personality != null)
			{
				player.Personality = new DataReference<PersonalityData>(personality);
			}
			if (isBot)
			{
				player.IsBot = true;
			}

			// Bots are treated as local. Only remote humans trigger the intro message.
			if (isLocal || isBot)
			{
				player.Local = true;
			}
			else
			{
				var serviceInUse = PlatformManager.Use.ServiceInUse;
				Singleton<Network.GameClient>.Use.SendIntro(identity);
			}

			for (int i = 0; i < player.UnitBindings.Length; i++)
			{
				// -1 marks each of the ten binding slots as unbound.
				player.UnitBindings[i] = -1;
			}

			// PlayerGroup.Add turns away a second non-bot with an equal Identity, yet the new
			// player is still returned to the caller.
			PlayerGroup.Active.Add(player);
			return player;
		}

		public bool IsObserver(Session session)
		{
			// A player counts as an observer when flagged, when on team -1, or when the session
			// shows its faction is no longer alive.
			if (Observer || Team == -1) return true;
			if (session != null)
			{
				var faction = GetFaction(session);
				if (faction != null && faction.Alive == false)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Get the unified local Gamepad index for this local player (or -1 if not a local player)
		/// </summary>
		public int GetGamepadIndex()
		{
			if (IsBot)
			{
				return -1;
			}

			if (!Local)
			{
				return -1;
			}

			// Only local humans reach this lookup. It yields -1 if their identity is not found in
			// the party.
			return Party.Active.GetGamepadIndex(Identity);
		}

		/// <summary>
		/// Returns PC without checking anything.
		/// </summary>
		public static Player.Platform GetPlatform()
		{
			return Player.Platform.PC;
		}
	}
}
