/*
 * Defines named pairs of FMOD Studio event paths that FullscreenPopup plays as a pane's opening
 * (In) and closing (Out) sounds, with shared static presets.
 */
namespace Armada
{
    public class PaneStyle
    {
        public string In;
        /// <summary>
        /// Default closing cue; Normal keeps it because its initializer sets only In.
        /// </summary>
        public string Out = "event:/ui/pane_confirm_out";

        /// <summary>
        /// Opens silently, because FullscreenPopup skips an empty In.
        /// </summary>
        public static PaneStyle Normal     = new PaneStyle{ In=string.Empty };
        public static PaneStyle Confirm    = new PaneStyle{ In="event:/ui/pane_confirm_in", Out="event:/ui/pane_confirm_out" };
        public static PaneStyle Error      = new PaneStyle{ In="event:/ui/pane_error_in", Out="event:/ui/pane_confirm_out" };
        public static PaneStyle Deck       = new PaneStyle{ In="event:/ui/pane_deck_in", Out="event:/ui/pane_lobby_out" };
        public static PaneStyle Fast       = new PaneStyle{ In="event:/ui/pane_fast_in", Out="event:/ui/pane_fast_out" };
        public static PaneStyle Large      = new PaneStyle{ In="event:/ui/pane_large_in", Out="event:/ui/pane_lobby_out" };
        public static PaneStyle Lobby      = new PaneStyle{ In="event:/ui/pane_lobby_in", Out="event:/ui/pane_lobby_out" };
        public static PaneStyle Small      = new PaneStyle{ In="event:/ui/pane_small_in", Out="event:/ui/pane_small_out" };
        public static PaneStyle MoreInfo   = new PaneStyle{ In="event:/ui/pane_moreinfo_in", Out="event:/ui/pane_moreinfo_out" };
        public static PaneStyle ArenaHelp  = new PaneStyle{ In="event:/ui/pane_arenahelp_in", Out="event:/ui/pane_arenahelp_out" };

        /// <summary>
        /// These game-pane presets set Out to empty, unlike the menu presets above.
        /// </summary>
        public static PaneStyle InfoPlayer = new PaneStyle{ In="event:/ui/game_pane_playerinfo_in", Out=string.Empty };
        public static PaneStyle MainLeft   = new PaneStyle{ In="event:/ui/game_pane_mainleft_in", Out=string.Empty };
        public static PaneStyle MainCentre = new PaneStyle{ In="event:/ui/game_pane_maincentre_in", Out=string.Empty };
        public static PaneStyle MainRight  = new PaneStyle{ In="event:/ui/game_pane_mainright_in", Out=string.Empty };

        /// <summary>
        /// The presets are shared static instances, so changing a field on one changes it for every
        /// popup that uses it.
        /// </summary>
        public static PaneStyle None       = new PaneStyle{ In= string.Empty, Out=string.Empty };

    }
}
