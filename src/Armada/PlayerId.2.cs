/*
 * Identifies a game participant by network id, slot and display name, as a value type. The static
 * factories build bots, network players, guests of another player and players in an explicit slot,
 * each through the one private constructor. ReadXml and WriteXml store the three fields as
 * attributes of a single element. Equality and hashing use only Slot and NetId, so the name never
 * affects comparisons.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using Microsoft.Xna.Framework;

using ArmadaData;

using Armada.Network;

namespace Armada
{
	public struct PlayerId : IXmlSerializable
	{
		//--------------------------------------------------------------------------------------------------------------------------------------------

		public static PlayerId Bot(int botIndex)
		{
			// The label shown in the name is the index minus the offset, e.g. botIndex 6 gives
			// label 1; the slot keeps the raw index and the NetId is Nil.
			int botLabel = botIndex - BOT_PLAYER_OFFSET; // PURELY COSMETIC

			PlayerId output= new PlayerId(NetPlayerId.Nil, ArmadaData.Localization.Format(LocString.BotName_CPU,botLabel.ToString()), botIndex);
			return output;
		}

		public static PlayerId Player(NetPlayerId netPlayerId, string name)
		{
			// Every player built here gets slot 4, so two such players with the same NetId compare
			// equal.
			PlayerId output = new PlayerId(netPlayerId, name, PLAYER_IN_CHARGE_NETWORK_GAMEPAD);
			return output;
		}

		//--------------------------------------------------------------------------------------------------------------------------------------------

		public static PlayerId Guest(PlayerId guestOf, int guestIndex)
		{
			// A guest shares its host's NetId and is told apart by slot, which is the guest index;
			// e.g. host name "Red" with index 2 gives "Red 2".
			PlayerId output= new PlayerId(guestOf.NetId, string.Format("{0} {1}",guestOf.Name,guestIndex), guestIndex);
			return output;
		}

		public static PlayerId PlayerEx(NetPlayerId netPlayerId, string netPlayerName, int slot)
		{
			PlayerId output= new PlayerId(netPlayerId, netPlayerName, slot);
			return output;
		}

		//--------------------------------------------------------------------------------------------------------------------------------------------

		public const int PLAYER_IN_CHARGE_NETWORK_GAMEPAD = 4;

		public static readonly int BOT_PLAYER_OFFSET = 5;

		//--------------------------------------------------------------------------------------------------------------------------------------------

		public NetPlayerId NetId;

		public int Slot;
		
		public string Name;

		//--------------------------------------------------------------------------------------------------------------------------------------------

		public static readonly PlayerId		Nil				= new PlayerId(NetPlayerId.Nil, "Null", 0);
		public static readonly string		UnknownName		= "[unknown]";

		//--------------------------------------------------------------------------------------------------------------------------------------------

		private PlayerId(NetPlayerId netPlayerId, string netPlayerName, int slot)
		{
			NetId= netPlayerId;
			Name= netPlayerName;
			Slot= slot;
		}

		[Obsolete]
		public override string ToString()
		{
			// Returns only the NetId handle, so ids differing only in slot give the same text;
			// ToDebugString shows all three fields.
			return NetId.Handle.ToString();
		}

		public string ToDebugString()
		{
			return string.Format("{{ NetId={0}, Slot={1}, Name={2} }} ", NetId, Slot, Name);
		}

		//--------------------------------------------------------------------------------------------------------------------------------------------

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			// A missing Name attribute leaves Name null, and an unparsable Slot leaves Slot at 0
			// because TryParse writes 0 on failure.
			Name=			reader.GetAttribute("Name");
			int.TryParse(	reader.GetAttribute("Slot"),out Slot);

			int iId;
			// An Id that does not parse leaves NetId as it was; one that does is rebuilt through
			// NetPlayerId.Offline from the integer handle that WriteXml wrote.
			if(int.TryParse(reader.GetAttribute("Id"),out iId))
			{
				NetId = NetPlayerId.Offline(iId);
			}
		}

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteAttributeString("Name",Name);
			writer.WriteAttributeString("Slot",Slot.ToString());
			writer.WriteAttributeString("Id",NetId.Handle.ToString());
		}

		//--------------------------------------------------------------------------------------------------------------------------------------------

		public bool Equals(PlayerId obj)
		{
			// Name is left out, so a renamed player still matches its old id.
			return obj.Slot == Slot && obj.NetId.Equals(NetId);
		}

		public override bool Equals(object obj)
		{
			if (!(obj is PlayerId)) return false;
			return Equals((PlayerId)obj);
		}

		public static bool operator ==(PlayerId id1, PlayerId id2)
		{
			return id1.Equals(id2);
		}

		public static bool operator !=(PlayerId id1, PlayerId id2)
		{
			return !id1.Equals(id2);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// Hashes the same two fields that Equals compares, keeping equal ids in the same
				// dictionary bucket.
				int hash = 23;
				hash = hash * 31 + Slot.GetHashCode();
				hash = hash * 31 + NetId.GetHashCode();
				return hash;
			}
		}

		//--------------------------------------------------------------------------------------------------------------------------------------------
	}
}
