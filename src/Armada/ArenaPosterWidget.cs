/*
 * Shows an arena rank poster and animates it when the rank changes. The poster is a framed tier
 * portrait, a rotated tier name, a rank label, and an arc of star slots with filled stars drawn
 * over them. The constructor builds the widgets through Layout and sizes itself to the frame.
 * AnimateToNewRank compares the new rank with the one on screen and hands off to AnimateWin or
 * AnimateLoss, which add or remove filled stars through AddStar and RemoveStar. When the tier
 * changes, the chain reaches AnimateChangeTier, which crossfades the two portrait layers and
 * rebuilds the star row with LayoutStars. Star tweens, waits and a failsafe timer each invoke the
 * stored completion callback, so it can run more than once per rank change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using Glide;
using Armada.GUI;
using ArmadaData;
using Microsoft.Xna.Framework.Graphics;
using ArmadaDebug;
using Armada;

namespace Armada
{
    /// <summary>
    /// Children are added in this order: frame, back portrait, front portrait, ribbon, tier name,
    /// rank label, overlay, and finally the stars.
    /// </summary>
    public class ArenaPosterWidget : AnimatedGroup
    {
        #region Static data
        /// <summary>
        /// Pixel size of one star slot's fixed rect, and the horizontal spacing unit used by
        /// LayoutStars.
        /// </summary>
        private const int STAR_DIMENSIONS = 90;
        /// <summary>
        /// Scale that a newly added star shrinks down from, and that a removed star grows to while
        /// it fades.
        /// </summary>
        private const float STAR_BIG_SCALE = 1.5f;
        /// <summary>
        /// Resting scale of every filled star and every empty slot in the row.
        /// </summary>
        private const float STAR_SMALL_SCALE = 0.45f;
        /// <summary>
        /// Staggering delay in seconds for the tier-down star reset; three of these make the wait
        /// before lost stars are removed.
        /// </summary>
        private const float STAR_BLOOP_OFFSET = 0.25f;
        /// <summary>
        /// Seconds for each half of the portrait crossfade.
        /// </summary>
        private const float XFADE_TIME = 0.5f;
        /// <summary>
        /// Seconds after a rank change before the failsafe timer invokes the completion callback,
        /// whatever the star tweens are doing.
        /// </summary>
        private const float MAX_ANIMATION_TIME = 4.5f;
        #endregion

        #region Data members
        
        private DataTexture _starTex;
        private DataTexture _emptyStarTex;

        private ArmadaImage _posterFrame;
        private ArmadaImage _posterOverlay;

        private AnimatedImage _posterFront;
        private AnimatedImage _posterBehind;
        private AnimatedImage _posterRibbon;
        
        /// <summary>
        /// Rank and tier currently shown. AnimateToNewRank overwrites both right after starting the
        /// animations, so tween callbacks that run later already see the new values.
        /// </summary>
        private int _displayRank;
        private int _displayTier;

        /// <summary>
        /// Filled stars in slot order: _stars[i] sits in the same fixed rect as _emptyStars[i], and
        /// removals always take the last entry.
        /// </summary>
        private List<AnimatedImage> _stars = new List<AnimatedImage>();
        private List<AnimatedImage> _emptyStars = new List<AnimatedImage>();

        private RotatedLabel _tierNameLabel;
        private Label _bonusStarsLabel;

        /// <summary>
        /// Separate tweener that holds only the failsafe timer; it advances solely through Update.
        /// </summary>
        private Tweener _animationMaxTimer = new Tweener();

        /// <summary>
        /// Completion callback for the current rank change; each AnimateToNewRank call replaces it.
        /// </summary>
        private Action _onCompleteAnimation;

        #endregion

        /// <summary>
        /// The tier is derived from the rank, so the starting portrait and star row always match
        /// the given rank.
        /// </summary>
        public ArenaPosterWidget(Screen screen, int rank) : base(screen)
        {
            _displayRank = rank;
            _displayTier = ArenaMatchmakingModel.GetTierQualified(_displayRank);

            CanFocus = false;

            // Layout must run before UpdateContentSize, because UpdateContentSize reads
            // _posterFrame, which Layout creates.
            this.Layout();
            this.UpdateContentSize();
        }
        
        protected internal override void UpdateContentSize()
        {
            this.ContentWidth = this._posterFrame.ContentWidth;
            this.ContentHeight = this._posterFrame.ContentHeight;
        }

        #region Layout

        private void Layout()
        {
            // The overlay is created here but added only after the labels, so it sits over the
            // portraits, ribbon and text.
            this._posterFrame = new ArmadaImage(
                this.Screen,
                new DataTexture("ui/menus/arena_pictureframe"),
                false
                );
            this._posterOverlay = new ArmadaImage(
                this.Screen,
                new DataTexture("ui/menus/arena_pictureframe_overlay"),
                false
                );
            this.AddChild(this._posterFrame);

            // The back and front portraits share one rect inside the frame. The front normally
            // shows the poster, and the back receives the next tier's texture during the
            // crossfade.
            this._posterBehind = new AnimatedImage(
                this.Screen,
                new DataTexture(this.GetTierPoster(_displayTier)),
                renderScale: 1.0f
                );
            this._posterBehind.Stretch = true;
            this._posterBehind.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(
                37,
                73,
                439,
                617
                );
            this.AddChild(this._posterBehind);

            this._posterFront = new AnimatedImage(
                this.Screen,
                new DataTexture(this.GetTierPoster(_displayTier)),
                renderScale: 1.0f
                );
            this._posterFront.Stretch = true;
            this._posterFront.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(
                37,
                73,
                439,
                617
                );
            this.AddChild(this._posterFront);

            this._posterRibbon = new AnimatedImage(
                this.Screen,
                new DataTexture("ui/menus/arena_titleribbon"),
                renderScale: 1.0f
                );
            this._posterRibbon.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(36, 73, _posterRibbon.ContentWidth, _posterRibbon.ContentHeight);
            this.AddChild(this._posterRibbon);

            // The label is rotated by 335 degrees (-25) around an anchor point offset from its
            // fixed rect.
            this._tierNameLabel = new RotatedLabel(Screen, ArenaMatchmakingModel.GetTierDesc(_displayTier).Name, Anchor.Center);
            this._tierNameLabel.Font = this.Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular30];
            this._tierNameLabel.Color = this._tierNameLabel.BaseColor = GUIManager.MenuTextColor;
            this._tierNameLabel.AnchoredRect = AnchoredRect.CreateFixed(37, 80, 439, 617);
            this._tierNameLabel.Angle = MathHelper.ToRadians(335);
            this._tierNameLabel.AnchorPoint = new Vector2(-3, 120);
            this.AddChild(this._tierNameLabel);

            // Ranks above RANK_MAX read as "+N"; for example, rank RANK_MAX + 3 gives "+3". At or
            // below RANK_MAX the label starts hidden.
            int numBonusStars = _displayRank - ArenaMatchmakingModel.RANK_MAX;
            this._bonusStarsLabel = new Label(Screen, string.Format("+{0}", numBonusStars), Anchor.Center);
            this._bonusStarsLabel.Font = this.Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold50];
            this._bonusStarsLabel.Color = this._bonusStarsLabel.BaseColor = GUIManager.MenuTextColor;
            // The rect is sized to "+99" plus 50 px, so two-digit values fit without resizing.
            Vector2 textSize = _bonusStarsLabel.Font.MeasureString("+99");
            _bonusStarsLabel.Visible = numBonusStars > 0;
            this._bonusStarsLabel.AnchoredRect = AnchoredRect.CreateBottomCentered(150, (int)textSize.X + 50, (int)textSize.Y);
            this.AddChild(this._bonusStarsLabel);
            this._bonusStarsLabel.OutlineColor = GUIManager.ButtonHintKeyboardLabelColor;
            this._bonusStarsLabel.OutlineRadius = 2;
            this.AddChild(this._posterOverlay);

            _starTex = new DataTexture("ui/menus/arena_starfilled");
            _emptyStarTex = new DataTexture("ui/menus/arena_starempty");
            // LayoutStars also calls UpdateBonusStarLabel when the tier has any stars, which makes
            // the label visible and replaces its text with the rank.
            int numStars = ArenaMatchmakingModel.GetNumStarsForTier(_displayTier);
            int numStarsFilled = ArenaMatchmakingModel.GetNumStarsFilled(_displayRank, _displayTier);
            DebugTools.Write("ArenaPosterWidget:  rank {0} , tier {1},  stars {2}/{3}", _displayRank, _displayTier, numStarsFilled, numStars, DebugTools.Categories.ArenaEvents, DebugTools.Importance.INFO);
            this.LayoutStars(numStars, numStarsFilled);
        }
        #endregion
        #region Update

        /// <summary>
        /// Advancing _animationMaxTimer here is what lets the failsafe started in AnimateToNewRank
        /// fire.
        /// </summary>
        public override void Update(float elapsedTime)
        {
            base.Update(elapsedTime);
            _animationMaxTimer.Update(elapsedTime);
        }
        #endregion
        #region Poster


        
        /// <summary>
        /// Clamps the tier to the 0–7 range of portrait assets; for example, tier 9 gives
        /// ".../tier7" and -1 gives ".../tier0".
        /// </summary>
        private string GetTierPoster(int tier)
        {
            int assetTier = tier;
            if (assetTier < 0)
            {
                assetTier = 0;
            }
            else if (assetTier > 7)
            {
                assetTier = 7;
            }

            return string.Format("ui/portraits/arena/tier{0}", assetTier);
        }
    #endregion
    
        #region Animation

        /// <summary>
        /// A higher rank goes to AnimateWin, a lower one to AnimateLoss, and an equal rank invokes
        /// the callback at once. The failsafe timer is started in all three cases, and the
        /// displayed rank and tier are overwritten before any tween finishes.
        /// </summary>
        public void AnimateToNewRank(int newRank, Action onComplete)
        {
            _onCompleteAnimation = onComplete;

            int newTier = ArenaMatchmakingModel.GetTierQualified(newRank);

            if (newRank > _displayRank)
            {
                AnimateWin(newRank, newTier);
            }
            else if (newRank < _displayRank)
            {
                AnimateLoss(newRank, newTier);
            }
            else
            {
                if( _onCompleteAnimation != null )
                { 
                    _onCompleteAnimation();
                }
            }

            _displayRank = newRank;
            _displayTier = newTier;
            // The rank label switches to the new rank immediately rather than at the end of the
            // animation.
            UpdateBonusStarLabel();

            // Failsafe so the sequence always completes.
            _animationMaxTimer.Timer(MAX_ANIMATION_TIME).OnComplete(() =>
            {
                if (_onCompleteAnimation != null)
                {
                    _onCompleteAnimation();
                }
            }
            );
        }
        
        
        /// <summary>
        /// rankUp compares against _displayTier at call time. From a win, this runs inside a star
        /// tween callback after _displayTier already equals newTier, so &gt;= makes rankUp true.
        /// From a loss, it runs inside AnimateToNewRank while _displayTier still holds the old,
        /// higher tier, so rankUp is false.
        /// </summary>
        private Glide.Tween AnimateChangeTier(int newRank, int newTier)
        {
            bool rankUp = (newTier >= _displayTier);

            // Step 1:   Bring in new Tier image behind old

            // Setup back poster for tier change
            this._posterBehind.TextureFile = GetTierPoster(newTier);

            // Animate front poster away - to reveal new poster behind it

            this._posterFront.FadeOut(XFADE_TIME).Ease(Glide.Ease.QuadIn).OnComplete(() =>
            {
                // After fading out, the front is reloaded with the new texture and made opaque so
                // it covers the back layer. The name reads _displayTier, which by the time this
                // tween completes already holds the new tier.
                this._posterFront.TextureFile = GetTierPoster(newTier);
                this._posterFront.Opacity = 1.0f;
                this._tierNameLabel.Text = ArenaMatchmakingModel.GetTierDesc(_displayTier).Name;
            });

            // If we got a Tier DOWN, delay the 'star remove' so they don't happen overlapping - it's less confusing to player
            if (!rankUp)
            {
                // On a tier down, after 0.25 s the row is rebuilt for the new tier with every slot
                // filled. All slots and stars then fade in from 0 over 1 s after another 0.25 s
                // delay, and each empty slot's fade invokes the completion callback. Surplus stars
                // are stripped later.
                _posterFront.Wait(STAR_BLOOP_OFFSET).OnComplete(() =>
                {
                    int numStars = ArenaMatchmakingModel.GetNumStarsForTier(newTier);
                    LayoutStars(numStars, numStars);  // layout a full row to start the animation with of to-be-decremented stars
                    // Animate stars away

                    // remove/blank stars
                    foreach (AnimatedImage star in _emptyStars)
                    {
                        star.Opacity = 0f;
                        star.FadeIn(1f, STAR_BLOOP_OFFSET).Ease(Glide.Ease.CubeOut).OnComplete(() =>
                        {
                            if (_onCompleteAnimation != null)
                            {
                                _onCompleteAnimation();
                            }
                        });
                    }

                    // remove/blank stars
                    foreach (AnimatedImage star in _stars)
                    {
                        star.Opacity = 0f;
                        star.FadeIn(1f, STAR_BLOOP_OFFSET).Ease(Glide.Ease.CubeOut);
                    }
                });
                Armada.Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_rank_tierdecrease", 1, 0, 1);

            }
            else
            {
                Armada.Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_rank_tierincrease", 1, 0, 1);
            }


            // Step 2:   Bring in new Tier image in front
            return _posterBehind.FadeIn(XFADE_TIME).Ease(Glide.Ease.QuadIn).OnComplete(() =>
            {
                // Both fades last XFADE_TIME, so the back layer is hidden again about when the
                // front has been reloaded with the same texture.
                _posterBehind.Opacity = 0;

                int newNumStars = ArenaMatchmakingModel.GetNumStarsForTier(newTier);
                int numStarsFilled = ArenaMatchmakingModel.GetNumStarsFilled(newRank, newTier);

                // if it's an up, recreate stars in new final position
                if (rankUp)
                {
                    // On a tier up, the row is rebuilt directly with the final fill count; filled
                    // stars appear without their own tween.
                    LayoutStars(newNumStars, numStarsFilled);
                }

                // show stars
                Glide.Tween startTween = null;
                int i = 0;
                if (rankUp)
                {
                    foreach (AnimatedImage star in _emptyStars)
                    {
                        star.Opacity = 0f;
                        star.SetScale(0.75f);
                        // Empty slots pop in one after another: slot i starts 0.125·i s late and
                        // shrinks from 0.75 to the resting scale over 0.375 s with a bounce.
                        star.AnimateScale(STAR_SMALL_SCALE, 0.375f, 0.125f * i).Ease(Glide.Ease.BounceOut);
                        startTween = star.FadeIn(0.375f, 0.125f * i).Ease(Glide.Ease.CubeOut);
                        i++;
                    }
                }

                i = 0;
                if (rankUp)
                {                
                    // calculate the time it will take for each star to animate in so we can delay them appropriately
                    float totalAnimTime = (((_emptyStars.Count - 1) * 0.125f) + 0.375f);
                    // The wait matches the end of the last slot's tween; for example, 5 slots give
                    // 4·0.125 + 0.375 = 0.875 s.
                    _posterFront.Wait(totalAnimTime).OnComplete(() =>
                    {
                        if (_onCompleteAnimation != null)
                        {
                            _onCompleteAnimation();
                        }
                    });

                }
                else
                {
                    // There's no way to tell how long the scale and fade will take on the stars before it, 
                    // so just using a magic number for how long the wait should be.  Tweener has no good timers (Timer and OnDone)
                    float totalAnimTime = STAR_BLOOP_OFFSET * 3;
                    // On a tier down, 0.75 s after the crossfade ends, filled stars are removed
                    // from the end down to the new fill count. For example, a full row of 5 with 2
                    // filled in the new tier removes indices 4, 3 and 2.
                    _posterFront.Wait(totalAnimTime).OnComplete(() =>
                            {
                                // remove any lingering stars
                                if (_stars.Count > numStarsFilled)
                                {
                                    // Every index is read before any star leaves the list, because
                                    // each star is removed from _stars only in its own OnComplete.
                                    for (int starIndex = _stars.Count - 1; starIndex >= numStarsFilled; starIndex--)
                                    {
                                        AnimatedImage star = _stars[starIndex];
                                        star.AnimateScale(STAR_BIG_SCALE, 0.5f, 0f).Ease(Glide.Ease.CubeOut);
                                        Glide.Tween theTween = star.FadeOut(0.5f, 0f).Ease(Glide.Ease.CubeOut);
                                        theTween.OnBegin(() =>
                                        {
                                            Armada.Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_rank_down", 1, 0, 1);
                                        });
                                        theTween.OnComplete(() =>
                                        {
                                            this.RemoveChild(star);
                                            // Here, unlike in RemoveStar, the star leaves _stars
                                            // only when its fade ends.
                                            this._stars.Remove(star);
                                            if (_onCompleteAnimation != null)
                                            {
                                                _onCompleteAnimation();
                                            }
                                        });
                                    }
                                }
                                else
                                {
                                    if (_onCompleteAnimation != null)
                                    {
                                        _onCompleteAnimation();
                                    }
                                }
                            });

                }

            });

        }
        
        
        /// <summary>
        /// Makes sure the filled stars for the old rank exist, then fills up to the new count. A
        /// tier change fills every remaining slot first, and the tier change runs when the last
        /// star finishes.
        /// </summary>
        private void AnimateWin(int newRank, int newTier)
        {

            // Fill count of the rank being left, measured in the tier being left.
            int numStarsFilled = ArenaMatchmakingModel.GetNumStarsFilled(_displayRank, _displayTier);
            int prevTier = _displayTier;

            // if we somehow got filled stars removed, add them back
            for (int i = _stars.Count; i < numStarsFilled; i++)
            {
                // Each added star tweens in and then invokes the callback, because the tier passed
                // here equals prevTier.
                AddStar(_displayRank, _displayTier, i, prevTier);
            }

            // The new fill count is still computed against the old tier; it is used only when the
            // tier does not change.
            int newNumStarsFilled = ArenaMatchmakingModel.GetNumStarsFilled(newRank, _displayTier);
            if (newTier != prevTier)
            {
                // On a tier up, the remaining slots are filled in from numStarsFilled to the last
                // index, and the star at the last index starts AnimateChangeTier when it finishes.
                // For example, with 3 of 5 filled, stars 3 and 4 are added and star 4 triggers the
                // tier change.
                for (int i = numStarsFilled; i < _emptyStars.Count; i++)
                {
                    AddStar(newRank, newTier, i, prevTier);
                }
            } else
            {
                // see if you have a new filled star
                if (newNumStarsFilled > numStarsFilled)
                {
                    // On the same tier, only newly earned stars are added; for example, going from
                    // 1 to 3 filled adds indices 1 and 2, and each invokes the callback when done.
                    for(int i=numStarsFilled; i < newNumStarsFilled; i++)
                    {
                        AddStar(newRank, newTier, i, prevTier);
                    }
                }    
            }
        }
        

        /// <summary>
        /// Creates a filled star at STAR_BIG_SCALE over slot starIndex, then fades and bounces it
        /// down to the resting scale over 0.5 s. An index outside the row skips the star entirely
        /// and goes straight to the tier change or the callback.
        /// </summary>
        private void AddStar(int newRank, int newTier, int starIndex, int prevTier)
        {
            AnimatedImage starIcon = new AnimatedImage(this.Screen, _starTex, STAR_BIG_SCALE);

            // add another star
            if (starIndex < _emptyStars.Count && starIndex >= 0)
            {
                // match new star anchor to the matching empty
                AnchoredRect emptyRect = _emptyStars.ElementAt(starIndex).AnchoredRect;
                // Copies the slot's left, top and size into a fixed rect; a missing Left or Top
                // becomes 0.
                starIcon.AnchoredRect = AnchoredRect.CreateFixed(emptyRect.Left.GetValueOrDefault(), emptyRect.Top.GetValueOrDefault(), emptyRect.Width, emptyRect.Height);
                starIcon.Opacity = 0f;
                AddChild(starIcon);
                _stars.Add(starIcon);
                // For example, in a 5-slot row only starIndex 4 counts as the last star.
                bool lastStar = starIndex == _emptyStars.Count - 1;

                // animate in the star
                starIcon.AnimateScale(STAR_SMALL_SCALE, 0.5f, 0f).Ease(Glide.Ease.BounceOut);
                Glide.Tween theTween = starIcon.FadeIn(0.5f, 0f).Ease(Glide.Ease.CubeOut);
                theTween.OnBegin(() =>
                        {
                            // play star fill
                            Armada.Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_rank_up", 1, 0, 1);
                        });

                theTween.OnComplete(() =>
                        {
                            // With a tier change, only the last star of the row starts
                            // AnimateChangeTier when it finishes.
                            if (prevTier != newTier)
                            {
                                if (lastStar)
                                {
                                    AnimateChangeTier(newRank, newTier);
                                }
                            }
                            else
                            {
                                if (_onCompleteAnimation != null)
                                {
                                    _onCompleteAnimation();
                                }
                            }
                        });
            }
            else
            {
                // we got promoted?
                if (prevTier != newTier && starIndex == _emptyStars.Count)
                {
                    // An index equal to the slot count is one past the end of the row; with a tier
                    // change, it goes straight to the crossfade.
                    AnimateChangeTier(newRank, newTier);
                }
                else
                {
                    if (_onCompleteAnimation != null)
                    {
                        _onCompleteAnimation();
                    }
                }
                }
            }


        /// <summary>
        /// Removes stars beyond the old fill count, then either removes the lost ones or, on
        /// demotion, starts the tier change. On demotion it runs once, even when no stars
        /// were filled.
        /// </summary>
        private void AnimateLoss(int newRank, int newTier)
        {

            // Fill counts for the old rank and for the new rank, both measured in the old tier.
            int numStarsFilled = ArenaMatchmakingModel.GetNumStarsFilled(_displayRank, _displayTier);
            int prevTier = _displayTier;
            int newNumStarsFilled = ArenaMatchmakingModel.GetNumStarsFilled(newRank, _displayTier);
            // Handle 'extra stars'
            for (int i = _stars.Count; i > numStarsFilled; i--)
            {
                if (i >= 0)
                {
                    // Each call removes the current last star, so this loop trims any stars beyond
                    // the old fill count; for example, 4 stars with 2 filled removes two.
                    RemoveStar(_displayRank, _displayTier, prevTier);
                }
            }

            // Handle 'missing' stars and demotion
            if (newTier != prevTier)
            {
                // A call with a different tier goes to AnimateChangeTier, so it is made once.
                RemoveStar(newRank, newTier, prevTier);
            }
            else
            {
                // On the same tier, the difference is removed; for example, going from 3 filled to
                // 1 makes two calls, and each takes the new last star.
                for (int i = 0; i < numStarsFilled - newNumStarsFilled; i++)
                {
                    RemoveStar(newRank, newTier, prevTier);
                }
            }
        }

        /// <summary>
        /// On the same tier, the last filled star grows to STAR_BIG_SCALE while fading out over 0.5
        /// s, leaves the widget when done, and then invokes the callback. With no filled stars,
        /// nothing happens. On a different tier, the call hands off to AnimateChangeTier instead.
        /// </summary>
        private void RemoveStar(int newRank, int newTier, int prevTier)
        {
            // Nothing special about the animation here, just okay changing the copy based on promote/demote for clarity
            if (prevTier == newTier)
            {
                if (_stars.Count > 0)
                {
                    int starIndex = _stars.Count - 1;
                    AnimatedImage star = _stars.ElementAt(starIndex);
                    star.AnimateScale(STAR_BIG_SCALE, 0.5f, 0f).Ease(Glide.Ease.CubeOut);
                    Glide.Tween theTween = star.FadeOut(0.5f, 0f).Ease(Glide.Ease.CubeOut);
                    theTween.OnBegin(() =>
                            {
                                Armada.Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_rank_down", 1, 0, 1);
                            });
                    theTween.OnComplete(() =>
                            {
                                this.RemoveChild(star);
                                if (_onCompleteAnimation != null)
                                {
                                    _onCompleteAnimation();
                                }
                            });
                    // The star is dropped from the list immediately, before its tween ends, so the
                    // next call in the same loop picks the star before it.
                    _stars.Remove(star);
                }
            }
            else
            {
                AnimateChangeTier(newRank, newTier);
            }
        }



        /// <summary>
        /// Discards every star and slot, then rebuilds a centred arc of starCount slots with filled
        /// stars over the first numStarsFilled. A count of zero leaves the row empty and does not
        /// touch the rank label.
        /// </summary>
        public void LayoutStars( int starCount, int numStarsFilled )
        {
            // The row's baseline sits 180 px above the bottom of the content.
            int y = this.ContentHeight - 180;

            // clear existing stars
            foreach (AnimatedImage star in this._stars)
            {
                this.RemoveChild(star);
            }
            _stars.Clear();
            foreach (AnimatedImage emptyStar in this._emptyStars)
            {
                this.RemoveChild(emptyStar);
            }
            _emptyStars.Clear();

            // create new stars
            if (starCount > 0)
            {

                // The stars follow half a sine period, so the middle ones sit lowest. For example,
                // with 3 stars the step is π/4, and sin/1.5 gives 0.47, 0.67 and 0.47, which is
                // 42, 60 and 42 px below y with 90 px slots.
                double stepSize = Math.PI / (starCount + 1);
                for (int i = 0; i < starCount; i++)
                {
                    double yOffsetScale = Math.Abs(Math.Sin(stepSize * (i + 1)) / 1.5);

                    // A single star would get sin(π/2)/1.5 ≈ 0.67; it is fixed at 0.5 instead.
                    if (starCount == 1)
                    {
                        yOffsetScale = 0.5;
                    }

                    // Centres the row. For example, with a content width of 500 and 3 stars,
                    // startX = (500−270)/2 = 115 and offsetX = (500−230)/3 = 90, so the slots sit
                    // at 115, 205 and 295.
                    int startX = (this.ContentWidth - (starCount * STAR_DIMENSIONS)) / 2;
                    int offsetX = (this.ContentWidth - (startX * 2)) / starCount;

                    AnimatedImage starEmpty = new AnimatedImage(this.Screen, _emptyStarTex, 1.0f);
                    starEmpty.AnchoredRect = AnchoredRect.CreateFixed(
                        startX + offsetX * i,
                        y + (int)(yOffsetScale * STAR_DIMENSIONS),
                        STAR_DIMENSIONS,
                        STAR_DIMENSIONS
                        );
                    starEmpty.X = startX + offsetX * i;
                    // X and Y are set alongside the fixed rect; Y scales by the texture height
                    // rather than by STAR_DIMENSIONS.
                    starEmpty.Y = y + (int)(yOffsetScale * _emptyStarTex.Height);
                    starEmpty.SetScale(STAR_SMALL_SCALE);
                    starEmpty.ForceLayout();
                    // A one-star row hides its empty slot, while its filled star still shows.
                    starEmpty.Visible = starCount > 1; // only show empty stars on starred animations, and not for greyed out old tier
                    this._emptyStars.Add(starEmpty);
                    this.AddChild(starEmpty);

                    // Filled stars take exactly the placement of their slot, which keeps index i
                    // of both lists aligned.
                    if (i < numStarsFilled)
                    {
                        AnimatedImage star = new AnimatedImage(this.Screen, _starTex, 1.0f);
                        star.AnchoredRect = AnchoredRect.CreateFixed(
                            startX + offsetX * i,
                            y + (int)(yOffsetScale * STAR_DIMENSIONS),
                            STAR_DIMENSIONS,
                            STAR_DIMENSIONS
                            );
                        star.X = startX + offsetX * i;
                        star.Y = y + (int)(yOffsetScale * _starTex.Height);
                        star.SetScale(STAR_SMALL_SCALE);
                        star.ForceLayout();
                        this._stars.Add(star);
                        this.AddChild(star);
                    }
                }

                UpdateBonusStarLabel();
            }
        }

        /// <summary>
        /// Makes the label visible and shows the plain rank number, replacing the "+N" text set in
        /// Layout.
        /// </summary>
        private void UpdateBonusStarLabel()
        {
            _bonusStarsLabel.Visible = true;
            _bonusStarsLabel.Text = string.Format("{0}", _displayRank);
        }
        #endregion

    }
}
