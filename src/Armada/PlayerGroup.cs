/*
 * Keeps the list of players in the match on a lazily created shared instance, Active. Add and
 * Remove raise listener events, and Reset empties the list through Remove so every removal is
 * announced. The remaining members are queries: local human players, the distinct teams they
 * belong to, and lookups by army index or gamepad that skip observers.
 */
using Armada.Utils;
using ArmadaData;
using ArmadaData.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Armada
{
	public class PlayerGroup
	{
		public static PlayerGroup Active
		{
			get
			{
				// The shared group is created on first access rather than at type load.
				if (_active == null) { _active = new PlayerGroup(); }
				return _active;
			}
		}
		private static PlayerGroup _active;

		public EventListener<Player> OnRemovePlayer = new EventListener<Player>();
		public EventListener<Player> OnAddPlayer = new EventListener<Player>();

		public List<Player> Players = new List<Player>();

		public bool Add(Player player)
		{
			// Duplicate detection applies only to humans and compares Identity by Slot and NetId.
			// A rejected player is not added and raises no event; bots are added even when their
			// identity matches.
			if (!player.IsBot && Players.Find(p => p.Identity == player.Identity) != null) { return false; }
			Players.Add(player);
			OnAddPlayer.FireEvent(this, player);
			return true;
		}

		public void Remove(Player player)
		{
			if (player == null) { return; }
			// OnRemovePlayer fires after the removal attempt whether or not the list held the
			// player.
			Players.Remove(player);
			OnRemovePlayer.FireEvent(this, player);
		}

		public void Reset()
		{
			// Removing from the front one at a time lets each removal raise its event. The loop
			// ends because every Remove call shrinks the list.
			while (Players.Count > 0)
			{
				Remove(Players[0]);
			}
		}

		/// <summary>
		/// Returns the first local non-bot player, or null.
		/// </summary>
		public Player LocalPlayer { get { return Players.Find(p => p.Local && p.IsBot == false); } }

		public List<Player> LocalPlayers { get { return Players.Where(p => p.Local && p.IsBot == false).ToList(); } }

		public IEnumerable<int> GetLocalTeams(Session session)
		{
			// Each local human maps to -1 when observing or when the session has no faction for
			// it, and otherwise to its faction's team; Distinct then removes repeats. For example,
			// two players on team 1 plus an observer give {1, -1}.
			var teams = LocalPlayers.Select(a => a.IsObserver(session) ? -1 : (a.GetFaction(session) == null ? -1 : a.GetFaction(session).Team)).Distinct();
			if (teams.Count() > 0) { return teams; }
			else
			{
				// With no local humans, the result is {-1} rather than an empty sequence.
				IEnumerable<int> tmp = new List<int> { -1 };
				return tmp;
			}
		}

		/// <summary>
		/// Returns the first non-observer on this army index, or null.
		/// </summary>
		public Player FindByArmy(int armyIndex)
		{
			for (int i = 0; i < Players.Count; i++)
			{
				Player player = Players[i];
				if (!player.Observer)
				{
					if (player.ArmyIndex == armyIndex)
					{
						return player;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Find a player by the unified gamepad index
		/// </summary>
		public Player FindByGamepad(int gamepad)
		{
			// Bots, remote players and local humans without a party seat all report gamepad -1. So
			// a search for -1 returns the first such non-observer.
			for (int i = 0; i < Players.Count; i++)
			{
				var player = Players[i];
				if (!player.Observer)
				{
					if (player.GetGamepadIndex() == gamepad)
					{
						return player;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Writes every player's fields to the console.
		/// </summary>
		public void Print()
		{
			Console.Write("PlayerGroup({0})=\n", Players.Count);
			Console.Write("{\n");

			for (int i = 0; i < Players.Count; ++i)
			{
				Console.Write("   Players[{0}]=\n", i);
				Console.Write("   {\n");

				var p = Players[i];
				Console.Write("      Identity                   : {0}\n", p.Identity.ToDebugString());
				Console.Write("      IsBot                      : {0}\n", p.IsBot);
				Console.Write("      Observer                   : {0}\n", p.Observer);
				Console.Write("      Deck                       : {0}\n", p.Deck.NullOrToString());
				Console.Write("      ArmyIndex                  : {0}\n", p.ArmyIndex);
				Console.Write("      FactionId                  : {0}\n", p.FactionId);
				Console.Write("      Personality                : {0}\n", p.Personality.NullOrToString());
				Console.Write("      Team                       : {0}\n", p.Team);
				Console.Write("      FlagSymbol                 : {0}\n", p.Flag);
				Console.Write("      UnitBindings               : {0}\n", p.UnitBindings.NullOrToString());
				Console.Write("      LobbyState                 : {0}\n", p.LobbyState);
				Console.Write("      RequestWorld               : {0}\n", p.RequestWorld);
				Console.Write("      RequestWorldRandom         : {0}\n", p.RequestWorldRandom);
				Console.Write("      RequestWorldRandomClass    : {0}\n", p.RequestWorldRandomClass);
				Console.Write("      Stats                      : {0}\n", p.Stats.NullOrToString());
				Console.Write("      Local                      : {0}\n", p.Local);

				Console.WriteLine("   }\n");
			}

			Console.WriteLine("}\n");
		}
	}
}
