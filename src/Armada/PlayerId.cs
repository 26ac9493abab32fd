/*
 * A value-type identity for a player, combining a network id, a slot number and a display name.
 * The factory methods choose the slot: bots use their own index, network players use
 * PLAYER_IN_CHARGE_NETWORK_GAMEPAD, and guests reuse the host's NetId with their own index.
 * Equality and hashing use only Slot and NetId and ignore Name. XML form is three attributes;
 * reading rebuilds NetId through NetPlayerId.Offline.
 */
using System;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;

using ArmadaData;

namespace Armada
{
	public struct PlayerId : IXmlSerializable
	{
		public const int PLAYER_IN_CHARGE_NETWORK_GAMEPAD = 4;
		public static readonly int BOT_PLAYER_OFFSET = 5;
		public static readonly PlayerId Nil = new PlayerId(Network.NetPlayerId.Nil, "Null", 0);
		public static readonly string UnknownName = "[unknown]";

		public Network.NetPlayerId NetId;
		public int Slot;
		public string Name;

		public static PlayerId Bot(int botIndex)
		{
			// The displayed bot number is botIndex minus BOT_PLAYER_OFFSET. For example, botIndex
			// 6 gets the CPU name formatted with "1", while the slot stays 6.
			var offset = botIndex - BOT_PLAYER_OFFSET;

			return new PlayerId(Network.NetPlayerId.Nil,
				Localization.Format(ArmadaData.LocString.BotName_CPU, offset.ToString()),
				botIndex);
		}

		public static PlayerId Player(Network.NetPlayerId netPlayerId, string name)
		{
			return new PlayerId(netPlayerId, name, PLAYER_IN_CHARGE_NETWORK_GAMEPAD);
		}

		public static PlayerId Guest(PlayerId guestOf, int guestIndex)
		{
			// A guest shares its host's NetId, so only the slot tells them apart. The name becomes
			// the host's name, a space, and the guest index.
			return new PlayerId(guestOf.NetId, string.Format("{0} {1}", guestOf.Name, guestIndex), guestIndex);
		}

		public static PlayerId PlayerEx(Network.NetPlayerId netPlayerId, string netPlayerName, int slot)
		{
			return new PlayerId(netPlayerId, netPlayerName, slot);
		}

		private PlayerId(Network.NetPlayerId netPlayerId, string netPlayerName, int slot)
		{
			NetId = netPlayerId;
			Name = netPlayerName;
			Slot = slot;
		}

		/// <summary>
		/// Returns only the NetId handle. ToDebugString shows all three fields.
		/// </summary>
		[Obsolete]
		public override string ToString()
		{
			return NetId.Handle.ToString();
		}

		public string ToDebugString()
		{
			return string.Format("{{ NetId={0}, Slot={1}, Name={2} }} ", NetId, Slot, Name);
		}

		#region IXmlSerializable Members

		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			Name = reader.GetAttribute("Name");
			// A missing or non-numeric Slot attribute leaves Slot at 0.
			Int32.TryParse(reader.GetAttribute("Slot"), out Slot);
			var idAttrib = reader.GetAttribute("Id");
			int id;
			// When the Id attribute is missing or cannot be parsed as an int, NetId keeps whatever
			// value it already held.
			if (Int32.TryParse(idAttrib, out id))
			{
				NetId = Network.NetPlayerId.Offline(id);
			}
		}

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteAttributeString("Name", Name);
			writer.WriteAttributeString("Slot", Slot.ToString());
			writer.WriteAttributeString("Id", NetId.Handle.ToString());
		}
		#endregion //IXmlSerializable Members

		public bool Equals(PlayerId obj)
		{
			return obj.Slot == Slot && obj.NetId.Equals(NetId);
		}

		public override bool Equals(Object obj)
		{
			if (obj == null || !(obj is PlayerId)) { return false; }
			return ((((PlayerId)obj).Slot == this.Slot) && ((PlayerId)obj).NetId.Equals(this.NetId));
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
			// Starts at 23 and multiplies by 31 before each field is added. Unchecked lets the
			// arithmetic wrap, and hashing only Slot and NetId matches Equals.
			unchecked
			{
				//Suppress overflow
				int hash = 23;
				hash = (hash * 31) + this.Slot.GetHashCode();
				hash = (hash * 31) + this.NetId.GetHashCode();
				return hash;
			}
		}
	}
}
