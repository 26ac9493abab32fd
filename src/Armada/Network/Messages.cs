/*
 * Defines the fixed-layout messages exchanged between peers, each a packed struct whose first byte
 * is a MessageType tag set by its constructor. Pack = 1 and ByValArray sizes keep every struct's
 * marshaled size constant, so a receiver can read the tag, pick the matching struct and unmarshal
 * that many bytes. Variable data such as chat text, lobby keys and request payloads is copied into
 * fixed arrays and truncated or zero-padded to fit.
 */
using ArmadaData;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Armada.Network
{
	public class Messages
	{
		/// <summary>
		/// The tag is one byte on the wire. Invalid is 0, so a zeroed buffer reads as no message;
		/// numbering resumes at 4 for GameInput, so 3 is unassigned.
		/// </summary>
		public enum MessageType : byte
		{
			Invalid = 0,
			Introduction,
			StartGame,
			GameInput = 4,
			GameInputWithHash,
			GameInputAck,
			LobbyPlayerChange,
			LobbyPlayerRequest,
			LobbyData,
			InitLobby,
			LobbyChat,
			LobbyUpdate
		};

		// NOTE: these structures are sent over the network and are byte packed to
		// ensure they are a consistent size across all platforms.

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct MsgIntroduction
		{
			public byte MType;

			public MsgIntroduction(bool init)
			{
				MType = (byte)MessageType.Introduction;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct MsgInitLobby
		{
			public byte MType;
			public byte LocalIndex;
			/// <summary>
			/// The array always marshals as five slots, whatever the lobby size.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
			public ulong[] Players;

			public MsgInitLobby(int localIndex, List<PlayerId> players)
			{
				MType = (byte)MessageType.InitLobby;
				LocalIndex = (byte)localIndex;
				// Slots past players.Count stay zero, and the list must hold at most five players
				// or the loop indexes past the array.
				Players = new ulong[5];
				for (int i = 0; i < players.Count; ++i)
				{
					Players[i] = players[i].NetId.Handle;
				}
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct MsgLobbyPlayerChange
		{
			public byte MType;
			public ulong ID;
			/// <summary>
			/// With no MarshalAs, a bool field marshals as a 4-byte value, so this struct is 1 + 8
			/// + 4 = 13 bytes.
			/// </summary>
			public bool Add;

			public MsgLobbyPlayerChange(PlayerId id, bool add)
			{
				MType = (byte)MessageType.LobbyPlayerChange;
				ID = id.NetId.Handle;
				Add = add;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct MsgLobbyPlayerRequest
		{
			public byte MType;
			/// <summary>
			/// Only the first DataLength bytes of Data are meaningful; the rest is padding.
			/// </summary>
			public int DataLength;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
			public byte[] Data; // This should always be the same size to keep it easier with the structure byte count.

			public MsgLobbyPlayerRequest(byte[] data, int dataLength)
			{
				MType = (byte)MessageType.LobbyPlayerRequest;
				DataLength = dataLength;
				Data = new byte[256];
				// CopyTo throws if the source holds more than 256 bytes.
				data.CopyTo(Data, 0);
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct MsgLobbyChat
		{
			public byte MType;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=256)]
			public char[] Msg;

			public MsgLobbyChat(string msg)
			{
				Msg = new char[256];
				MType = (byte)MessageType.LobbyChat;
				// Text past 256 characters is dropped; shorter text leaves the remaining
				// characters as zero.
				msg.CopyTo(0, Msg, 0, Math.Min(256,msg.Length));
			}
		}

		[StructLayout( LayoutKind.Sequential, Pack = 1 )]
		public struct MsgLobbyData
		{
			public byte MType;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
			public char[] Key;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
			public char[] Value;

			public MsgLobbyData(string key, string value)
			{
				Key = new char[32];
				Value = new char[32];
				MType = (byte)MessageType.LobbyData;
				// Key must be non-null; a null value leaves Value all zeros.
				key.CopyTo(0, Key, 0, Math.Min(32, key.Length));
				if (value != null)
				{
					value.CopyTo(0, Value, 0, Math.Min(32, value.Length));
				}
			}
		}


		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct MsgGameStart
		{
			public byte MType;
			
			/// <summary>
			/// A C# struct cannot declare its own parameterless constructor, so this unused
			/// optional argument lets one exist that sets MType.
			/// </summary>
			public MsgGameStart(bool forCompiler=false)
			{
				MType = (byte)MessageType.StartGame;
			}
		};

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct MsgGameInput
		{
			public byte MType;
			public byte PlayerIndex;
			public uint TimeStamp;
			public Input GameInput;

			public MsgGameInput(uint timeStamp, Input gameInput, byte playerIndex)
			{
				MType = (byte)MessageType.GameInput;
				TimeStamp = timeStamp;
				GameInput = gameInput;
				PlayerIndex = playerIndex;
			}
		};

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct MsgGameInputWithHash
		{
			/// <summary>
			/// Fields marshal in declaration order, so Hash sits between PlayerIndex and TimeStamp
			/// on the wire, and sender and receiver must share this order.
			/// </summary>
			public byte MType;
			public byte PlayerIndex;
			public int Hash;
			public uint TimeStamp;
			public Input GameInput;

			public MsgGameInputWithHash(uint timeStamp, Input gameInput, byte playerIndex, int hash)
			{
				MType = (byte)MessageType.GameInputWithHash;
				TimeStamp = timeStamp;
				GameInput = gameInput;
				Hash = hash;
				PlayerIndex = playerIndex;
			}
		};

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct MsgGameInputAck
		{
			public const uint maxAckIndex = 0xffffffff;
			public byte MType;
			public byte PlayerIndex;
			public uint Start; //start timestamp of inputs this AK references
			public uint End; //end timestamp of inputs this AK references

			public MsgGameInputAck(uint startTimeStamp, uint endTimeStamp, byte playerIndex)
			{
				MType = (byte)MessageType.GameInputAck;
				PlayerIndex = playerIndex;
				// Modulo 0xffffffff leaves every uint unchanged except 0xffffffff itself, which
				// becomes 0; e.g. 5 stays 5 and 4294967295 becomes 0.
				Start = startTimeStamp % maxAckIndex; //start timestamp of messages to acknowledge
				End = endTimeStamp % maxAckIndex; //end timestamp of messages to acknowledge
			}
		};
	}
}//namespace
