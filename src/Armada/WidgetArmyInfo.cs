/*
 * Observer HUD pieces for one player. WidgetArmyInfo assembles the panel and each frame refreshes
 * food and the starvation banner. WidgetArmyResources shows the commander portrait, building
 * counts and XP ring. WidgetArmyUnitOverview shows one icon per deck card with supply and
 * progress. All read live state from the session's world by player index and skip updating while
 * the world is null.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ArmadaData;
using NuclearWinter;
using NuclearWinter.UI;
using NWFont = NuclearWinter.UI.UIFont;
using NWScreen = NuclearWinter.UI.Screen;
using Armada.GUI.Core;
using Armada.GUI.Widgets;
using Armada.SessionUtil;
using Armada.Graphics;

namespace Armada
{
	public class WidgetArmyInfo : AnimatedGroup
	{
		WidgetObserverFoodCounter _foodCounter;
		NuclearWinter.UI.Label _playerName;
		ImageLabel _starving;
		Session _session;
		int _playerIndex;

		/// <summary>
		/// The session's world must exist here and hold a faction at playerIndex, since
		/// construction reads it directly.
		/// </summary>
		public WidgetArmyInfo(NuclearWinter.UI.Screen screen, Session session, int playerIndex) : base(screen)
		{
			this._session = session;
			this._playerIndex = playerIndex;

			ArmadaImage panelBottom = new ArmadaImage(screen, new DataTexture("atlas", "ui", "observer_bg"), false);
			AddChild(panelBottom);

			WidgetArmyResources resources = new WidgetArmyResources(screen);
			resources.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-35, 10, 221, 111);
			resources.SetArmy(this._session, _playerIndex);
			AddChild(resources);			

			NuclearWinter.UI.Label foodHeader = new NuclearWinter.UI.Label(Screen, Localization.Get(ArmadaData.LocString.HUD_Food), NuclearWinter.UI.Anchor.Center);
			foodHeader.BaseColor = foodHeader.Color = GUIManager.CalloutTextColor * .65f;
			foodHeader.Font = Screen.Style.Fonts[(int)FontManager.GameFont.eTraitFont];
			foodHeader.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(175, 105, 100, 20);
			AddChild(foodHeader);
			
			_foodCounter = new WidgetObserverFoodCounter(screen);
			_foodCounter.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(220, 60, 100, 50);
			AddChild(_foodCounter);

			Faction faction = _session.World.Factions[_playerIndex];
			_playerName = new NuclearWinter.UI.Label(screen, faction.Identity.Name, NuclearWinter.UI.Anchor.Start);
			_playerName.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(80, 24, 284, 50);
			_playerName.Color = faction.GetColor();
			_playerName.BaseColor = faction.GetColor();
			_playerName.Font = Screen.Style.Fonts[(int)FontManager.GameFont.eHudChatFont];
			AddChild(_playerName);

			_starving = new ImageLabel(screen, new DataTexture("atlas", "ui", "blackbg_buttontip"), Localization.Get(ArmadaData.LocString.OB_StarvingNoParam), GUIManager.CalloutTextColor, Screen.Style.Fonts[(int)FontManager.GameFont.eHudChatFont], true);
			_starving.Label.Anchor = NuclearWinter.UI.Anchor.Start;
			_starving.SetTextPosition(30, 0);
			_starving.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(50, 5, 204, 40);
			AddChild(_starving);
			_starving.Visible = false;

			// The unit row is 40 pixels narrower than the background image and starts 40 in.
			WidgetArmyUnitOverview unitOverview = new WidgetArmyUnitOverview(screen, session, playerIndex, panelBottom.ContentWidth - 40);
			unitOverview.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(40, 125, panelBottom.ContentWidth - 40, 95);
			AddChild(unitOverview);
		}

		public override void Update(float elapsedTime)
		{
			base.Update(elapsedTime);
			if (this._session.World == null)
			{
				return;
			}


			// Food is truncated to an integer before display.
			int food = (int)this._session.World.Factions[_playerIndex].Food;
			_foodCounter.UpdateFoodCount(food);

			Faction faction = _session.World.Factions[_playerIndex];
			// While alive, the banner shows only during starvation with the remaining time rounded
			// up. For example, StarvationTime 30 and progress 12.4 give 17.6, shown as 18. Once
			// the faction is dead, the banner is always shown with a fixed message.
			if (faction.Alive)
			{
				bool starving = this._session.World.Script.IsStarving(_playerIndex);
				this._starving.Visible = starving;
				if (starving)
				{
					this._starving.Text = Localization.Format(ArmadaData.LocString.OB_StarvationProgressParam, 
						FInt.Ceiling(DataSet.Active.BalanceData.StarvationTime - (_session.World.Script.Starvation[_playerIndex].Progress)).ToString());
				}
			}
			else
			{
				_starving.Visible = true;
				_starving.Text = Localization.Get(ArmadaData.LocString.OB_SentToKitchens);
			}
		}
	}

	public class WidgetArmyResources : AnimatedGroup
	{
		Session _session;
		int _playerIndex;
		CharacterIcon _portrait;
		ImageLabel _hqLabel;
		ImageLabel _farmLabel;
		Faction _faction;
		Color _textColor = GUIManager.GrayLabelColor;

		/// <summary>
		/// Counters start at "1" until the first Update after SetArmy replaces them.
		/// </summary>
		public WidgetArmyResources(NuclearWinter.UI.Screen screen) : base(screen)
		{
			_portrait = new CharacterIcon(screen,
				"commander_portrait_military",
				null,
				SpriteData.GetData("timer_circle"),
				Point.Zero,
				null,
				null,
				false); ;
			_portrait.TimerScale = 0;
			_portrait.AnchoredRect = AnchoredRect.CreateFixed(10, 0, 116, 116);
			AddChild(_portrait);

			_hqLabel = new ImageLabel(Screen, new DataTexture("atlas", "ui", "commander_hqbg"), "1", _textColor, Screen.Style.Fonts[(int)FontManager.GameFont.eNumberFarmFont]);
			_hqLabel.AnchoredRect = AnchoredRect.CreateFixed(132, 66, 51, 49);
			AddChild(_hqLabel);

			_farmLabel = new ImageLabel(Screen, new DataTexture("atlas", "ui", "commander_farmbg"), "1", _textColor, Screen.Style.Fonts[(int)FontManager.GameFont.eNumberFarmFont]);
			_farmLabel.AnchoredRect = AnchoredRect.CreateFixed(187, 66, 50, 49);
			AddChild(_farmLabel);
		}

		/// <summary>
		/// Must be called before Update shows anything, because Update returns while _faction is
		/// null. Needs the world to be present.
		/// </summary>
		public void SetArmy(Session session, int playerIndex)
		{
			_session = session;
			_playerIndex = playerIndex;
			_faction = _session.World.Factions[_playerIndex];
			_portrait.SetBackgroundTexture(_faction.Data.Pog);
		}

		public override void Update(float _fElapsedTime)
		{
			base.Update(_fElapsedTime);
			// Nothing updates until a faction with a commander is set and the world exists.
			if (_faction == null || _faction.Commander == null || _session.World == null)
				return;
			// The HQ counter shows the gristmill count, and the farm counter shows the farm count.
			_hqLabel.Text = _faction.Gristmills.Count.ToString();
			_farmLabel.Text = _faction.Farms.Count.ToString();
			_portrait.TimerColor = GUIManager.GameTextColor;
			// The portrait ring fills with the commander's progress toward the next level.
			_portrait.SetTimer(_faction.Commander.GetLevelXPProgress());
		}
	}

	public class WidgetArmyUnitOverview : AnimatedGroup
	{
		Session _session;
		public int _playerIndex;
		CharacterIcon[] _icons;

		/// <summary>
		/// Icons are created in deck order, and Update indexes _icons by the same positions. The
		/// deck's card order and count must therefore match the construction-time deck.
		/// </summary>
		public WidgetArmyUnitOverview(NuclearWinter.UI.Screen screen, Session session, int playerIndex, int width) : base(screen)
		{
			_session = session;
			_playerIndex = playerIndex;
			Faction faction = _session.World.Factions[_playerIndex];
			// Spacing is the leftover width per card minus the 56-pixel icon. For example, width
			// 300 with 4 cards gives 244 / 4 - 56 = 5. The deck needs at least one card for this
			// division.
			int xSpacing = (width - 56) / faction.Deck.Cards.Count - 56;
			BoxGroup iconContainer = new BoxGroup(screen,
				Orientation.Horizontal,
				xSpacing, NuclearWinter.UI.Anchor.Center);
			AddChild(iconContainer);
			_icons = new CharacterIcon[faction.Deck.Cards.Count];
			for (int i = 0; i < faction.Deck.Cards.Count; ++i)
			{
				DeckData.Card card = faction.Deck.Cards[i];
				CharacterIcon icon = new CharacterIcon(screen, "observer_unitbg",
					null,
					SpriteData.GetData("timer_circle"),
					new Point(0, -4),
					new Vector2(0, -24),
					new Vector2(0, 18), false);
				icon.TimerScale = .5f;
				icon.IconScale = .5f;
				icon.TimerColor = GUIManager.MenuTextColor;
				icon.SetStructure(card.Data, true, false);
				icon.TintColor = faction.GetColor();
				icon.TabFont = FontManager.GameFont.eTraitFont_EnglishNumericalUseOnly;
				iconContainer.AddChild(icon);
				_icons[i] = icon;
			}
		}

		public override void Update(float elapsedTime)
		{
			base.Update(elapsedTime);
			if (_session.World == null)
				return;
			string tabText = "";
			Faction faction = _session.World.Factions[_playerIndex];
			for (int i = 0; i < faction.Deck.Cards.Count; i++)
			{
				tabText = "";
				Color tabColor = GUIManager.GameTextColor;
				DeckData.Card card = faction.Deck.Cards[i];
				// Cards without a DeckStats entry keep whatever their icon last showed.
				if (faction.DeckStats.ContainsKey(card.Data))
				{
					Faction.DeckStat deckStat = faction.DeckStats[card.Data];
					_icons[i].TimerColor = GUIManager.GameTextColor;
					_icons[i].SetTimer(deckStat.MaxProgress);
					_icons[i].Blocked = false;
					BehaviorDataProduction behaviorProduction = card.Data.GetBehavior<BehaviorDataProduction>();
					if (behaviorProduction != null)
					{
						// Non-summon producers with a supply cap show count over cap, such as
						// "3/5". Other cases show the bare count, and only when it is above zero.
						if (deckStat.MaxSupply > 0 && !behaviorProduction.Summon)
						{
							tabText = deckStat.UnitCount + "/" + deckStat.MaxSupply;
						}
						else if (deckStat.UnitCount > 0)
							tabText = deckStat.UnitCount.ToString();
						// Only non-summon producers can show as blocked. Every other card was
						// reset to unblocked above.
						if (!behaviorProduction.Summon)
							_icons[i].Blocked = deckStat.Blocked;
					}
					else if (deckStat.UnitCount > 0)
						tabText = deckStat.UnitCount.ToString();
					_icons[i].TabText = tabText;
					_icons[i].TabTextColor = tabColor;
				}
			}
		}
	}
}
