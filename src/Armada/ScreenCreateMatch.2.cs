/*
 * Match-creation popup whose panel drops from above the screen to the centre on Show and rises
 * back out on Hide, positioned from _width and _height. Focus starts on the confirm button, and
 * the nested enum lists the kinds of lobby option.
 */
using Microsoft.Xna.Framework;
using Armada.Network;
using ArmadaData;
using NuclearWinter.UI;

namespace Armada
{
    public class ScreenCreateMatch : FullscreenPopup<GUIShell>
    {
        public LobbyInterfaceTypes NetworkType;

        AnimatedGroup _contents;
        MainMenuButton _confirmButton;
        MatchOptions _options;
        MainMenuButton _gameModeButton;
        int _width;
        int _height;

        public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
        {
            return _confirmButton;
        }
        public override Glide.Tween Show()
        {
            _contents.AnimateTo((Screen.Width - _width) / 2, (Screen.Height - _height) / 2, 0.25f, 0).Ease(UIUtils.EaseBounce);
            Singleton<AudioManager>.Use.PlayCue("event:/ui/pane_small_in");
            ShowTitle(DEFAULT_TITLE_FADE_DURATION);
            return base.Show();
        }
        public override Glide.Tween Hide()
        {
            // Moves the panel to one panel height above the screen, horizontally centred, to
            // mirror Show.
            _contents.AnimateTo((Screen.Width - _width) / 2, -_height, 0.25f, 0).Ease(UIUtils.EaseInHard);
            HideTitle(DEFAULT_TITLE_FADE_DURATION);

            // Returns a 0.25 s tween on the popup so callers wait for the slide-out to finish.
            return _popupTweener.Tween(this, null, 0.25f, 0);
        }

        public enum LobbyOptionTypes
        {
            AllowWorkshopMaps,
            PublicPrivate,
            Password,
            CustomMap
        };
    }
}
