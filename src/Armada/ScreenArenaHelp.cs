/*
 * Shows a fullscreen arena help popup with a dimmed backdrop, a tilted logo, a rank poster and
 * four text lines, each marked by a star bullet. The constructor builds the backdrop and logo,
 * calls Layout to place the poster and the text column off-screen, then adds a single dismiss
 * hint. Show slides both in and staggers each star's fade, scale pop, sound cue and its label's
 * colour fade by 0.475 seconds per index, and Hide reverses the slides. Layout must run after the
 * logo exists, because the column's top is read from the logo's height.
 */
using NuclearWinter;
using NuclearWinter.UI;
using Armada.GUI;
using Glide;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System.Collections.Generic;
using ArmadaData;

namespace Armada
{
    public class ScreenArenaHelp : FullscreenPopup<ArmadaMenuManager>
    {
        AnimatedImage background;
        AnimatedImage logo;

        ArenaPosterWidget _poster;
        int _posterTop;

        AnimatedGroup _left;
        List<AnimatedImage> _bulletStars = new List<AnimatedImage>();
        List<Label> _labels = new List<Label>();
        int _bulletsTop;

        public ScreenArenaHelp(ArmadaMenuManager gameManager)
            : base(gameManager, PaneStyle.ArenaHelp)
        {
            background = new AnimatedImage(Screen, Color.Black * 0.75f, AnchoredRect.CreateFixed(0, 0, Screen.Width, Screen.Height), 1f);
            AddChild(background);

            logo = new AnimatedImage(Screen, TextureManager.GetLocalizedLogo(), 0.475f);
            // The rotation is in radians, roughly 5.4 degrees.
            logo.Rotation = -0.09424778f;
            // Width and Height are the popup's own, so the logo sits 4% in from the left and takes
            // 29% by 32.4% of the popup.
            logo.AnchoredRect = AnchoredRect.CreateTopLeftAnchored((int)(Width * 0.04f), 50, (int)(Width * 0.29), (int)(Height * 0.324));
            AddChild(logo);

            Layout();

            //if we've never seen the arena screen, only offer a continue button.   No going back
            if (OptionsData.Active.Other.FirstTimeSeeingArena)
            {
                // The flag is cleared and saved before the hint is added, so every later opening
                // takes the else branch and offers B to go back instead.
                OptionsData.Active.Other.FirstTimeSeeingArena = false;
                SessionIO.SaveOptions();
                AddButtonHint(new ButtonHint(Screen, Buttons.A, Localization.Get(LocString.CONTINUE), GUIManager.ButtonHintTextColor, 
                AudioManager.ButtonStyle.Normal, (x,gp) => Dismiss()), Anchor.Start);
            }
            else
            {
                AddButtonHint(new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.MM_Back), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, (x, gp) => Dismiss()), Anchor.Start); ;
            }
        }

        protected override void Layout()
        {
            int tier = 5;

            // The poster shows rank RequiredRank + stars - 1 for the fixed tier; with a required
            // rank of 20 and 3 stars that is rank 22.
            _poster = new ArenaPosterWidget(Screen, ArenaMatchmakingModel.GetTierDesc(tier).RequiredRank + ArenaMatchmakingModel.GetNumStarsForTier(tier)-1);
            _posterTop = (Screen.Height - _poster.ContentHeight) / 2 - 25;
            // The x of minus twice the poster width keeps it out of view until Show moves it to
            // 400; Hide sends it back to the same x.
            _poster.AnchoredRect = AnchoredRect.CreateTopRightAnchored(-_poster.ContentWidth*2, _posterTop, _poster.ContentWidth, _poster.ContentHeight);
            AddChild(_poster);

            int leftWidth = 850;
            int spacing = 30;
            int labelWidth = leftWidth - 100;
            int labelHeight = 50;

            // Hide recomputes this same logo height plus 150 rather than reading _bulletsTop, so
            // both expressions must change together.
            _bulletsTop = logo.AnchoredRect.Height + 150;
            _left = new AnimatedGroup(Screen);
            // The column starts at x -1700, fully left of the screen, and Show slides it to x 200.
            _left.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-leftWidth*2, _bulletsTop, leftWidth, 400);
            AddChild(_left);
            
            BoxGroup labels = new BoxGroup(Screen, Orientation.Vertical, spacing, Anchor.Start);
            // Bullets go in a plain Group with hand-computed tops, so the stars are not spaced by
            // the BoxGroup and must be aligned by the formula below.
            Group bullets = new Group(Screen);
            _left.AddChild(labels);
            _left.AddChild(bullets);

            Label label = new Label(Screen, Localization.Format(ArmadaData.LocString.ArenaHelp_First, "6"), Anchor.Start);
            label.WrapText = true;
            // The y offsets of -10, 0, 5 and 5 only nudge each label inside its BoxGroup slot.
            label.AnchoredRect = AnchoredRect.CreateFixed(0, -10, labelWidth, labelHeight);
            label.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular32];
            // Multiplying by 0 makes the text fully transparent; Show later fades each label up to
            // CalloutTextColor.
            label.BaseColor = GUIManager.CalloutTextColor * 0;
            labels.AddChild(label);
            _labels.Add(label);
                   
            label = new Label(Screen, Localization.Get(ArmadaData.LocString.ArenaHelp_Second), Anchor.Start);
            label.WrapText = true;
            label.AnchoredRect = AnchoredRect.CreateFixed(0, 0, labelWidth, labelHeight);
            label.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular32];
            label.BaseColor = GUIManager.CalloutTextColor * 0;
            labels.AddChild(label);
            _labels.Add(label);

            label = new Label(Screen, Localization.Get(ArmadaData.LocString.ArenaHelp_Third), Anchor.Start);
            label.WrapText = true;
            label.AnchoredRect = AnchoredRect.CreateFixed(0, 5, labelWidth, labelHeight);
            label.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular32];
            label.BaseColor = GUIManager.CalloutTextColor * 0;
            labels.AddChild(label);
            _labels.Add(label);

            label = new Label(Screen, Localization.Get(ArmadaData.LocString.ArenaHelp_Fourth), Anchor.Start);
            label.WrapText = true;
            label.AnchoredRect = AnchoredRect.CreateFixed(0, 5, labelWidth, labelHeight);
            label.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular32];
            label.BaseColor = GUIManager.CalloutTextColor * 0;
            labels.AddChild(label);
            _labels.Add(label);

            // One star is made per label, so all labels must be added to _labels before this loop.
            for (int i = 0; i < _labels.Count; i++)
            {
                var tile = new DataTexture("ui/menus/arena_starfilled");
                float scale = 0.35f;
                AnimatedImage bullet = new AnimatedImage(Screen, tile, scale);

                int size = (int)(tile.Height * scale);
                // Worked case: with a tile height of 100 and zero padding, size is 35 and top is
                // (35 + 10) * i - 8 + 6, giving -2, 43, 88 and 133.
                int top = (size +(spacing-10-bullets.Padding.Vertical)/2 + _labels[i].Padding.Vertical/2) * i - size/4 + 6 /*fudge*/;

                bullet.Opacity = 0;
                // The x of -size - 5 places the star just left of the labels with a 5 pixel gap.
                bullet.AnchoredRect = AnchoredRect.CreateFixed(-size -5, top, size, size);
                bullets.AddChild(bullet);
                _bulletStars.Add(bullet);
            }
        }

        public override Tween Show()
        {
            background.FadeIn(0.4f, 0).Ease(Ease.QuadOut);
            logo.FadeIn(0.4f, 0).Ease(Ease.QuadOut);
            
            _poster.AnimateTo(400, _posterTop, 0.25f, 0.15f).Ease(UIUtils.EaseBounce);
            _left.AnimateTo(200, _bulletsTop, 0.25f, 0.15f).Ease(UIUtils.EaseBounce);
            
            int starIndex = 0;
            foreach(AnimatedImage star in _bulletStars)
            {
                // The loop counter is copied because the lambdas below run later and would
                // otherwise all see its final value.
                int index = starIndex;
                // The delay grows by 0.475 per star (star 2 starts at 1.2), and the cue suffix is
                // 1-based, so star 0 plays cue 1.
                star.FadeIn(0.4f, 0.25f + 0.475f * index).Ease(UIUtils.EaseBounce).OnBegin(()=>Singleton<AudioManager>.Use.PlayCue(string.Format("event:/ui/menu_rank_helpstar_{0}",index+1),1f,0f,1f));
                // The star pops up to scale 0.6 and then settles back to 0.35, the scale it was
                // built with in Layout.
                star.AnimateScale(0.6f, 0.125f, DEFAULT_TITLE_FADE_DURATION + 0.475f*index).Ease(Ease.BounceOut).
                    OnComplete(()=>star.AnimateScale(0.35f, 0.25f, 0.25f).Ease(UIUtils.EaseBounce));

                // After 0.375 + 0.475 * index seconds a second 0.375 second wait drives the
                // matching label from transparent to full colour along a QuadOut curve.
                star.Wait(0.375f+0.475f*index).OnComplete(()=>
                {
                    star.Wait(0.375f).OnUpdate(progress=>
                    {
                        _labels[index].BaseColor = GUIManager.CalloutTextColor * Ease.QuadOut(progress);
                    });
                });

                starIndex++;
            }

            return base.Show();
        }

        public override Tween Hide()
        {
            background.FadeOut(DEFAULT_TITLE_FADE_DURATION, 0).Ease(Ease.ExpoOut);
            logo.FadeOut(DEFAULT_TITLE_FADE_DURATION, 0).Ease(Ease.QuadOut);
            _poster.AnimateTo(-_poster.ContentWidth*2, _posterTop, DEFAULT_TITLE_FADE_DURATION, 0).Ease(Ease.CubeOut);
            // The column's y here equals _bulletsTop, so it slides straight left.
            _left.AnimateTo(-_left.AnchoredRect.Width*2, logo.AnchoredRect.Height + 150, DEFAULT_TITLE_FADE_DURATION, 0).Ease(Ease.CubeOut);

            foreach (AnimatedImage star in _bulletStars)
            {
                star.AnimateScale(0.25f, 0.25f, 0).Ease(Ease.CubeOut);
                star.FadeOut(0.25f, 0).Ease(Ease.CubeOut);
            }

            // The returned tween is a 0.25 second timer that matches the star fade-out, not the
            // base hide.
            return _popupTweener.Timer(0.25f, 0);
        }
    }
}
