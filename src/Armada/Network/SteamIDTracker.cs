using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Galaxy.Api;
using Steamworks;

namespace Armada.Network
{
	/* This class is awkward; but it's the easiest place to store this information. The actual id map is in the OfflineServiceLayer; but
	 * setting/retrieving that info happens in various places and it's not worth cooking alternate mechanism (e.g. removing the static 
	 * semantics of this class) to get this information in and out efficiently. So from a design stance it's certainly just a 'good enough'
	 * decision.
	 */
	internal static class SteamIDTracker
	{
		private class SteamUserInfo
		{
			public ulong m_steamId; //NOTE: It's 'ulong' because that's how Galaxy stores IDs, but it really should be CSteamID.
			public string m_username;
		};

		/// <summary>
		/// Maps a Galaxy id to a Steam id and name. Every access that touches the dictionary is
		/// Synchronized on the class type.
		/// </summary>
		private static Dictionary<ulong, SteamUserInfo> m_idMap = new Dictionary<ulong, SteamUserInfo>();

		[MethodImpl(MethodImplOptions.Synchronized)]
		public static void PutSteamID(ulong galaxyId, ulong steamId)
		{
			// A zero Steam id is never stored, because GetSteamID uses 0 to mean not found.
			if (steamId != 0)
			{
				if (m_idMap.ContainsKey(galaxyId))
				{
					m_idMap[galaxyId].m_steamId = steamId;
				}
				else
				{
					m_idMap[galaxyId] = new SteamUserInfo {m_steamId = steamId, m_username = null};
				}
			}
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public static void PutSteamName(ulong galaxyId, string username)
		{
			// A name is only stored for an id that is already mapped; otherwise it is dropped.
			if (m_idMap.ContainsKey(galaxyId))
			{
				m_idMap[galaxyId].m_username = username;
			}
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public static string GetSteamName(ulong galaxyId)
		{
			if (m_idMap.ContainsKey(galaxyId))
			{
				return m_idMap[galaxyId].m_username;
			}
			return null;
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public static void RemoveSteamID(ulong galaxyId)
		{
			m_idMap.Remove(galaxyId);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public static ulong GetSteamID(ulong galaxyId)
		{
			SteamUserInfo user = null;
			return (m_idMap.TryGetValue(galaxyId, out user) && user != null) ? user.m_steamId : 0;
		}

		/// <summary>
		/// Returns a CSteamID of 0 when no mapping exists.
		/// </summary>
		public static CSteamID GetSteamID(GalaxyID galaxyId)
		{
			return new CSteamID(GetSteamID(galaxyId.ToUint64()));
		}

		public static void PutSteamID(GalaxyID galaxyId, CSteamID steamId)
		{
			PutSteamID(galaxyId.ToUint64(), steamId.m_SteamID);
		}

		[MethodImpl( MethodImplOptions.Synchronized )]
		public static void Clear()
		{
			m_idMap.Clear();
		}
	} //class
} //namespace
