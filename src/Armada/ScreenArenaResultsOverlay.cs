/*
 * Shows the player's arena rank after a match: a poster drops from above the screen to the
 * vertical centre, holds for 1.5 seconds, then animates from the model's previous rank to its
 * current one. When the rank animation's callback has fired and the poster has stopped animating,
 * Update closes the popup. When another screen covers this one, the results graph screen given at
 * construction is pushed. With a null model the poster shows rank 0 and the popup closes after the
 * hold without a rank change.
 */
using ArmadaData;
using Glide;
using NuclearWinter;
using NuclearWinter.UI;
using Microsoft.Xna.Framework;

namespace Armada
{
    public class ScreenArenaResultsOverlay : FullscreenPopup<ArmadaMenuManager>
    {
        const float HOLD_TIME = 1.5f;
        const float PAUSE_BEFORE_RANK_ANIM = 1.5f;
        ArenaPosterWidget _posterWidget;
        ArenaMatchmakingModel _model;
        ScreenResultsGraphOverlay _nextScreen;
        int _posterTop;
        bool _awaitingRankChangeAnimationComplete;

        public ScreenArenaResultsOverlay(ArmadaMenuManager _manager, ArenaMatchmakingModel model, ScreenResultsGraphOverlay nextScreen) : base(_manager, PaneStyle.None)
        {
            _model = model;
            _nextScreen = nextScreen;

            if (model != null)
            {
                _posterWidget = new ArenaPosterWidget(Screen, model.PreviousRank);
            }
            else
            {
                _posterWidget = new ArenaPosterWidget(Screen, 0);
            }

            // The poster starts above the screen, one full height up and centred horizontally.
            _posterWidget.AnchoredRect = AnchoredRect.CreateTopCentered(-_posterWidget.ContentHeight, _posterWidget.ContentWidth, _posterWidget.ContentHeight);
            AddChild(_posterWidget);
            _posterTop = (Screen.Height - _posterWidget.ContentHeight) / 2;
        }

        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);
            // Both checks are needed: the flag marks that the rank change was requested or
            // skipped, and IsAnimating holds the close until the poster has settled.
            if (!_posterWidget.IsAnimating && _awaitingRankChangeAnimationComplete)
            {
                Close();
            }
        }

        public override Tween Show()
        {
            _posterWidget.AnimateTo(0, _posterTop, 0.5f, 0f).Ease(UIUtils.EaseBounce).OnComplete(()=> 
            this._popupTweener.Timer(HOLD_TIME,0f).OnComplete(()=>
            {
                // With no model there is no new rank to animate to.
                if (_model != null)
                {
                    _posterWidget.AnimateToNewRank(_model.CurrentRank, ()=>_awaitingRankChangeAnimationComplete = true);
                }
                else
                {
                    _awaitingRankChangeAnimationComplete = true;
                }
            }
            ));
            return base.Show();
        }

        public override Tween Hide()
        {
            return _posterWidget.AnimateTo(0, -_posterWidget.ContentHeight, 0.35f, HOLD_TIME).Ease(Ease.CubeOut);
        }

        public override void OnCovered()
        {
            base.OnCovered();

            // Covering this popup is what advances to the stored graph screen.
            Manager.Push(_nextScreen);
        }
    }
}
