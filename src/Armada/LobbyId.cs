using Galaxy.Api;
using System;

namespace Armada
{
	//
	// Summary:
	//     Represents a unique identifier for a type of lobby.
	public struct LobbyId : IEquatable<LobbyId>
	{
		/// <summary>
		/// Nil wraps id 0, which IsValid, IsNull and NotNull all treat as the invalid value.
		/// </summary>
		public static readonly LobbyId Nil = new LobbyId(0uL);

		private readonly ulong _nativeId;

		//
		// Summary:
		//     Initializes a new instance of the Armada.LobbyId structure.
		//
		//
		// Parameters:
		//   id:
		//     The persistent identifier for this type of lobby.
		public LobbyId(ulong id)
		{
			_nativeId = id;
		}

		//
		// Summary:
		//     Checks whether this identifier is valid.
		//
		// Returns:
		//     Returns true if this identifier is valid.
		public bool IsValid()
		{
			return _nativeId != 0;
		}

		//
		// Summary:
		//     Checks whether this identifier is null (invalid).
		//
		// Returns:
		//     Returns true if this identifier is null (invalid).
		public bool IsNull()
		{
			return _nativeId == 0;
		}

		//
		// Summary:
		//     Checks whether this identifier is not null (invalid).
		//
		// Returns:
		//     Returns true if this identifier is not null (invalid).
		public bool NotNull()
		{
			return _nativeId != 0;
		}

		//
		// Summary:
		//     The native handle of a Galaxy lobby.
		public GalaxyID Native
		{
			get
			{
				// A Galaxy error while wrapping the id is logged and swallowed, so callers never
				// see it and get a default GalaxyID instead.
				try
				{
					return new GalaxyID(_nativeId);
				}
				catch (GalaxyInstance.Error err)
				{
					ArmadaDebug.DebugTools.Warn("LobbyId::Native: " + err,
						ArmadaDebug.DebugTools.Categories.SteamAPI);
				}

				return new GalaxyID();
			}
		}

		public ulong Handle
		{
			get { return _nativeId; }
		}

		public override bool Equals(object obj)
		{
			return (obj != null) && (obj is LobbyId) && Equals((LobbyId)obj);
		}

		public bool Equals(LobbyId obj)
		{
			return this._nativeId == obj._nativeId;
		}

		public static bool operator ==(LobbyId a, LobbyId b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(LobbyId a, LobbyId b)
		{
			return !(a.Equals(b));
		}

		/// <summary>
		/// Equality and hashing both use only the raw id, so equal ids always hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return _nativeId.GetHashCode();
		}

		public override string ToString()
		{
			return _nativeId.ToString();
		}
	}
}
