/*
 * Keeps the party's players in two lists, confirmed Members and Pending, on one shared static
 * instance reached through Active. Add and AddPending both reject an entry that has the same
 * PlayerId and gamepad index as any entry in either list. Add also fills in a missing faction and
 * raises the static OnAddPlayer event. Remove takes a PlayerId out of both lists but raises
 * OnRemovePlayer only for entries taken from Members. Lookups by id or gamepad search Members
 * first and then Pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Armada
{
	public class Party
	{
		public const int MAX_PARTY_MEMBERS = 4;

		/// <summary>
		/// One party seat, tying a PlayerId to a gamepad index. The constructor leaves Faction
		/// null; Add fills it in later.
		/// </summary>
		public class Member
		{
			public PlayerId Id;
			public ArmadaData.Entities.FactionData Faction;
			public bool Local;
			public int GamepadIndex;

			public Member(PlayerId id, int gamepadIndex, bool local)
			{
				Id = id;
				Local = local;
				GamepadIndex = gamepadIndex;
			}

			public string ToDebugString()
			{
				return string.Format("{{ PlayerId={0}, GamepadIndex={1} }} ", Id.ToDebugString(), GamepadIndex);
			}
		}

		public delegate void PartyEvent(Member player);
		/// <summary>
		/// The events are static, so subscribers hear about adds and removals on every Party
		/// instance, not only Active. OnAddPlayer is raised only by Add, never by AddPending.
		/// </summary>
		public static event PartyEvent OnRemovePlayer;
		public static event PartyEvent OnAddPlayer;

		public List<Member> Members = new List<Member>();

		/// <summary>
		/// Pending entries count toward duplicate checks and gamepad lookups, but adding or
		/// removing them raises no event.
		/// </summary>
		public List<Member> Pending = new List<Member>();

		private static Party _active = new Party();
		public static Party Active { get { return _active; } }

		/// <summary>
		/// Returns the first entry in Active.Members, or PlayerId.Nil when the party is empty.
		/// Because Add only appends, this is the earliest surviving member.
		/// </summary>
		public static PlayerId PrimaryLocalPlayer
		{
			get
			{
				if (Active.Members.Count > 0)
				{
					return Active.Members[0].Id;
				}

				return PlayerId.Nil;
			}
		}

		public bool Add(Member member)
		{
			ArmadaDebug.DebugTools.Write(
				"GA_Log: Party.Add(memeber={0} ({1}) ) called",
				member.Id,
				member.Id.Name,
				ArmadaDebug.DebugTools.Categories.CustomLobbyEvents,
				ArmadaDebug.DebugTools.Importance.VERBOSE);

			//
			// We need to set faction because this could be a remote member add
			if (member.Faction == null)
			{
				// A member arriving without a faction gets the faction that the locally stored
				// options select, looked up by index in the active data set.
				member.Faction = ArmadaData.DataSet.Active.Factions[ArmadaData.OptionsData.Active.Player.ActiveFaction];
			}

			// Check for existing
			if (_Exists(member))
			{
				// A duplicate is logged only when the error level is enabled, but the exception is
				// thrown either way. So Add never returns false, and callers must check for
				// duplicates first or catch the exception.
				var level = ArmadaDebug.DebugTools.Error(ArmadaDebug.DebugTools.Categories.None);
				if (level.HasValue)
				{
					level.Value.Emit("Tried to add a member to party that was already contained (member={0}).", member.ToDebugString());
				}
				throw new Exception();
			}

			Members.Add(member);

			// Copying the delegate to a local first means an unsubscribe between the null check
			// and the call cannot leave a null handler.
			var handler = OnAddPlayer;
			if (handler != null)
				handler(member);

			return true;
		}

		/// <summary>
		/// Unlike Add, this reports a duplicate by returning false. It also sets no faction and
		/// raises no event.
		/// </summary>
		public bool AddPending(Member member)
		{
			if (_Exists(member))
			{
				ArmadaDebug.DebugTools.WriteLine(string.Format("Tried to add a pending member to party that was already contained (member={0}).", member.ToDebugString()),
					ArmadaDebug.DebugTools.Categories.CustomLobbyEvents,
					false,
					ArmadaDebug.DebugTools.Importance.ERROR);
				return false;
			}

			Pending.Add(member);
			return true;
		}

		public void Remove(PlayerId pid)
		{
			for (var i = 0; i < Members.Count; i++)
			{
				var member = Members[i];
				if (member.Id == pid)
				{
					Members.RemoveAt(i);
					// Stepping i back after RemoveAt makes the loop check the element that slid
					// into slot i. This way every entry with this PlayerId is removed, for example
					// the same id on two gamepads.
					i--;

					var handler = OnRemovePlayer;
					if (handler != null)
					{
						handler(member);
					}
				}
			}

			for (var i = 0; i < Pending.Count; i++)
			{
				if (Pending[i].Id == pid)
				{
					Pending.RemoveAt(i);
					i--;
				}
			}
		}

		public void Clear()
		{
			Members.Clear();
			Pending.Clear();
		}

		/// <summary>
		/// Members take precedence over Pending. The result is -1 when the id is in neither list.
		/// </summary>
		public int GetGamepadIndex(PlayerId id)
		{
			Member target = Members.Find((m) => m.Id == id);
			if(target != null)
			{
				return target.GamepadIndex;
			}

			target = Pending.Find((p) => p.Id == id);
			if(target != null)
			{
				return target.GamepadIndex;
			}

			return -1;
		}

		/// <summary>
		/// Returns the first entry using this gamepad, checking Members before Pending, or null if
		/// none. Only the Members loop writes verbose log lines.
		/// </summary>
		public Member GetMemberUsingGamepad(int gamepadIndex)
		{
			ArmadaDebug.DebugTools.Write(
				"GA_Log: Party.GetMemberUsingGamepad(gamepadIndex = {0}) called",
				gamepadIndex,
				ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, 
				ArmadaDebug.DebugTools.Importance.VERBOSE);

			ArmadaDebug.DebugTools.Write(
				"GA_Log:      Members.Count = {0}",
				Members.Count,
				ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, 
				ArmadaDebug.DebugTools.Importance.VERBOSE);

			ArmadaDebug.DebugTools.Write(
				"GA_Log:      Pending.Count = {0}",
				Pending.Count,
				ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, 
				ArmadaDebug.DebugTools.Importance.VERBOSE);

			foreach(var m in Members)
			{
				ArmadaDebug.DebugTools.Write(
					"GA_Log:      m.Id = {0}",
					m.Id,
					ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, 
					ArmadaDebug.DebugTools.Importance.VERBOSE);

				ArmadaDebug.DebugTools.Write(
					"GA_Log:      m.GamepadIndex = {0}",
					m.GamepadIndex,
					ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, 
					ArmadaDebug.DebugTools.Importance.VERBOSE);

				if (m.GamepadIndex == gamepadIndex)
				{
					return m;
				}
			}

			foreach(var p in Pending)
			{
				if (p.GamepadIndex == gamepadIndex)
				{
					return p;
				}
			}

			return null;
		}

		/// <summary>
		/// An entry is a duplicate only when both the gamepad index and the PlayerId match, so the
		/// same id on another gamepad is allowed. PlayerId equality compares Slot and NetId but not
		/// Name.
		/// </summary>
		private bool _Exists(Member member)
		{
			foreach (var m in Members)
			{
				if (m.GamepadIndex == member.GamepadIndex && m.Id == member.Id)
				{
					return true;
				}
			}

			foreach (var p in Pending)
			{
				if (p.GamepadIndex == member.GamepadIndex && p.Id == member.Id)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Writes both lists to the console, each entry's fields indented inside braces.
		/// </summary>
		public void Print()
		{
			var sb = new StringBuilder();
			sb.AppendFormat("Party({0},{1})=\n", Members.Count, Pending.Count);
			sb.AppendLine("{");

			for (int i = 0; i < Members.Count; ++i)
			{
				sb.AppendFormat("   Member[{0}]=\n", i);
				sb.AppendLine("   {");

				var member = Members[i];
				sb.AppendFormat("      Id            : {0}\n", member.Id.ToDebugString());
				sb.AppendFormat("      Faction       : {0}\n", member.Faction);
				sb.AppendFormat("      Local         : {0}\n", member.Local);
				sb.AppendFormat("      GamepadIndex  : {0}\n", member.GamepadIndex);

				sb.AppendLine("   }");
			}

			for (int i = 0; i < Pending.Count; ++i)
			{
				sb.AppendFormat("   Pending[{0}]=\n", i);
				sb.AppendLine("   {");

				var member = Pending[i];
				sb.AppendFormat("      Id            : {0}\n", member.Id.ToDebugString());
				sb.AppendFormat("      Faction       : {0}\n", member.Faction);
				sb.AppendFormat("      Local         : {0}\n", member.Local);
				sb.AppendFormat("      GamepadIndex  : {0}\n", member.GamepadIndex);

				sb.AppendLine("   }");
			}

			sb.AppendLine("}");

			System.Console.WriteLine(sb);
		}
	}
}
