using ArmadaData;
using ArmadaData.Entities;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using Microsoft.Xna.Framework;
using Armada.Network;

namespace Armada
{
    /// <summary>
    /// Match setup popup. Every callback writes its choice into _options, and accepting only
    /// dismisses the popup.
    /// </summary>
    public class ScreenCreateMatch : FullscreenPopup<GUIShell>
    {
        public enum LobbyOptionTypes
        {
            AllowWorkshopMaps,
            PublicPrivate,
            Password,
            CustomMap,
        }

        public LobbyInterfaceTypes NetworkType;
        AnimatedGroup _contents;
        MainMenuButton _confirmButton;
        MatchOptions _options;
        MainMenuButton _gameModeButton;
        int _width, _height;

        public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
        {
            // Focus always starts on the confirm button.
            return _confirmButton;
        }

        public override Glide.Tween Show()
        {
            // Centres the panel with a 0.25 s bounce. Hide slides it back above the screen.
            _contents.AnimateTo((Screen.Width - _width) / 2, (Screen.Height - _height) / 2, 0.25f).Ease(UIUtils.EaseBounce);
            AudioManager.Use.PlayCue("event:/ui/pane_small_in");
            ShowTitle(DEFAULT_TITLE_FADE_DURATION);
            return base.Show();
        }

        public override Glide.Tween Hide()
        {
            _contents.AnimateTo((Screen.Width - _width) / 2, -_height, 0.25f).Ease(UIUtils.EaseInHard);
            HideTitle(DEFAULT_TITLE_FADE_DURATION);
            return _popupTweener.Tween(this, null, 0.25f);
        }

        private void OnWorldGenConfirmed(SessionDescription w, string s, bool u)
        {
            // Keeps the chosen world, seed and UI flag together, and relabels the mode button with
            // the world's team config.
            _options.World = w;
            _options.WorldSeed = s;
            _options.ShowWorldInUi = u;
            _gameModeButton.Text = Localization.Get(w.TeamConfig);

            if (w.Mod != null)
            {
                // A world that carries a mod loads that mod by its published id right away.
                SessionIO.LoadMod(w.Mod.PublishedId.ToString(), null);
            }
        }

        private void OnCrossplayChanged(bool x)
        {
            _options.DisableCrossplay = x;
        }

        private void OnAccessibilityChanged(MatchAccessibility x)
        {
            _options.Accessibility = x;
        }

        private void OnPasswordInvalid(string str)
        {
            Manager.Push(new ScreenMessage<ArmadaMenuManager>(Manager,
                              Localization.Get(ArmadaData.LocString.LobbyView_PasswordInvalid), PaneStyle.Error));
        }

        private void OnPressAcceptButton(Button x, int gp)
        {
            // Nothing is applied here. The chosen settings stay in _options.
            Dismiss();
        }
    }
}
