/*
 * Builds the lobby search filter screen and hands the edited filter options back through a
 * callback. The password button and the play-or-spectate and region selectors write directly into
 * the FilterMatchOptions object passed in, while the restore-defaults hint replaces it with a
 * fresh object. Closing through Dismiss passes the current options to the refresh callback before
 * the base screen closes. UpdateOptionsEnabled locks the other buttons when the friends-only
 * filter is set.
 */
namespace Armada
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;

    using NuclearWinter.UI;

    using ArmadaData;
    using ArmadaData.Entities;

    using Armada.Graphics;
    using Armada.Network;

    public class ScreenLobbyListFilters : ScreenButtonList<ArmadaMenuManager>
    {
        /// <summary>
        /// Starts as the caller's object, so selector changes reach the caller at once; the reset
        /// hint swaps in a new instance.
        /// </summary>
        private FilterMatchOptions _filters;
        private Action<FilterMatchOptions> _onRefresh;

        private OptionSelector<FilterMatchOptions.FriendsOnlyType> _optsFriendsOnly;
        private OptionSelector<FilterMatchOptions.PlayOrSpectateType> _optsPlayOrSpectate;
        private OptionSelector<FilterMatchOptions.RegionType> _optsRegion;

        /// <summary>
        /// Size of the pane; _height also sets the offset the contents are anchored at before
        /// animating in.
        /// </summary>
        const int _width = 300;
        const int _height = 500;

        public ScreenLobbyListFilters(
            ArmadaMenuManager manager,
            FilterMatchOptions filters,
            Action<FilterMatchOptions> onRefresh)
            : base(
                manager,
                PaneStyle.Fast,
                new Point2(0, -_height),
                new Point2(0, _height),
                showBackHint: true,
                title: Localization.Get(ArmadaData.LocString.LobbyListFilters_SearchOptions))
        {
            _filters = filters;
            _onRefresh = onRefresh;

            MainMenuButton _passwordButton = null;
            // Shows the "none" label both when no password is set and when it equals the lobby
            // default password, so the default is never displayed.
            var str = string.IsNullOrEmpty(_filters.Password) || string.Equals(_filters.Password, Armada.Network.LobbyInterface.DefaultPassword) ? Localization.Get(ArmadaData.LocString.LobbyView_PasswordNone) : _filters.Password;
            _passwordButton = (MainMenuButton)Contents.AddButton(str, AudioManager.ButtonStyle.Normal, delegate
            {
                // The entry pane starts fully above the screen, with its rectangle spanning y -684
                // to 0, and animates to the centre; on a 1920-wide screen that is x (1920-411)/2 =
                // 754.
                var m = new ScreenTextEntry(
                    Manager,
                    Localization.Get(ArmadaData.LocString.LobbyView_Password),
                    new Rectangle(manager.MenuScreen.Width / 2 - 205, -684, 411, 684),
                    new Point2((manager.MenuScreen.Width - 411) / 2, (manager.MenuScreen.Height - 684) / 2),
                    onConfirm: delegate(string _str)
                    {
                        _filters.Password = _str;
                        if (!string.IsNullOrEmpty(_str))
                        {
                            _passwordButton.Text = _str;
                        }
                        else
                        {
                            _passwordButton.Text = Localization.Get(ArmadaData.LocString.LobbyView_PasswordNone);
                        }
                        // Here "this" is the filter screen, so confirming a password also sends
                        // the filters to the refresh callback and closes the filter screen.
                        this.Dismiss();
                    },
                    onInvalid: delegate(string _str)
                    {
                        // An invalid entry only pushes an error message; the filters and the
                        // button text are left unchanged.
                        Manager.Push(new ScreenMessage<ArmadaMenuManager>(Manager, Localization.Get(ArmadaData.LocString.LobbyView_PasswordInvalid), PaneStyle.Error));
                    },
                    paneStyle: PaneStyle.Small);
                // Entries are limited to 12 characters, and a stored password is prefilled only
                // when it is non-empty.
                m.Contents.MaxLength = 12;
                if (!string.IsNullOrEmpty(_filters.Password))
                {
                    m.Contents.Text = _filters.Password;
                }
                Manager.Push(m);
            });

            _passwordButton.Title = Localization.Get(ArmadaData.LocString.LobbyView_EnterPassword);

            _optsPlayOrSpectate = this.Contents.AddOptions(
    Localization.Get(LocString.MM_LobbyListFilters_PlayOrSpectate),
    _filters.PlayOrSpectate,
    new List<FilterMatchOptions.PlayOrSpectateType>
    {
        FilterMatchOptions.PlayOrSpectateType.Both,
        FilterMatchOptions.PlayOrSpectateType.PlayOnly,
        FilterMatchOptions.PlayOrSpectateType.SpectateOnly,
    },
    null,
    AudioManager.ButtonStyle.OptionSelector,
    delegate(FilterMatchOptions.PlayOrSpectateType b)
    {
        _filters.PlayOrSpectate = b;
    },
    GetPlayOrSpectateString);

            // Each region value is passed straight to Localization.Get for its label.
            _optsRegion = this.Contents.AddOptions(
    Localization.Get(LocString.MM_Region),
    _filters.Region,
    new List<FilterMatchOptions.RegionType>
    {
        FilterMatchOptions.RegionType.Default,
        FilterMatchOptions.RegionType.Near,
        FilterMatchOptions.RegionType.Far,
        FilterMatchOptions.RegionType.Worldwide,
    },
    null,
    AudioManager.ButtonStyle.OptionSelector,
    delegate(FilterMatchOptions.RegionType b)
    {
        _filters.Region = b;
    },
    x => Localization.Get(x));

            this.AddButtonHint(new ButtonHint(
                                   this.Screen,
                                   Buttons.X,
                                   Localization.Get(LocString.MM_OptionsRestoreDefaultsHint),
                                   GUIManager.MenuTextColor,
                                   AudioManager.ButtonStyle.Main,
                                   delegate(NuclearWinter.UI.Button btn, int gp)
                {
                    // Assigns a new object instead of editing the caller's, so the caller's
                    // instance keeps its last values and receives the defaults only through the
                    // callback.
                    _filters = new FilterMatchOptions()
                    {
                        LobbyType = LobbyType.Custom,
                        PlayOrSpectate = FilterMatchOptions.PlayOrSpectateType.Both,
                        Region = FilterMatchOptions.RegionType.Default,
                        FriendsOnly = FilterMatchOptions.FriendsOnlyType.No,
                        Password = string.Empty,
                    };

                    // The callback runs here with the defaults, and Dismiss then passes the same
                    // object to _onRefresh again.
                    onRefresh(_filters);
                    this.Dismiss();
                }));

            // Anchors the contents top-centred at offset -_height with width 300, then animates
            // them to vertical centre; a 1080-high screen with 400 pixels of content lands at y
            // (1080-400)/2 = 340.
            this.Contents.AnchoredRect = AnchoredRect.CreateTopCentered(-ScreenLobbyListFilters._height, ScreenLobbyListFilters._width, this.Contents.ContentHeight);
            this.Contents.AnimateToPos = new Point2(0, (this.Screen.Height - this.Contents.ContentHeight) / 2);

            this.UpdateOptionsEnabled();
        }

        /// <summary>
        /// Sets CanHover and Locked on each MainMenuButton in the first group, skipping any
        /// friends-only selector, and locks them when FriendsOnly is any value other than No. While
        /// locked, the two selectors display Both and Default, but _filters keeps its stored
        /// values, and unlocking restores the stored selections. Does nothing when the first child
        /// of Contents is not a Group.
        /// </summary>
        private void UpdateOptionsEnabled()
        {
            bool enabled = _filters.FriendsOnly == FilterMatchOptions.FriendsOnlyType.No;

            if (Contents.mlChildren.Count > 0 &&
                Contents.mlChildren[0] is Group)
            {
                var g = (Group)Contents.mlChildren[0];
                foreach (var child in g.mlChildren)
                {
                    if (child is OptionSelector<FilterMatchOptions.FriendsOnlyType>)
                    {
                    }
                    else
                    {
                        if (child is MainMenuButton)
                        {
                            var mmb = (MainMenuButton)child;

                            mmb.CanHover = enabled;
                            mmb.Locked = !enabled;

                            if (enabled)
                            {
                                _optsPlayOrSpectate.SetSelection(_filters.PlayOrSpectate);
                                _optsRegion.SetSelection(_filters.Region);
                            }
                            else
                            {
                                _optsPlayOrSpectate.SetSelection(FilterMatchOptions.PlayOrSpectateType.Both);
                                _optsRegion.SetSelection(FilterMatchOptions.RegionType.Default);
                            }
                        }
                    }
                }
            }
        }

        protected override void Dismiss()
        {
            // Sends the current options, which may be a reset instance, before the base screen
            // closes.
            if (_onRefresh != null)
            {
                _onRefresh(_filters);
            }
            base.Dismiss();
        }

        /// <summary>
        /// Maps a play-or-spectate value to its localized label; values outside the three listed
        /// cases fall back to the Both label.
        /// </summary>
        private string GetPlayOrSpectateString(FilterMatchOptions.PlayOrSpectateType p)
        {
            switch (p)
            {
            case FilterMatchOptions.PlayOrSpectateType.Both:
                return Localization.Get(LocString.MM_Filters_Both);
            case FilterMatchOptions.PlayOrSpectateType.PlayOnly:
                return Localization.Get(LocString.MM_Filters_PlayOnly);
            case FilterMatchOptions.PlayOrSpectateType.SpectateOnly:
                return Localization.Get(LocString.MM_Filters_SpectateOnly);
            }
            return Localization.Get(LocString.MM_Filters_Both);
        }
    }
}
