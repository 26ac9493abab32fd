/*
 * Runs a two-press reaction chat. Update reads the four chat directions: the first press opens a
 * category, and the second encodes a message byte and raises EventReactionChatMessage with it as
 * two hex digits. The byte's high nibble is the category (1 to 4) and the low nibble is the choice
 * (1 to 4, or 0 for the category header). The decode, option-listing and category helpers all work
 * by parsing that hex back and looking it up in ChatMessageLookup. The open category and its timer
 * are static, so all callers share one chat state.
 */
using System.Collections.Generic;
using ArmadaData;
using ArmadaDebug;

namespace Armada {
  public class ReactionChat {
    public static event ReactionChatHandler EventReactionChatMessage;

    public enum ChatType {
      TYPE_Up = 0x10, //16
	  UP_Up = 0x11, //17
	  UP_Left = 0x12, //18
	  UP_Right = 0x13, //19
	  UP_Down = 0x14, //20
	  TYPE_Left = 0x20, //32
	  LEFT_Up = 0x21, //33
	  LEFT_Left = 0x22, //34
	  LEFT_Right = 0x23, //35
	  LEFT_Down = 0x24, //36
	  TYPE_Right = 0x30, //48
	  RIGHT_Up = 0x31, //49
	  RIGHT_Left = 0x32, //50
	  RIGHT_Right = 0x33, //51
	  RIGHT_Down = 0x34, //52
	  TYPE_Down = 0x40, //64
	  DOWN_Up = 0x41, //65
	  DOWN_Left = 0x42, //66
	  DOWN_Right = 0x43, //67
	  DOWN_Down = 0x44 //68
    };
    
    /// <summary>
    /// Has an entry for every defined ChatType; decoding a byte outside these throws from the
    /// dictionary indexer.
    /// </summary>
    public static readonly Dictionary<ChatType, string> ChatMessageLookup = new Dictionary<ChatType, string>
    {
      { ChatType.TYPE_Up, "Ally Chat" },
      { ChatType.UP_Up, "I'm Attacking!" },
      { ChatType.UP_Left, "I'm Expanding!" },
      { ChatType.UP_Right, "Help Me!" },
      { ChatType.UP_Down, "I'm Defending!" },
      { ChatType.TYPE_Left, "Ally Chat" },
      { ChatType.LEFT_Up, "I'm Attacking!" },
      { ChatType.LEFT_Left, "I'm Expanding!" },
      { ChatType.LEFT_Right, "Help Me!" },
      { ChatType.LEFT_Down, "I'm Defending!" },
      { ChatType.TYPE_Right, "Ally Chat" },
      { ChatType.RIGHT_Up, "I'm Attacking!" },
      { ChatType.RIGHT_Left, "I'm Expanding!" },
      { ChatType.RIGHT_Right, "Help Me!" },
      { ChatType.RIGHT_Down, "I'm Defending!" },
      { ChatType.TYPE_Down, "Ally Chat" },
      { ChatType.DOWN_Up, "I'm Attacking!" },
      { ChatType.DOWN_Left, "I'm Expanding!" },
      { ChatType.DOWN_Right, "Help Me!" },
      { ChatType.DOWN_Down, "I'm Defending!" }
    };

    /// <summary>
    /// Indices into the actions and categories arrays in Update, not the nibble values themselves.
    /// </summary>
    private static byte UP = 0;
    private static byte RIGHT = 1;
    private static byte DOWN = 2;
    private static byte LEFT = 3;

    /// <summary>
    /// High nibble of the open category, 1 to 4, or 0 when none is open.
    /// </summary>
    private static byte _chord;
    private const int CHAT_TIMEOUT = 5;
    private static FInt _chatTimer;

    public static string DecodeChatMessage(string encodedChatType)
    {
      var index = (ChatType)byte.Parse(encodedChatType, System.Globalization.NumberStyles.HexNumber);

      return GetTranslatedChatMessage(ChatMessageLookup[index]);
    }

    public static void DecodeChatMessage(string encodedChatType, out ChatType type, out int team, out string message){
      var index = byte.Parse(encodedChatType, System.Globalization.NumberStyles.HexNumber);
      
      type = (ChatType)index;
      // team receives the whole parsed byte, e.g. 49 for "31".
      team = byte.Parse(encodedChatType, System.Globalization.NumberStyles.HexNumber);
      message = GetTranslatedChatMessage(ChatMessageLookup[type]);
    }

    /// <summary>
    /// Returns the key unchanged.
    /// </summary>
    public static string GetTranslatedChatMessage(string key)
    {
      return key;
    }

    /// <summary>
    /// Produces two uppercase hex digits, e.g. 0x13 gives "13".
    /// </summary>
    public static string EncodeChatMessage(byte type)
    {
      return type.ToString("X2");
    }

    public static List<string> GetCurrentChatOptions()
    {
      var options = new List<string>();


      // With _chord 2 the list is 0x20 "Ally Chat" followed by 0x21 to 0x24; with no open category
      // the list is empty.
      if (_chord > 0 && _chord < 5)
      {
        var chordBase = (byte)(_chord << 4);
        options.Add(DecodeChatMessage(EncodeChatMessage(chordBase)));
        for (var index = 1; index <= 4; index++)
        {
          var message = DecodeChatMessage(EncodeChatMessage((byte)(chordBase | index)));
          options.Add(message);
        }
      }

      return options;
    }

    public static string GetChatCategoryName(ChatType type)
    {
      // Clears the low nibble, e.g. 0x23 becomes 0x20, and returns that header's text.
      return DecodeChatMessage(EncodeChatMessage((byte)((int)type & 0xF0)));
    }

    public static bool IsChatTeamOnly(ChatType type)
    {
      // True whenever the high nibble names one of the four headers, which holds for every defined
      // ChatType.
      var key = (ChatType) ((byte)((int)type & 0xF0));
      return key == ChatType.TYPE_Right || key == ChatType.TYPE_Left || key == ChatType.TYPE_Up || key == ChatType.TYPE_Down;
    }

    /// <summary>
    /// A first direction pressed opens its category (shown by GetCurrentChatOptions), a second one
    /// sends that category's message for the direction, e.g. Up then Right sends 0x13 "Help Me!".
    /// The open category closes unsent after CHAT_TIMEOUT seconds, or once the match has results.
    /// </summary>
    public static void Update(FInt dt, int gamepadIndex, Session session) {
      if (_chord != 0) {
        _chatTimer -= dt;
        if (_chatTimer <= FInt.Zero || session.Results != null) {
          _chord = 0;
        }
      }

      var actions = new Bindings.GameActions[4];
      actions[UP] = Bindings.GameActions.ReactionChatUp;
      actions[RIGHT] = Bindings.GameActions.ReactionChatRight;
      actions[DOWN] = Bindings.GameActions.ReactionChatDown;
      actions[LEFT] = Bindings.GameActions.ReactionChatLeft;
      var categories = new ChatType[4];
      categories[UP] = ChatType.TYPE_Up;
      categories[RIGHT] = ChatType.TYPE_Right;
      categories[DOWN] = ChatType.TYPE_Down;
      categories[LEFT] = ChatType.TYPE_Left;

      for (var direction = 0; direction < 4; direction++) {
        // Only the first direction newly pressed this frame is handled, because of the return
        // below; once results exist, presses are ignored.
        if (session.Results != null || !Singleton<GameInputManager>.Use.WasActionJustPressed(actions[direction], gamepadIndex)) {
          continue;
        }
        var nibble = (byte)((int)categories[direction] >> 4);
        if (_chord == 0) {
          _chord = nibble;
          // The integer 5 is converted to FInt here and counted down by dt on each Update.
          _chatTimer = CHAT_TIMEOUT;
        } else {
          var message = EncodeChatMessage((byte)((_chord << 4) | nibble));
          // Cleared before the event is raised, so handlers see no open category.
          _chord = 0;
          DebugTools.Info("Reaction chat: " + message, DebugTools.Categories.NetworkInterfaceLayer);
          EventReactionChatMessage?.Invoke(gamepadIndex, message);
        }
        return;
      }
    }
  }
}
