/*
 * A full-screen welcome popup with an optional dark backdrop, a tilted logo, three text rows with
 * star bullets and a faction portrait. The constructor builds the backdrop and logo, then calls
 * Layout, which places the text group and portrait away from their resting spots and creates the
 * rows and stars fully transparent. Show slides them in and plays a staggered per-row sequence of
 * star fade, sound cue, scale pop and text fade, while Hide reverses the slides and fades.
 * _portraitShown keeps portrait show and hide calls paired.
 */
using Armada.GUI;
using ArmadaData;
using ArmadaData.Entities;
using Glide;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Armada
{
    public class ScreenTntWelcome : FullscreenPopup<ArmadaMenuManager>
    {
        private Armada.GUI.AnimatedImage background;
        private Armada.GUI.AnimatedImage logo;
        private Armada.GUI.AnimatedImage _characterPortrait;
        private AnimatedGroup _left;

        private bool _portraitShown;

        private List<Armada.GUI.AnimatedImage> _bulletStars = new List<Armada.GUI.AnimatedImage>();
        private List<Label> _labels = new List<Label>();
        private DataTexture _factionDataTex;

        private int _posterTop;
        private int _bulletsTop;

        public ScreenTntWelcome(ArmadaMenuManager gameManager, bool addFade) : base(gameManager, PaneStyle.ArenaHelp)
        {
            if (addFade)
            {
                // The backdrop is 75% black over the whole screen and exists only when addFade is
                // true, which is why Show and Hide check it for null.
                background = new Armada.GUI.AnimatedImage(Screen, Color.Black * 0.75f, AnchoredRect.CreateFixed(0, 0, Screen.Width, Screen.Height), 1);
                AddChild(background);
            }

            logo = new Armada.GUI.AnimatedImage(Screen, TextureManager.GetLocalizedLogo(), 0.475f);
            logo.Rotation = -0.09424778f;
            logo.AnchoredRect = AnchoredRect.CreateTopLeftAnchored((int)(Width * 0.04f), 50, (int)(Width * 0.29), (int)(Height * 0.324));
            AddChild(logo);

            // Layout reads logo.AnchoredRect.Height, so the logo must be anchored before this
            // call.
            Layout();

            AddButtonHint(new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.MM_Back), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, (button, gamepadIndex) => { Dismiss(); }), Anchor.Start, null, Orientation.Horizontal, 20);
        }

        protected override void Layout()
        {
            int left = 850;
            // Rows start 150 pixels below the logo's height; Hide reuses the same expression as
            // its target top.
            _bulletsTop = logo.AnchoredRect.Height + 150;
            _left = new AnimatedGroup(Screen);
            // The group starts at x = -1700, twice its 850 width, and Show tweens it to x = 200.
            _left.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-left * 2, _bulletsTop, left, 400);
            AddChild(_left);

            // Show uses the portrait of the faction at index 1, not the player's active faction.
            _factionDataTex = DataSet.Active.Factions[1].MenuPortrait;

            _characterPortrait = new Armada.GUI.AnimatedImage(Screen, _factionDataTex, 1);
            // The portrait starts displaced by its own width on the right anchor, and ShowPortrait
            // tweens that offset to 0.
            _characterPortrait.AnchoredRect = AnchoredRect.CreateBottomRightAnchored(-_characterPortrait.ContentWidth, 0, _characterPortrait.ContentWidth, _characterPortrait.Texture.Height);
            AddChild(_characterPortrait);

            int padding = 30;
            int wrapWidth = 750;
            int wrapHeight = 50;

            BoxGroup box = new BoxGroup(Screen, Orientation.Vertical, padding, Anchor.Start);
            Group items = new Group(Screen);
            _left.AddChild(box);
            _left.AddChild(items);

            AddStarRow(wrapWidth, wrapHeight, -10, box, Localization.Get(ArmadaData.LocString.Welcome_First));
            AddStarRow(wrapWidth, wrapHeight, 0, box, Localization.Get(ArmadaData.LocString.Welcome_Second));
            AddStarRow(wrapWidth, wrapHeight, 5, box, Localization.Get(ArmadaData.LocString.Welcome_Third));

            // One star per label, built after the rows so _labels.Count is known.
            for (int i = 0; i < _labels.Count; i++)
            {
                DataTexture tex = new DataTexture("ui/menus/arena_starfilled");
                float scale = 0.35f;
                Armada.GUI.AnimatedImage bullet = new Armada.GUI.AnimatedImage(Screen, tex, scale);
                int bulletSize = (int)(tex.Height * scale);
                // Each step is the star size plus half the spacing gap plus half the label
                // padding, shifted up a quarter star and down 6, all integer division. With a
                // 100-pixel texture and zero paddings, bulletSize is 35 and the step is 35+14=49,
                // so the tops are -2, 47 and 96.
                int top = (bulletSize + (padding - 2 - items.Padding.Vertical) / 2 + _labels[i].Padding.Vertical / 2) * i - bulletSize / 4 + 6;
                bullet.Opacity = 0;
                // Stars sit 5 pixels left of the label column and stay invisible until Show fades
                // them in.
                bullet.AnchoredRect = AnchoredRect.CreateFixed(-bulletSize - 5, top, bulletSize, bulletSize);
                items.AddChild(bullet);

                _bulletStars.Add(bullet);
            }
        }

        private void AddStarRow(int wrapWidth, int wrapHeight, int yOffset, BoxGroup grp, string txt)
        {
            Label label = new Label(Screen, txt, Anchor.Start);
            label.WrapText = true;
            // yOffset nudges each row within the box: -10, 0 and 5 for the three rows.
            label.AnchoredRect = AnchoredRect.CreateFixed(0, yOffset, wrapWidth, wrapHeight);
            label.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular32];
            // Multiplying the colour by 0 makes the text fully transparent; the star timers in
            // Show scale the same colour back up.
            label.BaseColor = GUIManager.CalloutTextColor * 0;

            grp.AddChild(label);
            _labels.Add(label);
        }

        private Tween ShowPortrait(DataTexture tex)
        {
            // A null texture, or a portrait already shown, returns null, so callers must allow for
            // no tween.
            if (tex == null)
                return null;

            if (!_portraitShown)
            {
                _portraitShown = true;

                // The texture is reassigned and re-anchored before sliding, so a portrait of a
                // different width still starts displaced by its own width.
                _characterPortrait.DataTex = tex;
                _characterPortrait.AnchoredRect = AnchoredRect.CreateBottomRightAnchored(-_characterPortrait.ContentWidth, 0, _characterPortrait.ContentWidth, _characterPortrait.Texture.Height);
                _characterPortrait.AnimateTo(0, 0, 0.4f, 0).Ease(Ease.CubeOut);
                return _characterPortrait.FadeIn(0.4f, 0).Ease(Ease.CubeOut);
            }

            return null;
        }

        private Tween ShowPortrait(FactionData.FactionType? ft)
        {
            // A null faction type falls back to the player's active faction index from the
            // options.
            int faction = ft != null ? (int)ft : OptionsData.Active.Player.ActiveFaction;
            return ShowPortrait(DataSet.Active.Factions[faction].MenuPortrait);
        }

        private Tween HidePortrait()
        {
            if (_portraitShown)
            {
                _characterPortrait.AnimateTo(-_characterPortrait.ContentWidth, 0, DEFAULT_TITLE_FADE_DURATION, 0).Ease(Ease.QuadIn);
                // Clearing the flag lets a later ShowPortrait slide the portrait back in.
                _portraitShown = false;

                return _characterPortrait.FadeOut(DEFAULT_TITLE_FADE_DURATION, 0).Ease(Ease.CubeOut);
            }

            return null;
        }

        public override Tween Show()
        {
            if (background != null)
                background.FadeIn(0.4f, 0).Ease(Ease.QuadOut);
            logo.FadeIn(0.4f, 0).Ease(Ease.QuadOut);
            _left.AnimateTo(200, _bulletsTop, 0.25f, 0.15f).Ease(UIUtils.EaseBounce);

            // play bullet animations
            int i = 0;
            foreach (Armada.GUI.AnimatedImage star in _bulletStars)
            {
                // j copies i for the callbacks, which run later, after i has moved on.
                int j = i;
                // Each row starts 0.475 s after the previous one.
                Tween tween = star.FadeIn(0.4f, 0.25f + 0.475f * i).Ease(UIUtils.EaseBounce);
                tween.OnBegin(() => {
                    // The cue number is capped at 4: rows 0 to 3 use cues 1 to 4, and any later
                    // row reuses 4.
                    Singleton<AudioManager>.Use.PlayCue($"event:/ui/menu_rank_helpstar_{Math.Min(j + 1, 4)}", 1f);
                });

                // The scale pops to 0.6, then on completion eases back to the resting 0.35 the
                // star was built with.
                star.AnimateScale(0.6f, 0.125f, DEFAULT_TITLE_FADE_DURATION + 0.475f * i).Ease(Ease.BounceOut).OnComplete(() => {
                    star.AnimateScale(0.35f, 0.25f, 0.25f).Ease(UIUtils.EaseBounce);
                });

                // The text fades in after a wait and over a further 0.375 s, with the timer's
                // progress passed through QuadOut; row 1 starts at 0.85 s and is fully opaque at
                // 1.225 s.
                star.Wait(0.475f * i + 0.375f).OnComplete(() => {
                    star.Wait(0.375f).OnUpdate((float progress) => {
                        _labels[j].BaseColor = GUIManager.CalloutTextColor * Ease.QuadOut(progress);
                    });
                });
                ++i;
            }

            ShowPortrait(_factionDataTex);

            return base.Show();
        }

        public override Tween Hide()
        {
            if (background != null)
                background.FadeOut(DEFAULT_TITLE_FADE_DURATION, 0).Ease(Ease.ExpoOut);
            logo.FadeOut(DEFAULT_TITLE_FADE_DURATION, 0).Ease(Ease.QuadOut);

            HidePortrait();

            // Slides the text group back to twice its width on the left, where Layout created it.
            _left.AnimateTo(-_left.AnchoredRect.Width * 2, logo.AnchoredRect.Height + 150, DEFAULT_TITLE_FADE_DURATION, 0).Ease(Ease.CubeOut);

            foreach (Armada.GUI.AnimatedImage star in _bulletStars)
            {
                star.AnimateScale(0.25f, 0.25f).Ease(Ease.CubeOut);
                star.FadeOut(0.25f).Ease(Ease.CubeOut);
            }

            // The caller waits on a 0.25 s timer on the popup tweener, matching the star fades.
            return _popupTweener.Timer(0.25f, 0);
        }
    }
}
