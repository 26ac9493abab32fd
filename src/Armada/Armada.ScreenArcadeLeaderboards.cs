/*
 * Shows a leaderboard for one campaign mission at a time and lets the player switch missions, page
 * through the board and change its filter. The constructor loads and orders the mission list,
 * builds the leaderboard widget for index _mission (0 at start) and wires gamepad and keyboard
 * hints to the handlers. It then calls Show, which slides the widget from above the screen to its
 * centre; Hide sends it back above the screen.
 */
using System;
using NuclearWinter.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using ArmadaData;

namespace Armada
{
    public class ScreenLeaderboards : FullscreenPopup<GUIShell>
    {
	    /// <summary>
	    /// Only created when at least one mission exists, and the hints that call into it are
	    /// registered under the same condition.
	    /// </summary>
	    private StoryModeLeaderboardWidget _leaderboard;
		/// <summary>
		/// Index into _missions of the board on show; the next and previous handlers wrap it so it
		/// stays within 0..Count-1.
		/// </summary>
		private int _mission;
	    private System.Collections.Generic.List<SessionDescription> _missions;
	    public ScreenLeaderboards(GUIShell manager) :
            base(manager, PaneStyle.Normal)
        {
            HideBackground = true;
            Texture = null;

            SetTitle(Localization.Get(ArmadaData.LocString.MM_ButtonLeaderboards));

	        _missions = SessionIO.GetCampaignMissionWorlds();
	        // Sorts ascending by SaveKey: for keys 3 and 1 the comparison returns 2, so the
	        // mission with key 1 comes first.
	        _missions.Sort((a,b) => (int) a.SaveKey - (int) b.SaveKey);

			if (_missions != null && _missions.Count > 0)
	        {
		        _leaderboard = new StoryModeLeaderboardWidget(Screen, _missions[_mission], false, 0, 0);
		        // The top edge sits ContentHeight + 100 pixels above the screen, the same place
		        // Hide returns it to, so Show's animation brings it in from out of view.
		        _leaderboard.AnchoredRect = AnchoredRect.CreateTopCentered(-_leaderboard.ContentHeight - 100,
			        _leaderboard.ContentWidth, _leaderboard.ContentHeight);
		        AddChild(_leaderboard);
	        }

	        AddButtonHint(new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.MM_Back), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Minor,
		        (btn, gp) => { Dismiss(); }), Anchor.Start);

	        // Filter, paging and mission-switch handlers all use _leaderboard, so these hints are
	        // added only when it was built.
	        if (_missions != null && _missions.Count > 0)
	        {
		        var filterHint = new ButtonHint(Screen, Buttons.Back, Localization.Get(ArmadaData.LocString.ArenaView_FilterLeaderboard), GUIManager.ButtonHintTextColor,
			        AudioManager.ButtonStyle.Minor, OnLeaderboardFilterHint);
		        filterHint.SetAltKey(Keys.W);
		        AddButtonHint(filterHint, Anchor.Start);
				AddButtonHint(new ButtonHint(Screen, Buttons.LeftShoulder, 
                    Localization.Get(ArmadaData.LocString.ArenaView_PreviousPage), GUIManager.ButtonHintTextColor,
                    AudioManager.ButtonStyle.ScrollLeft, OnLeaderboardPageDown), Anchor.Start);
			    AddButtonHint(new ButtonHint(Screen, Buttons.RightShoulder, Localization.Get(ArmadaData.LocString.ArenaView_NextPage), 
                    GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.ScrollRight, OnLeaderboardPageUp), Anchor.Start);
		        var prevHint = new ButtonHint(Screen, Buttons.DPadLeft, Localization.Get(ArmadaData.LocString.MM_Previous), GUIManager.ButtonHintTextColor,
			        AudioManager.ButtonStyle.ScrollLeft, OnLeaderboardPrev);
		        prevHint.SetAltKey(Keys.A);
		        AddButtonHint(prevHint, Anchor.Start);
		        var nextHint = new ButtonHint(Screen, Buttons.DPadRight, Localization.Get(ArmadaData.LocString.MM_Next), GUIManager.ButtonHintTextColor,
			        AudioManager.ButtonStyle.ScrollRight, OnLeaderboardNext);
		        nextHint.SetAltKey(Keys.D);
		        AddButtonHint(nextHint, Anchor.Start);
	        }

            // Runs last because it reads _leaderboard's size to centre it.
            Show();
        }
	    

	    private void OnLeaderboardFilterHint(Button btn, int gp)
	    {
		    _leaderboard.ChangeLeaderboardFilter();
	    }

	    private void OnLeaderboardPageUp(Button btn, int gp)
	    {
		    _leaderboard.NextPage();
	    }

	    private void OnLeaderboardPageDown(Button btn, int gp)
	    {
		    _leaderboard.PreviousPage();
	    }

	    private void OnLeaderboardNext(Button btn, int gp)
	    {
		    _mission++;
		    // Wraps from the last mission to the first: with 5 missions, index 4 becomes 5 and
		    // then 0.
		    if (_mission >= _missions.Count)
			    _mission = 0;
		    _leaderboard.SetMission(_missions[_mission]);
	    }

	    private void OnLeaderboardPrev(Button btn, int gp)
	    {
		    _mission--;
		    // Wraps from the first mission to the last: with 5 missions, index 0 becomes -1 and
		    // then 4.
		    if (_mission < 0)
			    _mission = _missions.Count - 1;
		    _leaderboard.SetMission(_missions[_mission]);
	    }

        public override Glide.Tween Show()
        {
            // Centres the widget: on a 1920-wide screen a 1000-wide board lands at x 460.
            _leaderboard?.AnimateTo((Screen.Width - _leaderboard.ContentWidth) / 2, (Screen.Height - _leaderboard.ContentHeight) / 2, 0.25f).Ease(UIUtils.EaseBounce);
            ShowTitle(DEFAULT_TITLE_FADE_DURATION);
            return base.Show();
        }

        public override Glide.Tween Hide()
        {
            CancelInputs = true;
            _leaderboard?.AnimateTo((Screen.Width - _leaderboard.ContentWidth) / 2, -_leaderboard.ContentHeight - 100, 0.25f).Ease(UIUtils.EaseInHard);
            HideTitle(DEFAULT_TITLE_FADE_DURATION);
            // Returns a 0.25-second tween on the popup itself, matching the widget's 0.25-second
            // exit, instead of base.Hide's result.
            return _popupTweener.Tween(this, null, 0.25f);
        
        }
    }
}
