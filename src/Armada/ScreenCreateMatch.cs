/*
 * Builds a vertical button list for match setup from the caller's choice of option types and
 * presents it as a centred panel. The map-and-mode button pushes a world picker, which reports
 * back through OnWorldGenConfirmed. The workshop and accessibility selectors and the password
 * entry each write one field of _options through their own callbacks. The panel size is measured
 * once, after every button is added. Show and Hide slide the panel between the screen centre and a
 * spot one panel height above the screen. Focus starts on the confirm button.
 */
using System;
using System.Collections.Generic;
using ArmadaData;
using ArmadaData.Entities;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using Microsoft.Xna.Framework;
using Armada.Network;

namespace Armada
{
    /// <summary>
    /// Match setup popup. Every callback writes its choice into _options; accepting dismisses the
    /// popup and hands _options to the confirm callback, while Back drops them.
    /// </summary>
    public class ScreenCreateMatch : FullscreenPopup<GUIShell>
    {
        /// <summary>
        /// Only membership in the caller's list matters here. Each value found adds one control,
        /// and CustomMap also changes what the map button opens.
        /// </summary>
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

        /// <summary>
        /// Only the options listed in optionTypes are offered; the map and mode button is always
        /// there. With CustomMap it opens the map source list instead of the generator.
        /// </summary>
        public ScreenCreateMatch(GUIShell manager, string confirmText, MatchOptions options, List<LobbyOptionTypes> optionTypes, Action<MatchOptions> onConfirm)
            : base(manager, PaneStyle.Small)
        {
            _options = options;
            SetTitle(Localization.Get(ArmadaData.LocString.MM_FindMatch_CreateMatch_Title));

            WidgetButtonList list = new WidgetButtonList(Screen, Point2.Zero, Point2.Zero);
            _contents = list;

            // The label starts as the current team config, and OnWorldGenConfirmed rewrites it.
            // Both pushed screens get the current world, seed and display flag, and both report
            // back through the same callback.
            _gameModeButton = (MainMenuButton)list.AddButton(Localization.Get(_options.World.TeamConfig), AudioManager.ButtonStyle.Normal, b =>
            {
                if (optionTypes.Contains(LobbyOptionTypes.CustomMap))
                {
                    Manager.Push(new ScreenWorldType(Manager, _options.World, _options.WorldSeed, _options.ShowWorldInUi, true, OnWorldGenConfirmed));
                }
                else
                {
                    Manager.Push(new ScreenWorldGen(Manager, _options.World, _options.WorldSeed, _options.ShowWorldInUi, OnWorldGenConfirmed));
                }
            });
            _gameModeButton.Title = Localization.Get(ArmadaData.LocString.CreateMatch_ChangeMapAndMode);

            // The selector's value is DisableCrossplay itself, so Allowed maps to true and Not
            // Allowed to false.
            if (optionTypes.Contains(LobbyOptionTypes.AllowWorkshopMaps))
            {
                // Workshop maps are allowed only in lobbies fenced off from crossplay.
                list.AddOptions(Localization.Get(ArmadaData.LocString.Allow_Workshop_Maps), _options.DisableCrossplay, new List<bool> { false, true }, null,
                    AudioManager.ButtonStyle.OptionSelector, OnCrossplayChanged, x => Localization.Get(x ? ArmadaData.LocString.Allowed : ArmadaData.LocString.Not_Allowed));
            }

            if (optionTypes.Contains(LobbyOptionTypes.PublicPrivate))
            {
                list.AddOptions(Localization.Get(ArmadaData.LocString.LobbyView_MatchType), _options.Accessibility, new List<MatchAccessibility> { MatchAccessibility.Public, MatchAccessibility.Private }, null,
                    AudioManager.ButtonStyle.OptionSelector, OnAccessibilityChanged, x => Localization.Get(x));
            }

            if (optionTypes.Contains(LobbyOptionTypes.Password))
            {
                // Declared before it is assigned, so the click lambda can capture it and relabel
                // this same button after entry.
                MainMenuButton passwordButton = null;
                passwordButton = (MainMenuButton)list.AddButton(Localization.Get(ArmadaData.LocString.LobbyView_PasswordNone), AudioManager.ButtonStyle.Normal, b =>
                {
                    // The entry panel is 411 by 684 and starts fully above the screen. On a 1920
                    // by 1080 screen it settles at (754, 198). A null password is passed in as an
                    // empty string.
                    var entry = new ScreenTextEntry(Manager,
                        Localization.Get(ArmadaData.LocString.LobbyView_Password),
                        new Rectangle(Screen.Width / 2 - 205, -684, 411, 684),
                        new Point2((Screen.Width - 411) / 2, (Screen.Height - 684) / 2),
                        str =>
                        {
                            _options.LobbyPassword = str;
                            // An empty result brings back the none label. Any other result is
                            // shown on the button as typed.
                            passwordButton.Text = string.IsNullOrEmpty(str) ? Localization.Get(ArmadaData.LocString.LobbyView_PasswordNone) : str;
                        },
                        OnPasswordInvalid, PaneStyle.Small, _options.LobbyPassword ?? "");
                    entry.Contents.MaxLength = ScreenTextEntry.MAX_LOBBY_PASSWORD_LEN;
                    Manager.Push(entry);
                });
                passwordButton.Title = Localization.Get(ArmadaData.LocString.LobbyView_EnterPassword);
            }

            // The popup is dismissed before onConfirm runs, and onConfirm receives the same
            // _options that every callback wrote into.
            _confirmButton = (MainMenuButton)list.AddButton(confirmText, AudioManager.ButtonStyle.Main, b =>
            {
                OnPressAcceptButton(b, 0);
                onConfirm(_options);
            });

            AddButtonHint(new ButtonHint(Screen, Buttons.B, Localization.Get(ArmadaData.LocString.MM_Back), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, (x, gp) => Dismiss()));

            // Starts one panel height above the screen; Show drops it to the centre.
            _width = list.ContentWidth;
            // Measured once, after every button exists, and reused by Show and Hide. Buttons added
            // later would not change the slide positions. With a 1920 wide screen and a 600 wide
            // list, x is 660.
            _height = list.ContentHeight;
            _contents.AnchoredRect = AnchoredRect.CreateFixed((Screen.Width - _width) / 2, -_height, _width, _height);
            AddChild(_contents);
        }

        public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
        {
            return _confirmButton;
        }

        public override Glide.Tween Show()
        {
            _contents.AnimateTo((Screen.Width - _width) / 2, (Screen.Height - _height) / 2, 0.25f).Ease(UIUtils.EaseBounce);
            AudioManager.Use.PlayCue("event:/ui/pane_small_in");
            ShowTitle(DEFAULT_TITLE_FADE_DURATION);
            return base.Show();
        }

        public override Glide.Tween Hide()
        {
            // Slides back up to the starting spot with a hard ease-in and returns a tween of the
            // same 0.25 s.
            _contents.AnimateTo((Screen.Width - _width) / 2, -_height, 0.25f).Ease(UIUtils.EaseInHard);
            HideTitle(DEFAULT_TITLE_FADE_DURATION);
            return _popupTweener.Tween(this, null, 0.25f);
        }

        /// <summary>
        /// Called by either world screen. Overwrites all three world fields and relabels the map
        /// button. A map with a mod also loads that mod by its published id.
        /// </summary>
        private void OnWorldGenConfirmed(SessionDescription w, string s, bool u)
        {
            _options.World = w;
            _options.WorldSeed = s;
            _options.ShowWorldInUi = u;
            _gameModeButton.Text = Localization.Get(w.TeamConfig);

            if (w.Mod != null)
            {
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
            // Pushes an error message on top of the entry screen. The rejected string is not used.
            Manager.Push(new ScreenMessage<ArmadaMenuManager>(Manager,
                              Localization.Get(ArmadaData.LocString.LobbyView_PasswordInvalid), PaneStyle.Error));
        }

        private void OnPressAcceptButton(Button x, int gp)
        {
            // Both parameters are ignored. This only dismisses the popup; the confirm button's own
            // lambda runs the confirm callback.
            Dismiss();
        }
    }
}
