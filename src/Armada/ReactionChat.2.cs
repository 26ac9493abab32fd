using System.Collections.Generic;
using System.Globalization;
using ArmadaData;

namespace Armada
{
    public delegate void ReactionChatHandler(ReactionChat.ChatType type, int team, string message);

    public class ReactionChat
    {
        /// <summary>
        /// DecodeChatMessage indexes this table directly, so every value it can receive needs an
        /// entry here or the lookup throws.
        /// </summary>
        public static readonly Dictionary<ChatType, string> ChatMessageLookup = new Dictionary<ChatType, string>()
        {{ChatType.TYPE_Up, "Ally Chat"},
         {ChatType.UP_Up, "I'm Attacking!"},
         {ChatType.UP_Left, "I'm Expanding!"},
         {ChatType.UP_Right, "Help Me!"},
         {ChatType.UP_Down, "I'm Defending!"},
         {ChatType.TYPE_Left, "Ally Chat"},
         {ChatType.LEFT_Up, "I'm Attacking!"},
         {ChatType.LEFT_Left, "I'm Expanding!"},
         {ChatType.LEFT_Right, "Help Me!"},
         {ChatType.LEFT_Down, "I'm Defending!"},
         {ChatType.TYPE_Right, "Ally Chat"},
         {ChatType.RIGHT_Up, "I'm Attacking!"},
         {ChatType.RIGHT_Left, "I'm Expanding!"},
         {ChatType.RIGHT_Right, "Help Me!"},
         {ChatType.RIGHT_Down, "I'm Defending!"},
         {ChatType.TYPE_Down, "Ally Chat"},
         {ChatType.DOWN_Up, "I'm Attacking!"},
         {ChatType.DOWN_Left, "I'm Expanding!"},
         {ChatType.DOWN_Right, "Help Me!"},
         {ChatType.DOWN_Down, "I'm Defending!"}};

        /// <summary>
        /// High nibble is the chord (1 to 4) and low nibble the option (0 for the category, 1 to 4
        /// for messages); for example, 0x23 is the Left chord with option 3.
        /// </summary>
        public enum ChatType
        {
            //UP Chord === ALLY (the top diamond of the 4 in screenshot mockup)
            TYPE_Up = 0x10,     //Up Chord
            UP_Up = 0x11,       //Up Chord + Up = (list) I'm Attacking
            UP_Left = 0x12,     //Up Chord + Left = (list) I'm Expanding
            UP_Right = 0x13,    //Up Chord + Right = (list) Help Me
            UP_Down = 0x14,     //Up Chord + Down = (list) I'm Defending

            //LEFT
            TYPE_Left = 0x20,        //Left Chord
            LEFT_Up = 0x21,          //Left Chord + Up = (list) I'm Attacking
            LEFT_Left = 0x22,        //Left Chord + Left = (list) I'm Expanding
            LEFT_Right = 0x23,       //Left Chord + Right = (list) Help Me
            LEFT_Down = 0x24,        //Left Chord + Down = (list) I'm Defending

            //RIGHT
            TYPE_Right = 0x30,       //Right Chord
            RIGHT_Up = 0x31,         //Right Chord + Up = (list) I'm Attacking
            RIGHT_Left = 0x32,       //Right Chord + Left = (list) I'm Expanding
            RIGHT_Right = 0x33,      //Right Chord + Right = (list) Help Me
            RIGHT_Down = 0x34,       //Right Chord + Down = (list) I'm Defending

            //DOWN (the bottom diamond of the 4)
            TYPE_Down = 0x40,        //Down Chord
            DOWN_Up = 0x41,          //Down Chord + Up = (list) I'm Attacking
            DOWN_Left = 0x42,        //Down Chord + Left = (list) I'm Expanding
            DOWN_Right = 0x43,       //Down Chord + Right = (list) Help Me
            DOWN_Down = 0x44        //Down Chord + Down = (list) I'm Defending
        };

        /// <summary>
        /// These direction values start at 0 and do not match the chord values 1 to 4 in the high
        /// nibble of ChatType.
        /// </summary>
        static byte UP = 0x0;
        static byte RIGHT = 0x1;
        static byte DOWN = 0x2;
        static byte LEFT = 0x3;

        static byte _chord = 0;

        const int CHAT_TIMEOUT = 5;
        static FInt _chatTimer;

        /// !<A static event that sends a message upon a certain chat is sent through in all machines that are connected>

        public static event ReactionChatHandler EventReactionChatMessage;

        //passes back an encoded hex blob from the Input.

        public static string DecodeChatMessage(string encodedChatType)
        {
            // Throws on text that is not hex or that exceeds 0xFF, and on a value missing from
            // ChatMessageLookup.
            byte encChatType = byte.Parse(encodedChatType, NumberStyles.HexNumber);
            ChatType chatType = (ChatType)encChatType;
            return GetTranslatedChatMessage(ChatMessageLookup[chatType]); //send back the lookup message for the translated string table
        }

        /// !<Decodes a hex encoded chat type into its type, team and translated message>
        public static void DecodeChatMessage(string encodedChatType, out ChatType type, out int team, out string message)
        {
            byte encChatType = byte.Parse(encodedChatType, NumberStyles.HexNumber);
            type = (ChatType)encChatType;

            // team is parsed from the same string as type, so it holds the whole encoded byte, for
            // example 0x23 gives 35.
            team = byte.Parse(encodedChatType, NumberStyles.HexNumber);

            message = GetTranslatedChatMessage(ChatMessageLookup[type]); //send back the lookup message for the translated string table
        }

        /// !<converts internalStringData into something useable>
        public static string GetTranslatedChatMessage(string key)
        {
            return key;
        }

        ///Encodes the chat inputs to send as a two-digit hex string.
        public static string EncodeChatMessage(byte type)
        {
            // Always two uppercase hex digits, for example 0x41 gives "41", which round-trips
            // through DecodeChatMessage.
            return type.ToString("X2");
        }

        ///Uses the chord (1-4) to determine which chord we are flyover'ing. Returns a list of available options.
        ///UP, LEFT, RIGHT, DOWN.
        public static List<string> GetCurrentChatOptions()
        {
            List<string> chatList = new List<string>();

            // With _chord outside 1 to 4 the list comes back empty; when filled it holds the
            // category name followed by four messages.
            if (_chord > 0 && _chord <= 4)
            {
                byte baseChat = (byte)(_chord << 4); //combine chord with previous chord values

                chatList.Add(DecodeChatMessage(EncodeChatMessage(baseChat)));

                for (int i = 1; i <= 4; i++)
                {
                    byte newChat = (byte)(baseChat | i);
                    string newChatString = DecodeChatMessage(EncodeChatMessage(newChat));

                    chatList.Add(newChatString);
                }
            }
            return chatList;
        }

        public static string GetChatCategoryName(ChatType type)
        {
            // Masking off the low nibble maps any message to its category entry, for example 0x23
            // gives 0x20.
            return DecodeChatMessage(EncodeChatMessage((byte)((byte)type & 0xF0)));
        }

        /// Returns true if a chose chat message is type TypeTeam (shift+ARROW_UP, ARROW_DOWN, ARROW_LEFT, ARROW_RIGHT)
        ///We include Team type as a "special" teamChat state - because it boots
        ///the client up into the context menu. It'll pop open the list of chat menus 
        ///that are strictly within the domain of "team" chat (or specific chats targeted
        ///for individuals (see options within ChatType)
        public static bool IsChatTeamOnly(ChatType type)
        {
            // Any value whose high nibble is 1 to 4 counts, so every defined ChatType returns
            // true.
            byte tType = (byte)((byte)type & 0xF0);
            ChatType chatType = (ChatType)tType;

            return (chatType == ChatType.TYPE_Right ||
                    chatType == ChatType.TYPE_Left ||
                    chatType == ChatType.TYPE_Up ||
                    chatType == ChatType.TYPE_Down);
        }

        public static void Update(FInt dt, int gamepadIndex, Session session)
        {
        }
    }
}
