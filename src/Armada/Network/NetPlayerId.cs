/*
 * Identifies a player by a 64-bit handle tagged as offline, online or invalid, and converts it to
 * a GalaxyID when needed. Equality, hashing and validity look at the handle alone, so Offline(5)
 * and Online(5) compare equal, and any id with handle 0, including Nil, is invalid.
 */
using Galaxy.Api;

namespace Armada.Network
{
	public struct NetPlayerId
	{
		private readonly ulong _handle;
		private readonly IdType _type;

		private NetPlayerId(ulong handle, IdType type)
		{
			_handle = handle;
			_type = type;
		}

		public static readonly NetPlayerId Nil = new NetPlayerId(0, IdType.Invalid);

		public static NetPlayerId Offline(int offlineUserId)
		{
			// A negative id sign-extends, so Offline(-1) gets handle 18446744073709551615.
			return new NetPlayerId((ulong) offlineUserId, IdType.Offline);
		}

		public static NetPlayerId Online(ulong onlineAccountId)
		{
			return new NetPlayerId(onlineAccountId, IdType.Online);
		}

		public static NetPlayerId Copy(NetPlayerId nid)
		{
			return new NetPlayerId(nid._handle, nid._type);
		}

		public bool IsValid()
		{
			return _handle != 0;
		}

		public IdType IdType
		{
			get { return _type; }
		}

		public GalaxyID Native
		{
			get { return new GalaxyID(_handle); }
		}

		public ulong Handle
		{
			get { return _handle; }
		}

		public bool Equals(NetPlayerId obj)
		{
			return obj._handle == _handle;
		}

		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is NetPlayerId))
				return false;

			return ((NetPlayerId) obj)._handle == _handle;
		}

		public static bool operator ==(NetPlayerId a, NetPlayerId b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(NetPlayerId a, NetPlayerId b)
		{
			return !a.Equals(b);
		}

		public override int GetHashCode()
		{
			return _handle.GetHashCode();
		}

		public override string ToString()
		{
			return _handle.ToString();
		}
	}
}
