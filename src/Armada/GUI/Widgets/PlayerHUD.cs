/*
 * Builds and runs one player's in-game HUD. It pairs a game view that follows the focused
 * faction's camera with a group of overlay widgets: food counter, unit bar, selected-unit panel,
 * chat log, signpost, objectives, a starvation or objective-timer banner, commander panels, a
 * defeat banner and two help panels. The constructor lays these out once from the player count and
 * screen slot, and SetPlayer binds them to a faction. Show, ShowFast, Hide and HideFast slide the
 * widgets in and out with sound cues, while Update handles fades, script flags, selection and
 * starvation every frame. Draw clips everything to this HUD's rectangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Glide;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.Input;
using static NuclearWinter.Resolution;
using NuclearWinter.UI;
using ArmadaData;
using Armada.GUI.Core;
using Armada.Graphics;
using Microsoft.Xna.Framework.Input;
using static ArmadaData.Bindings;
using NuclearWinter;
using Armada.SessionUtil;
using Armada.Utils;
using Armada.Network;

namespace Armada.GUI.Widgets
{
	public partial class PlayerHUD : Group
	{
		/// <summary>
		/// Gives access to the session, its world and script; nearly every method reads through it.
		/// </summary>
		private SessionManager _sessionManager;

		/// <summary>
		/// Index of the faction this HUD follows; _focusFaction looks it up. It stays 0 until
		/// SetPlayer or SetPlayerNoHUD changes it.
		/// </summary>
		private int _focusPlayerIndex;
		/// <summary>
		/// Number of local screens; it chooses single-screen or split-screen layout and the
		/// commander panel spacing.
		/// </summary>
		private int _numPlayers;
		/// <summary>
		/// This HUD's slot among the split screens; IsLeft reads it.
		/// </summary>
		private int _hudPosition;

		private const int UNIT_BAR_POS = 684;
		private const int STARVING_MESSAGE_Y_OFFSET = 50;
		private const int _rallyHelpPos = 50;

		private Group _hudGroup;

		/// <summary>
		/// Tracks whether the starvation/timer banner is currently on screen. UpdateHudMessages
		/// sets it, and Show/ShowFast use it to restore the banner after a hide.
		/// </summary>
		private bool _starvingMessageFadedIn = false;
		private WidgetStarving _starvingMessage;

		private GameViewGame _gameView;

		private WidgetFoodCounter _foodCounter;
		private AnimatedGroup _unitBarContainer;
		private WidgetUnitBar _unitBar;
		private WidgetReactionChat _reactChat;
		private WidgetChatLog _chatLog;
		private WidgetSignpost _signpost;
		private WidgetObjective _objectives;
		/// <summary>
		/// One commander panel per faction, indexed the same as the world's faction collection;
		/// _commanderWidgetsShowing records which ones are slid in.
		/// </summary>
		private WidgetCommander[] _commanderWidgets;
		private bool[] _commanderWidgetsShowing;
		private UnitInfoText _selectedUnitInfo;
		private UnitInfoPortrait _selectedUnitPortrait;
		private WidgetEnemyDefeated _defeatMsg;

		private bool _showing;

		/// <summary>
		/// These flags record whether each panel was last animated in, so Update only starts a new
		/// animation when the script flag changes.
		/// </summary>
		bool _objectivesShowing = false;
		bool _rallyHelpShowing = false;
		bool _groupHelpShowing = false;
		AnimatedGroup _rallyHelp;
		AnimatedGroup _groupHelp;
		AnimatedGroup _selectedUnitBar;

		public Point2 Viewport = Point2.Zero;

		public bool IsSingleScreen
		{
			get
			{
				return this._numPlayers <= 1;
			}
		}

		public bool IsFading
		{
			get
			{
				return _fadeDirection != 0f;
			}
		}

		/// <summary>
		/// Fade rate per second: positive while fading in, negative while fading out, zero when
		/// idle. For example, FadeIn(2) gives 0.5, so alpha goes from 0 to 1 in two seconds.
		/// </summary>
		private float _fadeDirection = 0f;
		private float _fadeAlpha = 1f;
		/// <summary>
		/// Indexes the world's factions with _focusPlayerIndex, so it reflects whichever player
		/// SetPlayer chose last.
		/// </summary>
		protected Faction _focusFaction
		{
			get
			{
				return _sessionManager.Session.World.Factions[_focusPlayerIndex];
			}
		}

		public PlayerHUD(Screen screen, ContentManager _content, SessionManager sessionManager, LobbyInterface netInterface, int numPlayers, int index)
			: base(screen)
		{
			_sessionManager = sessionManager;
			_numPlayers = numPlayers;
			_hudPosition = index;

			// Subscribes to world events so signpost text and faction losses reach this HUD; both
			// handlers ignore or filter by the focused faction.
			this._sessionManager.Session.World.Events.HUDSignpostEvents.Listen(this.OnSignpostMessage);
			this._sessionManager.Session.World.Events.FactionLostEvent.Listen(OnFactionLostEvent);

			// The game view fills the whole HUD and is added before _hudGroup, so the overlay
			// widgets sit above the world view in the child list.
			_gameView = new GameViewGame(this.Screen, _sessionManager.Session);
			_gameView.AnchoredRect = AnchoredRect.CreateFull(0, 0, 0, 0);
			base.AddChild(_gameView);

			_hudGroup = new Group(screen);
			base.AddChild(_hudGroup);

			_starvingMessage = new WidgetStarving(screen);
			// The starting y of minus the banner height keeps it above the top edge until
			// UpdateHudMessages slides it to STARVING_MESSAGE_Y_OFFSET. On split screens the else
			// branch further down replaces this anchor.
			if (numPlayers == 1)
			{
				_starvingMessage.AnchoredRect = AnchoredRect.CreateTopCentered(-_starvingMessage.ContentHeight, _starvingMessage.ContentWidth, _starvingMessage.ContentHeight);
			}
			else if (IsLeft())
			{
				_starvingMessage.AnchoredRect = AnchoredRect.CreateTopRightAnchored(STARVING_MESSAGE_Y_OFFSET, -_starvingMessage.ContentHeight, _starvingMessage.ContentWidth, _starvingMessage.ContentHeight);
			}
			else
			{
				_starvingMessage.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(STARVING_MESSAGE_Y_OFFSET, -_starvingMessage.ContentHeight, _starvingMessage.ContentWidth, _starvingMessage.ContentHeight);
			}
			_hudGroup.AddChild(_starvingMessage);
			_starvingMessage.Visible = false;

			_reactChat = new WidgetReactionChat(screen, 0, 140);
			AddChild(_reactChat);
			_reactChat.Visible = false;

			// Every faction gets a panel, whether or not it will ever be shown; Update decides
			// visibility from GetVisibleCommanderWidgets.
			_commanderWidgets = new WidgetCommander[this._sessionManager.Session.World.Factions.Count];
			_commanderWidgetsShowing = new bool[this._sessionManager.Session.World.Factions.Count];
			for (int i = 0; i < this._sessionManager.Session.World.Factions.Count; i++)
			{
				_commanderWidgets[i] = new WidgetCommander(screen);
				// Panels start at x -500, the same x HideCommanderWidget returns them to. Rows are
				// 90 high under a top margin of 150 with several players or 10 with one; for
				// example, with two players the faction at index 2 starts at 150 + 180 = 330.
				_commanderWidgets[i].AnchoredRect = AnchoredRect.CreateTopRightAnchored(-500, (_numPlayers > 1 ? 150 : 10) + i * 90, 500, 90);
				_commanderWidgets[i].SetFaction(this._sessionManager.Session, i);

				AddChild(_commanderWidgets[i]);
			}

			// foodAdjust shrinks the food counter and unit bar as screens get smaller: one player
			// gives 2, two give 1, three or more give 0.
			int foodAdjust = 2;
			if (numPlayers == 2)
			{
				foodAdjust = 1;
			}
			else if (numPlayers > 2)
			{
				foodAdjust = 0;
			}

			_foodCounter = new WidgetFoodCounter(screen, _sessionManager.Session, foodAdjust, IsLeft());

			_hudGroup.AddChild(_foodCounter);

			_unitBarContainer = new AnimatedGroup(screen);
			_unitBar = new WidgetUnitBar(screen, foodAdjust, IsLeft());
			_hudGroup.AddChild(_unitBarContainer);

			//Single Hud
			float scale = foodAdjust < 2 ? 0.7f : 1f;
			_selectedUnitInfo = new UnitInfoText(screen, scale, true);
			_selectedUnitInfo.Font = screen.Style.Fonts[(int)FontManager.GameFont.eNumberUnitCostFont];

			//Selected Unit Hud
			_selectedUnitBar = new AnimatedGroup(screen);
			// A single screen gets the wide wood bar at UNIT_BAR_POS and a separate portrait panel
			// in the bottom right corner. Split screens fold the portrait and info text into the
			// unit bar container instead, mirrored by side.
			if (this.IsSingleScreen)
			{
				_selectedUnitPortrait = new UnitInfoPortrait(screen, 0.9f);

				var backing = new ArmadaImage(screen, new DataTexture("atlas", "ui", "unitbar_woodbg"));
				backing.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, backing.ContentHeight);

				_unitBar.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, WidgetUnitBar.BAR_HEIGHT);

				_unitBarContainer.AddChild(backing);
				_unitBarContainer.AddChild(_unitBar);
				// The container starts below the screen at -PORTRAIT_HEIGHT; Show animates its y
				// to 0.
				_unitBarContainer.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(UNIT_BAR_POS, -UnitInfoPortrait.PORTRAIT_HEIGHT, backing.ContentWidth, UnitInfoPortrait.PORTRAIT_HEIGHT);

				//Food counter
				_foodCounter.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(-WidgetFoodCounter.FOOD_COUNTER_WIDTH, 0, WidgetFoodCounter.FOOD_COUNTER_WIDTH, 188);

				_selectedUnitInfo.AnchoredRect = AnchoredRect.CreateBottomRightAnchored(25, 5, _selectedUnitInfo.ContentWidth, _selectedUnitInfo.ContentHeight);

				var portraitBackBounding = new ArmadaImage(screen, new DataTexture("atlas", "ui", "portrait_woodbg"));
				portraitBackBounding.AnchoredRect = AnchoredRect.CreateBottomRightAnchored(0, 0, portraitBackBounding.ContentWidth, portraitBackBounding.ContentHeight);

				var overlayImage = new ArmadaImage(screen, new DataTexture("atlas", "ui", "portrait_woodbg_overlay"));
				overlayImage.AnchoredRect = AnchoredRect.CreateBottomRightAnchored(0, 0, portraitBackBounding.ContentWidth, portraitBackBounding.ContentHeight);

				// The portrait is a square as wide as the wood background, raised so it overlaps
				// 50 pixels of the background's top.
				_selectedUnitPortrait.AnchoredRect = AnchoredRect.CreateBottomRightAnchored(0, portraitBackBounding.ContentHeight - 50, portraitBackBounding.ContentWidth, portraitBackBounding.ContentWidth);
				_selectedUnitBar.AddChild(_selectedUnitPortrait);
				// Order matters for layering: the portrait goes first, then the wood frame, the
				// info text and the overlay on top.
				_selectedUnitBar.AddChild(portraitBackBounding);
				_selectedUnitBar.AddChild(_selectedUnitInfo);
				_selectedUnitBar.AddChild(overlayImage);
				// The whole panel starts one background width plus 100 pixels past the right edge,
				// and its height covers the background plus the part of the portrait above it.
				_selectedUnitBar.AnchoredRect = AnchoredRect.CreateBottomRightAnchored(-portraitBackBounding.ContentWidth - 100,0, portraitBackBounding.ContentWidth, portraitBackBounding.ContentHeight + portraitBackBounding.ContentWidth - 50);
				_hudGroup.AddChild(_selectedUnitBar);
			}
			else
			{
				// The counter starts 715 pixels off its side of the screen, and the banner starts
				// off the opposite side, so they never overlap on a narrow split screen.
				_foodCounter.AnchoredRect = IsLeft() ? AnchoredRect.CreateTopLeftAnchored(-715, 0, 715, 100) : AnchoredRect.CreateTopRightAnchored(-715, 0, 715, 100);
				_starvingMessage.AnchoredRect = IsLeft() ? AnchoredRect.CreateTopRightAnchored(-_starvingMessage.ContentWidth, 0, _starvingMessage.ContentWidth, _starvingMessage.ContentHeight) : AnchoredRect.CreateTopLeftAnchored(-_starvingMessage.ContentWidth, 0, _starvingMessage.ContentWidth, _starvingMessage.ContentHeight);

				// The portrait is mirrored on right-hand screens so it faces into the screen.
				_selectedUnitPortrait = new UnitInfoPortrait(screen, 0.65f, flip: !IsLeft());
				if (IsLeft())
				{
					var backing = new ArmadaImage(screen, new DataTexture("atlas", "ui", "splitscreen4_unitbarwoodbgl"));
					backing.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, backing.ContentHeight);

					// The bar gets the background's width minus 1.6 portrait widths, which leaves
					// room for the portrait next to it.
					_unitBar.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(0, 0, backing.ContentWidth - (int)(UnitInfoPortrait.PORTRAIT_WIDTH * 1.6f), WidgetUnitBar.BAR_HEIGHT);

					_selectedUnitPortrait.AnchoredRect = AnchoredRect.CreateBottomRightAnchored(40, backing.ContentHeight - 20, UnitInfoPortrait.PORTRAIT_WIDTH, UnitInfoPortrait.PORTRAIT_HEIGHT);
					_unitBarContainer.AddChild(_selectedUnitPortrait);

					_unitBarContainer.AddChild(backing);
					// On split screens the container starts at -600, the same y that Hide and
					// HideFast send it back to.
					_unitBarContainer.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(0, -600, backing.ContentWidth, 200);

					_selectedUnitInfo.AnchoredRect = AnchoredRect.CreateBottomRightAnchored(25, 15, _selectedUnitInfo.ContentWidth, (int)(_selectedUnitInfo.ContentHeight * scale));
				}
				else
				{
					var backing = new ArmadaImage(screen, new DataTexture("atlas", "ui", "splitscreen4_unitbarwoodbgr"));
					backing.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, backing.ContentHeight);

					_unitBar.AnchoredRect = AnchoredRect.CreateBottomRightAnchored(0, 0, backing.ContentWidth - (int)(UnitInfoPortrait.PORTRAIT_WIDTH * 1.6f), WidgetUnitBar.BAR_HEIGHT);

					_selectedUnitPortrait.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(40, backing.ContentHeight - 20, UnitInfoPortrait.PORTRAIT_WIDTH, UnitInfoPortrait.PORTRAIT_HEIGHT);
					_unitBarContainer.AddChild(_selectedUnitPortrait);

					_unitBarContainer.AddChild(backing);
					_unitBarContainer.AnchoredRect = AnchoredRect.CreateBottomRightAnchored(0, -600, backing.ContentWidth, 200);

					_selectedUnitInfo.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(25, 15, _selectedUnitInfo.ContentWidth, (int)(_selectedUnitInfo.ContentHeight * scale));
				}

				// The info text and bar are added after the background so they draw on top of it.
				_unitBarContainer.AddChild(_selectedUnitInfo);
				_unitBarContainer.AddChild(_unitBar);
			}

			_chatLog = new WidgetChatLog(screen, _sessionManager.Session, netInterface);
			// Left-hand screens get a chat log twice the default height, while right-hand screens
			// keep the default height.
			_chatLog.AnchoredRect = IsLeft() ? AnchoredRect.CreateLeftAnchored(40, 360, 360, WidgetChatLog.DEFAULT_HEIGHT * 2) : AnchoredRect.CreateRightAnchored(50, 360, 360, WidgetChatLog.DEFAULT_HEIGHT);
			_hudGroup.AddChild(_chatLog);

			_signpost = new WidgetSignpost(screen);
			// The signpost starts at -350, above the screen; OnSignpostMessage moves it to 50 to
			// show text and back to -350 to hide it.
			_signpost.AnchoredRect = AnchoredRect.CreateTopAnchored(600, -350, 600, 300);
			_hudGroup.AddChild(_signpost);

			_objectives = new WidgetObjective(screen, _sessionManager.Session.Description, true, false, false, _sessionManager.Session.Script);
			// The objectives panel starts one panel width off the left edge, and Show moves it to
			// x 20.
			_objectives.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-_objectives.ContentWidth, 20, _objectives.ContentWidth, 300);
			_hudGroup.AddChild(_objectives);

			_defeatMsg = new WidgetEnemyDefeated(screen);
			_defeatMsg.AnchoredRect = AnchoredRect.CreateTopCentered(-_defeatMsg.ContentHeight, _defeatMsg.ContentWidth, _defeatMsg.ContentHeight);
			_hudGroup.AddChild(_defeatMsg);

			//Rally Help
			int largestX = 1000;
			int _singleLineOffset = 0;
			_rallyHelp = new AnimatedGroup(screen);
			_rallyHelp.Visible = false;

			var _rallyHelpBackground = new ArmadaImage(screen, "ui/menus/custommatch_playerlistbg", true);
			_rallyHelp.AddChild(_rallyHelpBackground);

			AnimatedGroup textContainer = new AnimatedGroup(screen);
			_rallyHelp.AddChild(textContainer);

			this._hudGroup.AddChild(_rallyHelp);
			_rallyHelpBackground.AnchoredRect = AnchoredRect.CreateFull(20, 0, 0, 0);

			int _rallyHelpAccum = 0;

			// CreateButtonHint returns the x just past the button image, so the labels start right
			// after it; with no hint textures it returns 0.
			var offset = CreateButtonHint(textContainer, 0, GameActions.RallyGroup2);

			Label backgroundElement;
			var _rallyGroupTitle = new Label(screen, Localization.Get(LocString.HELP_AttackMoveTitle, "") + ": ", NuclearWinter.UI.Anchor.Start, GUIManager.CalloutTextColor);
			_rallyGroupTitle.Font = screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold38];
			// Each row is a bold title followed by a regular description. The description begins
			// 10 pixels before the title ends and 5 pixels higher, to line up the baselines of the
			// two fonts.
			_rallyGroupTitle.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(offset, _rallyHelpAccum, largestX, 40);
			// DoLayout followed by UpdateContentSize measures the label so its ContentWidth can be
			// used to place the next label.
			_rallyGroupTitle.DoLayout(new Rectangle(0, 0, largestX, 40));
			_rallyGroupTitle.UpdateContentSize();
			textContainer.AddChild(_rallyGroupTitle);

			backgroundElement = new Label(screen, Localization.Get(LocString.HELP_AttackMoveDescription, ""), NuclearWinter.UI.Anchor.Start, GUIManager.GameTextColor);
			backgroundElement.Font = screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular28];
			backgroundElement.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(offset + _rallyGroupTitle.ContentWidth - 10, _rallyHelpAccum - 5, largestX, 40);
			backgroundElement.DoLayout(new Rectangle(0, 0, largestX, 40));
			backgroundElement.UpdateContentSize();

			// The width is measured while the description is still a single line, and wrapping is
			// turned on afterwards; _singleLineOffset becomes the widest row of button, title and
			// description.
			_singleLineOffset = offset + _rallyGroupTitle.ContentWidth + backgroundElement.ContentWidth;

			backgroundElement.WrapText = true;

			textContainer.AddChild(backgroundElement);

			// Rows overlap by 15 pixels; _rallyHelpAccum ends up as the panel's total height.
			_rallyHelpAccum += backgroundElement.ContentHeight - 15;

			_rallyGroupTitle = new Label(screen, Localization.Get(LocString.HELP_FocusTitle, "") + ": ", NuclearWinter.UI.Anchor.Start, GUIManager.CalloutTextColor);
			_rallyGroupTitle.Font = screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold38];
			_rallyGroupTitle.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(offset, _rallyHelpAccum, largestX, 40);
			_rallyGroupTitle.DoLayout(new Rectangle(0, 0, largestX, 40));
			_rallyGroupTitle.UpdateContentSize();
			textContainer.AddChild(_rallyGroupTitle);

			backgroundElement = new Label(screen, Localization.Get(LocString.HELP_FocusDescription, ""), NuclearWinter.UI.Anchor.Start, GUIManager.GameTextColor);
			backgroundElement.Font = screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular28];
			backgroundElement.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(offset + _rallyGroupTitle.ContentWidth - 10, _rallyHelpAccum - 5, largestX, 40);
			backgroundElement.DoLayout(new Rectangle(0, 0, largestX, 40));
			backgroundElement.UpdateContentSize();

			// The panel width is whichever row is wider. For example, rows of 700 and 820 pixels
			// give 820.
			_singleLineOffset = System.Math.Max(_singleLineOffset, offset + _rallyGroupTitle.ContentWidth + backgroundElement.ContentWidth);

			backgroundElement.WrapText = true;

			_rallyHelpAccum += backgroundElement.ContentHeight - 15;

			textContainer.AddChild(backgroundElement);

			// The panel is centred horizontally and starts its own height above the top edge; Show
			// and Update drop it to _rallyHelpPos.
			_rallyHelp.AnchoredRect = AnchoredRect.CreateTopCentered(-_rallyHelpAccum, _singleLineOffset, _rallyHelpAccum);
			_rallyHelp.UpdateContentSize();

			//Group Help
			_rallyHelp.Opacity = 0.8f;
			_groupHelp = new AnimatedGroup(screen);
			_groupHelp.Visible = false;
			this._hudGroup.AddChild(_groupHelp);

			ArmadaImage _groupHelpLeft = new ArmadaImage(screen, "ui/menus/custommatch_playerlistbg", true);
			_groupHelp.AddChild(_groupHelpLeft);

			ArmadaImage _groupHelpRight = new ArmadaImage(screen, "ui/menus/custommatch_playerlistbg", true);
			_groupHelp.AddChild(_groupHelpRight);

			AnimatedGroup _groupHelpContainer = new AnimatedGroup(screen);
			_groupHelp.AddChild(_groupHelpContainer);

			int textYOffset = 10;
			// The group help panel puts two hints side by side, each a button image followed by a
			// bold action name. The x offset is carried from the first pair to the second.
			var rallyGroup1Offset = CreateButtonHint(_groupHelpContainer, 0, GameActions.RallyGroup1);

			var _groupHelpText = new Label(screen, Localization.Get(LocString.GameActions_RallyGroup1, ""), NuclearWinter.UI.Anchor.Start, GUIManager.GameTextColor);
			_groupHelpText.Font = screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold38];
			_groupHelpText.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(rallyGroup1Offset - 10, textYOffset, largestX, 40);
			_groupHelpText.DoLayout(new Rectangle(0, textYOffset, largestX, 40));
			_groupHelpText.UpdateContentSize();

			_groupHelpContainer.AddChild(_groupHelpText);

			// rallyGroup1Offset now points past the first label; the left backing image is sized
			// from it.
			rallyGroup1Offset += _groupHelpText.ContentWidth;
			_groupHelpLeft.AnchoredRect = AnchoredRect.CreateLeftAnchored(20, textYOffset, 5, rallyGroup1Offset - textYOffset);

			// A 20-pixel gap separates the two pairs, and the second button starts there.
			rallyGroup1Offset += 20;
			int rallyGroup2Offset = rallyGroup1Offset;

			rallyGroup2Offset = CreateButtonHint(_groupHelpContainer, rallyGroup2Offset, GameActions.RallyGroup2);
			_groupHelpText = new Label(screen, Localization.Get(LocString.GameActions_RallyGroup2, ""), NuclearWinter.UI.Anchor.Start, GUIManager.GameTextColor);
			_groupHelpText.Font = screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold38];
			_groupHelpText.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(rallyGroup2Offset - 10, textYOffset, largestX, 40);
			_groupHelpText.DoLayout(new Rectangle(0, textYOffset, largestX, 40));
			_groupHelpText.UpdateContentSize();

			_groupHelpContainer.AddChild(_groupHelpText);

			rallyGroup2Offset += _groupHelpText.ContentWidth;

			// The right backing starts 20 pixels after the gap and stretches to the end of the
			// second label.
			_groupHelpRight.AnchoredRect = AnchoredRect.CreateLeftAnchored(rallyGroup1Offset + 20, textYOffset, 5, rallyGroup2Offset - (rallyGroup1Offset + 20) - textYOffset);
			// Like the rally panel, this one is centred and parked 60 pixels above the top until
			// it is shown.
			_groupHelp.AnchoredRect = AnchoredRect.CreateTopCentered(-60, rallyGroup2Offset, 60);
			_groupHelp.UpdateContentSize();
			_groupHelp.Opacity = 0.8f;
		}

		/// <summary>
		/// Adds the first control hint for an action (optional coloured backing, button image and
		/// optional key text), centred in a slot that starts at x. It returns x plus the slot
		/// width, or x unchanged when no textures exist for the current control mode.
		/// </summary>
		int CreateButtonHint(AnimatedGroup group, int x, GameActions action)
		{
			List<Tuple<DataTexture, DataTexture, string>> hintTextures;
			if (TextureManager.GetButtonHintTextures(action, this.Screen.CurrentControlMode, out hintTextures) && hintTextures.Count > 0)
			{
				var usedHintTexture = hintTextures[0];

				var hintTexture = new ArmadaImage(Screen, usedHintTexture.Item2);
				Vector2 textSize = Vector2.Zero;

				//Calculate the control button width
				var hintWidth = usedHintTexture.Item2.Width;

				//Don't get textsize if there isn't text.
				var _hintFont = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular22];
				if (usedHintTexture.Item3 != null)
				{
					textSize = _hintFont.MeasureString(usedHintTexture.Item3);
					// For example, a 40-pixel button with text 30 pixels wide gives a slot of
					// max(40, 62) = 62, centred at x + 31.
					hintWidth = System.Math.Max(hintWidth, ((int)textSize.X) + 32); // 16 pixels of padding surrounding the text.
				}

				//Set the position of the main hint
				var _groupHint1Pos = new Point2(x + hintWidth / 2, 5);

				//Add the images to the group
				if (usedHintTexture.Item1 != null)
				{
					var _groupHintBackingColor1 = new ArmadaImage(Screen, usedHintTexture.Item1);
					_groupHintBackingColor1.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(_groupHint1Pos.X - _groupHintBackingColor1.ContentWidth / 2, _groupHint1Pos.Z, _groupHintBackingColor1.ContentWidth, _groupHintBackingColor1.ContentHeight);
					group.AddChild(_groupHintBackingColor1);
				}

				// The button image is stretched to the slot width, so longer key names widen the
				// button rather than overflowing it.
				hintTexture.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(_groupHint1Pos.X - hintWidth / 2, _groupHint1Pos.Z, hintWidth, hintTexture.ContentHeight);
				group.AddChild(hintTexture);

				//Add text to the group
				if (usedHintTexture.Item3 != null)
				{
					var _groupText1 = new Label(Screen, usedHintTexture.Item3, Anchor.Center);
					_groupText1.Font = _hintFont;
					// The label box is 20 pixels larger than the text and shifted up 5 pixels, so
					// the centred text sits over the button.
					_groupText1.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(_groupHint1Pos.X - _groupText1.ContentWidth / 2 - 10, _groupHint1Pos.Z - 5, _groupText1.ContentWidth + 20, _groupText1.ContentHeight + 20);
					group.AddChild(_groupText1);
				}
								
				return hintWidth + x;
			}

			return x;
		}

		/// <summary>
		/// Slot 0 is always on the left. Slot 1 is on the left only with more than two players:
		/// with four players, slots 0 and 1 are left and 2 and 3 are right, while with two players
		/// slot 1 is right.
		/// </summary>
		private bool IsLeft()
		{
			return _hudPosition == 0 || (_hudPosition == 1 && _numPlayers > 2);
		}

		public void Dispose()
		{
			_gameView.Dispose();
		}

		/// <summary>
		/// A zero time snaps to fully visible and ends any running fade. Otherwise the call is
		/// ignored while a fade-in is already running; a fade-out in progress is replaced, with
		/// alpha restarting at 0.
		/// </summary>
		public void FadeIn(float time, Action onFadedIn = null)
		{
			if (time == 0f)
			{
				this._gameView.FadeIn(0f, onFadedIn);
				this._fadeDirection = 0f;
				this._fadeAlpha = 1f;
				return;
			}
			if (this._fadeDirection > 0f)
			{
				return;
			}
			this._gameView.FadeIn(time, onFadedIn);
			this._fadeDirection = 1f / time;
			this._fadeAlpha = 0f;
		}
		/// <summary>
		/// The call is ignored while a fade-out is already running. Otherwise alpha restarts at 1
		/// and falls at 1/time per second in Update.
		/// </summary>
		public void FadeOut(float time)
		{
			if (this._fadeDirection < 0f)
			{
				return;
			}
			this._gameView.FadeOut(time, null);
			this._fadeDirection = -1f / time;
			this._fadeAlpha = 1f;
		}

		/// <summary>
		/// Picks the factions whose commander panels should be on screen, in display order. All
		/// living factions that are not player-controlled go in one list, and living
		/// player-controlled factions that are not local go in the other.
		/// </summary>
		private List<Faction> GetVisibleCommanderWidgets()
		{
			//Figure out which commanders to show
			var localPlayers = new List<Faction>();
			var nonPlayers = new List<Faction>();
			foreach (var faction in this._sessionManager.Session.World.Factions.Values)
			{
				if (faction.Alive)
				{
					if (faction.PlayerControlled == false)
					{
						nonPlayers.Add(faction);
					}
					else if (faction.IsLocal == false)
					{
						localPlayers.Add(faction);
					}
				}
			}

			// With two or more non-local players, or at least one of them plus an AI, every living
			// faction in both lists is shown. Union keeps the non-player-controlled factions first
			// and drops duplicates.
			if (localPlayers.Count > 1 || (localPlayers.Count > 0 && nonPlayers.Count > 0))
			{
				return nonPlayers.Union(localPlayers).ToList();
			}
			else
			{
				FInt starvationRevealTime = 10;
				// Otherwise a panel appears only for a starving faction in the last 10 units of
				// its starvation time. For example, with StarvationTime 60, a progress of 55 is
				// shown because 55 > 50, and a progress of 45 is not.
				var showStarvingPlayers = nonPlayers.Union(localPlayers).Where(f => this._sessionManager.Session.World.Script.IsStarving(f.Army.PlayerIndex) && this._sessionManager.Session.World.Script.Starvation[f.Army.PlayerIndex].Progress > DataSet.Active.BalanceData.StarvationTime - starvationRevealTime);
				return showStarvingPlayers.ToList();
			}
		}

		/// <summary>
		/// Slides the HUD in with staggered timings and a sound cue per widget. It does nothing
		/// when the focused faction exists and is already defeated.
		/// </summary>
		public void Show()
		{
			if (_focusFaction != null && !_focusFaction.Alive) return;

			this._showing = true;

			var visibleFactions = this.GetVisibleCommanderWidgets();
			
			// Only panels already marked as showing are slid back, into their current slot in the
			// visible list. Update still owns the showing flags.
			for (int i = 0; i < this._sessionManager.Session.World.Factions.Count; i++)
			{
				if (this._commanderWidgetsShowing[i])
				{
					var listPositoin = visibleFactions.FindIndex(f => f.Army.PlayerIndex == i);
					ShowCommanderWidget(i, listPositoin);
				}
				else
				{
					if (_commanderWidgetsShowing[i] == false)
					{
						HideCommanderWidget(i);
					}
				}
			}

			if (this._sessionManager.Session.World.Script.ShowHud)
			{
				_foodCounter.AnimateTo(0, 0, 0.5f).Ease(UIUtils.EaseBounce).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainLeft.In, 1f, 0f, 1f); });

				// The unit bar waits until the faction has cards; otherwise Update slides it in
				// later once ShouldShowUnitHud turns true.
				if (ShouldShowUnitHud())
				{
					_showingUnitHud = true;
					_unitBarContainer.AnimateTo(_unitBarContainer.X, 0, 0.5f, 0.5f).Ease(UIUtils.EaseBounce).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.In, 1f, 0f, 1f); });

					_unitBar.Start(0.75f);

					if (this.IsSingleScreen)
					{
						_selectedUnitBar.AnimateTo(0, 0, 0.75f, 0.85f).Ease(UIUtils.EaseBounce).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainRight.In, 1f, 0f, 1f); });
					}
				}
			}

			// The banner comes back only if it was up before the HUD was hidden, and slides back
			// to STARVING_MESSAGE_Y_OFFSET.
			_starvingMessage.Visible = _starvingMessageFadedIn;
			if (_starvingMessageFadedIn)
			{
				_starvingMessage.AnimateTo(0, STARVING_MESSAGE_Y_OFFSET, 0.3f).Ease(UIUtils.EaseBounce).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.In, 1f, 0f, 1f); });
			}
			_defeatMsg.Visible = true;
			if (this._sessionManager.Session.World.Script.ShowObjectives)
			{
				this._objectivesShowing = true;

				// Cancel stops any running hide tween before the panel fades back to x 20, so the
				// two tweens don't fight.
				_objectives.Cancel();
				_objectives.FadeAndAnimateTo(1f, 20, _objectives.AnchoredRect.Top.Value, 1f).Ease(UIUtils.EaseBounce).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainLeft.In, 1f, 0f, 1f); });
			}

			if (this._sessionManager.Session.World.Script.ShowRallyHelp)
			{
				this._rallyHelpShowing = true;
				this._rallyHelp.FadeAndAnimateTo(1f, this._rallyHelp.X, _rallyHelpPos, 1f).Ease(UIUtils.EaseBounce).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.In, 1f, 0f, 1f); });
			}


			if (this._sessionManager.Session.World.Script.ShowGroupHelp)
			{
				this._groupHelpShowing = true;
				this._groupHelp.FadeAndAnimateTo(1f, this._groupHelp.X, _rallyHelpPos, 1f).Ease(UIUtils.EaseBounce).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.In, 1f, 0f, 1f); });
			}
		}

		/// <summary>
		/// Slides every HUD widget off screen with easing and sound cues and clears _showing. The
		/// script-driven flags are left as they are, so Update can restore panels when a later Show
		/// sets _showing again.
		/// </summary>
		public void Hide()
		{
			this._showing = false;

			for (int i = 0; i < this._commanderWidgets.Length; i++)
			{
				HideCommanderWidget(i);
			}

			_unitBarContainer.AnimateTo(_unitBarContainer.X, -600, 0.5f, 0.5f).Ease(UIUtils.EaseOutHard).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.Out, 1f, 0f, 1f); });
			_foodCounter.AnimateTo(-WidgetFoodCounter.FOOD_COUNTER_WIDTH, 0, 0.85f, 0.75f).Ease(UIUtils.EaseOutHard).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainLeft.Out, 1f, 0f, 1f); });
			// The selected-unit panel moves left by its own width plus the stat box and another
			// 100 pixels.
			_selectedUnitBar.AnimateTo(-_selectedUnitBar.LayoutRect.Width - UnitInfoPortrait.PORTRAIT_STAT_BOX_WIDTH  - 100, 0, 0.75f, 0.85f).Ease(UIUtils.EaseOutHard).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainRight.Out, 1f, 0f, 1f); });
			_objectives.Cancel();
			_objectives.FadeAndAnimateTo(0f, -350, _objectives.AnchoredRect.Top.Value, 0.25f).Ease(UIUtils.EaseOutHard).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainLeft.Out, 1f, 0f, 1f); });

			// The help panels move to y -300, above the screen.
			_rallyHelp.FadeAndAnimateTo(1f, this._rallyHelp.X, -300, 1f).Ease(UIUtils.EaseOutHard).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.Out, 1f, 0f, 1f); });
			_groupHelp.FadeAndAnimateTo(1f, this._groupHelp.X, -300, 1f).Ease(UIUtils.EaseOutHard).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.Out, 1f, 0f, 1f); });
			_starvingMessage.Visible = false;
			_defeatMsg.Visible = false;
		}

		/// <summary>
		/// Like Show, but with shorter timings, a unit bar that starts immediately, and the
		/// selected-unit panel animated on both single and split screens.
		/// </summary>
		public void ShowFast()
		{
			if (_focusFaction != null && !_focusFaction.Alive) return;

			this._showing = true;

			var visibleFactions = this.GetVisibleCommanderWidgets();
			
			for (int i = 0; i < this._sessionManager.Session.World.Factions.Count; i++)
			{
				if (this._commanderWidgetsShowing[i])
				{
					var listPositoin = visibleFactions.FindIndex(f => f.Army.PlayerIndex == i);
					ShowCommanderWidget(i, listPositoin);
				}
				else
				{
					if (_commanderWidgetsShowing[i] == false)
					{
						HideCommanderWidget(i);
					}
				}
			}

			if (this._sessionManager.Session.World.Script.ShowHud)
			{
				int unitBarX;
				// The unit bar is returned to its constructor x: UNIT_BAR_POS on a single screen,
				// 0 on split screens.
				if (_numPlayers <= 1)
				{
					unitBarX = UNIT_BAR_POS;
				}
				else
				{
					unitBarX = 0;
				}
				
				_foodCounter.AnimateTo(0, 0, 0.5f).Ease(UIUtils.EaseBounce).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainLeft.In, 1f, 0f, 1f); });

				if (ShouldShowUnitHud())
				{
					_showingUnitHud = true;
					_unitBarContainer.AnimateTo(unitBarX, 0, 0.5f).Ease(UIUtils.EaseBounce).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainRight.In, 1f, 0f, 1f); });

					_unitBar.Start(0f);
					_selectedUnitBar.AnimateTo(0, 0, 0.5f).Ease(UIUtils.EaseBounce).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.In, 1f, 0f, 1f); });
				}
			}

			if (this._sessionManager.Session.World.Script.ShowObjectives)
			{
				_objectives.Cancel();
				this._objectivesShowing = true;
				_objectives.FadeAndAnimateTo(1f, 20, _objectives.AnchoredRect.Top.Value, 0.25f).Ease(UIUtils.EaseBounce).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainLeft.In, 1f, 0f, 1f); });
			}

			if (this._sessionManager.Session.World.Script.ShowRallyHelp)
			{
				this._rallyHelpShowing = true;
				this._rallyHelp.FadeAndAnimateTo(1f, this._rallyHelp.X, _rallyHelpPos, 0.25f).Ease(UIUtils.EaseBounce).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.In, 1f, 0f, 1f); });
			}

			if (this._sessionManager.Session.World.Script.ShowGroupHelp)
			{
				this._groupHelpShowing = true;
				this._groupHelp.FadeAndAnimateTo(1f, this._groupHelp.X, _rallyHelpPos, 0.25f).Ease(UIUtils.EaseBounce).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.In, 1f, 0f, 1f); });
			}

			// The button hints are toggled only when that widget exists.
			if (this._buttonHints != null)
			{
				this._buttonHints.Visible = true;
			}

			this._starvingMessage.Visible = this._starvingMessageFadedIn;
			if (this._starvingMessageFadedIn)
			{
				this._starvingMessage.AnimateTo(0, STARVING_MESSAGE_Y_OFFSET, 0.3f).Ease(UIUtils.EaseBounce).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.In, 1f, 0f, 1f); });
			}
			this._defeatMsg.Visible = true;
		}

		/// <summary>
		/// Quicker version of Hide with 0.25-second tweens. The food counter moves off by its own
		/// width plus 150, and the button hints are hidden when present.
		/// </summary>
		public void HideFast()
		{
			this._showing = false;

			for (int i = 0; i < this._commanderWidgets.Length; i++)
			{
				HideCommanderWidget(i);
			}

            _selectedUnitBar.AnimateTo(-_selectedUnitBar.LayoutRect.Width - UnitInfoPortrait.PORTRAIT_STAT_BOX_WIDTH, 0, 0.25f).Ease(UIUtils.EaseInHard).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainRight.Out, 1f, 0f, 1f); });
			_unitBarContainer.AnimateTo(_unitBarContainer.X, -600, 0.25f).Ease(UIUtils.EaseInHard).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.Out, 1f, 0f, 1f); });
			_foodCounter.AnimateTo(-this._foodCounter.ContentWidth - 150, 0, 0.25f).Ease(UIUtils.EaseInHard).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainLeft.Out, 1f, 0f, 1f); });
			_objectives.Cancel();
			_objectives.FadeAndAnimateTo(0f, -350, _objectives.AnchoredRect.Top.Value, 0.25f).Ease(UIUtils.EaseBounce).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainLeft.Out, 1f, 0f, 1f); });

			_rallyHelp.FadeAndAnimateTo(1f, this._rallyHelp.X, -300, 0.25f).Ease(UIUtils.EaseOutHard).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.Out, 1f, 0f, 1f); });
			_groupHelp.FadeAndAnimateTo(1f, this._groupHelp.X, -300, 0.25f).Ease(UIUtils.EaseOutHard).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.Out, 1f, 0f, 1f); });
			if (this._buttonHints != null)
			{
				this._buttonHints.Visible = false;
			}

			this._defeatMsg.Visible = false;
			this._starvingMessage.Visible = false;
		}

		/// <summary>
		/// Runs every frame after the children update. It advances the fade, then syncs the
		/// objectives, help panels, reaction chat, selected-unit info, HUD messages and commander
		/// panels with the world and script state. It stops early when the session, world or
		/// focused faction is missing.
		/// </summary>
		public override void Update(float _fElapsedTime)
		{
			base.Update(_fElapsedTime);
			if (this._sessionManager.Session == null || _focusFaction == null || this._sessionManager.Session.World == null)
			{
				return;
			}

			//Fading
			if (this._fadeDirection != 0f)
			{
				// Alpha moves by the elapsed time times the rate and is clamped on arrival. For
				// example, at a rate of -0.5 with 0.3 alpha left, a 0.7-second frame takes alpha
				// below 0, so it is set to 0 and the fade ends.
				this._fadeAlpha += (_fElapsedTime * this._fadeDirection);
				if (this._fadeAlpha >= 1f && this._fadeDirection > 0f)
				{
					this._fadeDirection = 0f;
					this._fadeAlpha = 1f;
				}
				else if (this._fadeAlpha <= 0f && this._fadeDirection < 0f)
				{
					this._fadeAlpha = 0f;
					this._fadeDirection = 0f;
					// On the frame a fade-out completes, the rest of this update is skipped; the
					// next frame runs normally because the direction is now zero.
					return;
				}
			}

			//Chat log
			this._chatLog.Update(_fElapsedTime);

			// This is reset every frame and turned back on below only while a selected structure
			// that cannot proxy is shown.
			this._gameView.TerritoryVisible = false;

			StructureData activeStructure = null;

			//Objectives
			if (this._sessionManager.Session.World.Script.ShowObjectives)
			{
				// The first frame after the script shows objectives slides the panel in; later
				// frames only react to ObjectivesBounce.
				if (!this._objectivesShowing)
				{
					this._objectivesShowing = true;
					_objectives.Cancel();
					_objectives.FadeAndAnimateTo(1f, 20, _objectives.AnchoredRect.Top.Value, 1f).Ease(UIUtils.EaseBounceBig);
				}
				else if (this._sessionManager.Session.World.Script.ObjectivesBounce)
				{
					// The bounce is a one-shot request: the flag is cleared here, and the panel
					// nudges out to x 100 and then bounces back to 20.
					this._sessionManager.Session.World.Script.ObjectivesBounce = false;
					_objectives.AnimateTo(100, _objectives.AnchoredRect.Top.Value, 0.25f).Ease(UIUtils.EaseOut).OnComplete(() =>
						{
							_objectives.AnimateTo(20, _objectives.AnchoredRect.Top.Value, 0.75f).Ease(UIUtils.EaseBounceBig);
						});
				}
			}

			//Rally Help
			if (this._sessionManager.Session.World.Script.ShowRallyHelp)
			{
				if (!this._rallyHelpShowing)
				{
					_rallyHelp.Visible = true;
					this._rallyHelpShowing = true;
					this._rallyHelp.FadeAndAnimateTo(1f, this._rallyHelp.X, _rallyHelpPos, 1f).Ease(UIUtils.EaseBounceBig).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.In, 1f, 0f, 1f); });
				}
			}
			else if (this._rallyHelpShowing)
			{
				this._rallyHelp.FadeAndAnimateTo(1f, this._rallyHelp.X, -300, 1f).Ease(UIUtils.EaseOutHard).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.Out, 1f, 0f, 1f); });
				this._rallyHelpShowing = false;
			}

			//Group Help
			if (this._sessionManager.Session.World.Script.ShowGroupHelp)
			{
				if (!this._groupHelpShowing)
				{
					_groupHelp.Visible = true;
					this._groupHelpShowing = true;
					this._groupHelp.FadeAndAnimateTo(1f, this._groupHelp.X, _rallyHelpPos, 1f).Ease(UIUtils.EaseBounceBig).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.In, 1f, 0f, 1f); });
				}
			}
			else if (this._groupHelpShowing)
			{
				this._groupHelp.FadeAndAnimateTo(1f, this._groupHelp.X, -300, 1f).Ease(UIUtils.EaseOutHard).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.Out, 1f, 0f, 1f); });
				this._groupHelpShowing = false;
			}

			//Actual HUD messages
			this._reactChat.Visible = false;
			// The panel shows only when there are options; the first option is treated separately
			// from the rest.
			var reactionOptions = ReactionChat.GetCurrentChatOptions();
			if (reactionOptions.Count() > 0)
			{
				this._reactChat.Visible = true;
				this._reactChat.UpdateChatOptions(reactionOptions.First(), reactionOptions.Skip(1));
			}

			if (_selectedUnitPortrait != null)
			{
				// Portraits are hidden when the player turns them off, and always with more than
				// two players.
				_selectedUnitPortrait.Visible = !OptionsData.Active.Other.HideUnitPortraits && !(this._numPlayers > 2);
			}

			//Cards, objectives, starvation warnings and unit info
			if (_focusFaction != null)
			{
				// Banners stop updating once the session has results.
				if (this._sessionManager.Session.Results == null)
				{
					this.UpdateHudMessages();
				}
				// The selection is read every frame, and each info widget is refreshed from it or
				// cleared with null when nothing is selected.
				var selectedUnit = _focusFaction.FactionInputController.GetSelectedStructure_VIZ_ONLY();
				activeStructure = selectedUnit;
				// Fill hud info
				if (activeStructure != null)
				{
					if (_selectedUnitInfo != null)
					{
						this._selectedUnitInfo.Visible = true;
						this._selectedUnitInfo.SetStructure(activeStructure);
						this._selectedUnitPortrait.SetStructure(activeStructure, _focusFaction);
					}

					if (!activeStructure.CanProxy)
					{
						this._gameView.TerritoryVisible = true;
					}
				}
				else if (_selectedUnitInfo != null)
				{
					_selectedUnitInfo.SetStructure(null);
					this._selectedUnitPortrait.SetStructure(activeStructure, _focusFaction);
				}

				// The unit bar's current index is pushed to the input controller as the selected
				// card every frame, cast to a byte.
				_focusFaction.FactionInputController.SelectCard((byte)_unitBar.GetIndex());

				this._hudGroup.Visible = !this._sessionManager.Session.Rules.HideHud;
			}
			
			//Commander widgets
			{
				// Panels are moved in or out only when a faction enters or leaves the visible
				// list. Panels already showing keep their slot even if the order changes.
				var visibleFactions = this.GetVisibleCommanderWidgets();

				for (int i = 0; i < this._sessionManager.Session.World.Factions.Count; i++)
				{
					var listPositoin = visibleFactions.FindIndex(f => f.Army.PlayerIndex == i);
					if (listPositoin == -1 && _commanderWidgetsShowing[i])
					{
						HideCommanderWidget(i);
						_commanderWidgetsShowing[i] = false;
					}
					else if (listPositoin >= 0 && _commanderWidgetsShowing[i] == false)
					{
						ShowCommanderWidget(i, listPositoin);
						_commanderWidgetsShowing[i] = true;
					}
				}
			}

			//if the used wait for the mission text to disappear before showing the units.
			if (this._showing && _showingUnitHud == false && this.ShouldShowUnitHud())
			{
				_showingUnitHud = true;
				_unitBarContainer.AnimateTo(_unitBarContainer.X, 0, 0.5f).Ease(UIUtils.EaseBounce).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.In, 1f, 0f, 1f); });
				
				_unitBar.Start(0f);
				_selectedUnitBar.AnimateTo(0, 0, 0.5f).Ease(UIUtils.EaseBounce).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainRight.In, 1f, 0f, 1f); });
			}
		}
		/// <summary>
		/// Set when the unit bar has been slid in; it stops Update from animating it again.
		/// </summary>
		bool _showingUnitHud;
		private bool ShouldShowUnitHud()
		{
			// The unit HUD is worth showing only once the focused faction's deck holds at least
			// one card.
			return _focusFaction.Deck.Cards.Count > 0;
		}

		/// <summary>
		/// Cancels any tween already running on the panel before sliding it to x 10 in row
		/// position. For example, a single-screen panel at position 2 goes to y 10 + 180 = 190.
		/// </summary>
		private void ShowCommanderWidget(int index, int position)
		{
			if (_commanderWidgets[index].IsAnimating)
			{
				_commanderWidgets[index].Cancel();
			}

			var tween = _commanderWidgets[index].AnimateTo(10, (_numPlayers > 1 ? 150 : 10) + 90 * position, 0.5f)
				.OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainRight.In, 1f, 0f, 1f); });
			tween.Ease(UIUtils.EaseBounce);
		}

		/// <summary>
		/// Cancels any running tween and slides the panel back to x -500 at its current height.
		/// </summary>
		private void HideCommanderWidget(int index)
		{
			if (_commanderWidgets[index].IsAnimating)
			{
				_commanderWidgets[index].Cancel();
			}

			var tween = _commanderWidgets[index].AnimateTo(-500, _commanderWidgets[index].LayoutRect.Top, 0.25f)
				.OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainRight.Out, 1f, 0f, 1f); });
			tween.Ease(UIUtils.EaseInHard);
		}

		/// <summary>
		/// Chooses what the timer banner shows: a starvation countdown with advice, or the script's
		/// objective countdown. It also slides the banner in, bumps it or slides it out as that
		/// choice changes.
		/// </summary>
		private void UpdateHudMessages()
		{
			bool isStarving = this._sessionManager.Session.World.Script.IsStarving(_focusPlayerIndex);
			bool objTimer = this._sessionManager.Session.Script.ObjectiveHUDTimer > 0;

			FInt timeLeft = 0;
			if (isStarving)
			{
				timeLeft = DataSet.Active.BalanceData.StarvationTime - this._sessionManager.Session.World.Script.Starvation[_focusPlayerIndex].Progress;
			}

			if (objTimer)
			{
				if (isStarving)
				{
					// When both apply, starvation wins if it is due sooner or if the objective
					// timer is not allowed to override it. For example, with 5 units of starvation
					// left and an objective timer of 8, starvation is shown; with 12 left and
					// override enabled, the objective timer of 8 is shown instead.
					if (timeLeft < this._sessionManager.Session.Script.ObjectiveHUDTimer || !this._sessionManager.Session.Script.ObjectiveHUDOverrideStarving)
					{
						objTimer = false;
					}
					else
					{
						isStarving = false;
					}
				}

				if (objTimer)
				{
					timeLeft = this._sessionManager.Session.Script.ObjectiveHUDTimer;
				}
			}

			if (isStarving)
			{
				string message;

				// The advice is to build a farm when farms are available, otherwise a gristmill,
				// or to sell something when food is below that building's cost.
				if (_focusFaction.HasAvailableFarms)
				{
					if (_focusFaction.Food < DataSet.Active.FarmData.BuildCost)
					{
						message = Localization.Get(LocString.HUD_SellSomething);
					}
					else
					{
						message = Localization.Get(LocString.HUD_BuildFarm);
					}
				}
				else
				{
					if (_focusFaction.Food < DataSet.Active.GristmillData.BuildCost)
					{
						message = Localization.Get(LocString.HUD_SellSomething);
					}
					else
					{
						message = Localization.Get(LocString.HUD_BuildGristmill);
					}
				}

				// Time is rounded up, so 4.2 units left displays as 5.
				this._starvingMessage.UpdateStarvationTimer(FInt.Ceiling(timeLeft), Localization.Get(ArmadaData.LocString.GameView_Starving), message);
				if (!this._starvingMessageFadedIn)
				{
					this._starvingMessageFadedIn = true;
					_starvingMessage.Visible = true;
					_starvingMessage.Cancel();
					_starvingMessage.AnimateTo(0, STARVING_MESSAGE_Y_OFFSET, 0.3f).Ease(UIUtils.EaseBounceBig).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.In, 1f, 0f, 1f); });
				}
			}
			else if (objTimer)
			{
				bool hasChanged = this._starvingMessage.UpdateStarvationTimer(FInt.Ceiling(timeLeft), this._sessionManager.Session.World.Script.ObjectiveHUDText, null);
				if (!this._starvingMessageFadedIn)
				{
					this._starvingMessageFadedIn = true;
					_starvingMessage.Visible = true;
					_starvingMessage.Cancel();
					_starvingMessage.AnimateTo(0, STARVING_MESSAGE_Y_OFFSET, 0.3f).Ease(UIUtils.EaseBounceBig).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.In, 1f, 0f, 1f); });
				}
				else if (hasChanged)
				{
					_starvingMessage.AnimateTo(0, STARVING_MESSAGE_Y_OFFSET + 30, 0.15f).Ease(UIUtils.EaseOutHard).OnComplete(
						() =>
						{
							_starvingMessage.AnimateTo(0, STARVING_MESSAGE_Y_OFFSET, 0.3f).Ease(UIUtils.EaseBounceBig).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.In, 1f, 0f, 1f); });
						}
					);
				}
			}
			else if (this._starvingMessageFadedIn)
			{
				this._starvingMessageFadedIn = false;
				_starvingMessage.Cancel();
				_starvingMessage.AnimateTo(0, -_starvingMessage.ContentHeight, 0.3f).Ease(UIUtils.EaseInHard)
					.OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.Out, 1f, 0f, 1f); })
					.OnComplete(() => { _starvingMessage.Visible = false; } );
			}
		}

		/// <summary>
		/// Only the focused faction's signposts are handled. Null text clears the sign and raises
		/// it above the screen; any other text is shown and the sign drops to y 50.
		/// </summary>
		private void OnSignpostMessage(object sender, WorldEvents.EventArgsSignpost message)
		{
			if (message.Faction != this._focusFaction)
			{
				return;
			}

			if (message.Text == null)
			{
				this._signpost.Text = "";
				this._signpost.AnimateTo(this._signpost.AnchoredRect.Left.Value, -350, 0.2f).Ease(Glide.Ease.BounceOut);
				
				return;
			}

			this._signpost.Text = message.Text;
			this._signpost.AnimateTo(this._signpost.AnchoredRect.Left.Value, 50, 0.2f).Ease(Glide.Ease.BounceOut);
		}

		/// <summary>
		/// If the focused faction lost and the script ends the game on a player's death, the HUD
		/// hides quickly and the world view fades out over 4 seconds, after which the whole HUD is
		/// made invisible. A loss by any other faction drops the defeat banner to y 200, waits 2
		/// seconds, then raises it above the screen.
		/// </summary>
		private void OnFactionLostEvent(object sender, WorldEvents.EventArgsFactionLost factionLost)
		{
			if (this._focusFaction == factionLost.Faction)
			{
				if (this._sessionManager != null && this._sessionManager.Session.Script.EndGameWhenPlayerDies)
				{
					this.HideFast();
					_gameView.FadeOut(4f, () => Visible = false);
				}
			}
			else
			{
				_defeatMsg.SetFaction(factionLost.Faction);
				_defeatMsg.AnimateTo(_defeatMsg.X, 200, 0.25f).OnComplete(() => 
				{
					_defeatMsg.Wait(2f).OnComplete(() => 
						{
							_defeatMsg.AnimateTo(_defeatMsg.X, -_defeatMsg.ContentHeight, 0.25f).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.Out, 1f, 0f, 1f); });
						});
				}).OnBegin(() => { Singleton<AudioManager>.Use.PlayCue(PaneStyle.MainCentre.In, 1f, 0f, 1f); });
			}
		}

		/// <summary>
		/// Binds the HUD to a player. The index must be set first because the camera comes from
		/// _focusFaction; the unit bar, chat log and food counter are then pointed at the same
		/// player.
		/// </summary>
		public void SetPlayer(Session session, int playerId, bool start)
		{
			_focusPlayerIndex = playerId;
			_gameView.SetCamera(_focusFaction.Camera);
			_unitBar.SetFaction(session, playerId, start);
			_chatLog.ListenArmyId = playerId;
			
			if (_foodCounter != null)
			{
				_foodCounter.SetPlayer(playerId);
			}
		}

		/// <summary>
		/// Changes only the focused faction and camera. The unit bar, chat log and food counter
		/// stay bound to the previous player.
		/// </summary>
		public void SetPlayerNoHUD(int playerId)
		{
			_focusPlayerIndex = playerId;
			_gameView.SetCamera(_focusFaction.Camera);
		}

		/// <summary>
		/// Overrides the view's camera without changing the focused faction.
		/// </summary>
		public void SetCamera(Camera camera)
		{
			_gameView.SetCamera(camera);
		}

		public Camera Camera
		{
			get { return _gameView.ActiveCamera; }
		}

		/// <summary>
		/// Draws this HUD clipped to its own area of the screen. It suspends the screen's sprite
		/// batch, draws children in a batch that uses the scissor rasterizer, then resets the
		/// scissor and reopens the screen's batch so later drawing is not clipped.
		/// </summary>
		public override void Draw()
		{
			Screen.SuspendBatch();

			// Converts layout units to back-buffer pixels. For example, a ratio of 0.5 maps a HUD
			// at layout X 960 and width 960 to safe-area X + 480 and width 480.
			float camScale = ((float)Screen.Game.TitleSafeArea.Width / (float)InternalMode.Width);

			Screen.Game.GraphicsDevice.ScissorRectangle = new Rectangle(
				Screen.Game.TitleSafeArea.X + (int)(this.LayoutRect.X * camScale),
				Screen.Game.TitleSafeArea.Y + (int)(this.LayoutRect.Y * camScale),
				(int)(this.LayoutRect.Width * camScale),
				(int)(this.LayoutRect.Height * camScale));

			GraphicsManager.Begin(0, SpriteSortMode.Deferred, null, null, null, this.Screen.Game.ScissorRasterizerState, null, this.Screen.Game.GameMatrix);
			base.Draw();
			GraphicsManager.End();
			
			this.Screen.Game.ResetScissorRect();

			Screen.Game.Begin(SpriteSortMode.Deferred, null, null, null, this.Screen.Game.ScissorRasterizerState, null, this.Screen.Game.GameMatrix);
		}
	}
}
