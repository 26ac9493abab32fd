/*
 * Sets up a new editor world. Option selectors edit a SessionDescription, and each change rebuilds
 * that description and queues a background preview for the minimap. Generate wraps the work in an
 * unstarted task held in _pendingTask. Update starts it once no earlier generation exists or the
 * last one ran to completion, and its continuation swaps the result into _session and the minimap.
 * The seed comes from GameUtils at start or from a text-entry popup, and both paths go through
 * OnSeedUpdated. Continue fades out, builds the world again from the current description and seed,
 * and switches the game into the editor state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Armada.Graphics;
using Armada.GUI;
using Armada.GUI.Widgets;
using ArmadaData;
using ArmadaData.Entities;
using static ArmadaData.Entities.WorldGenData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using Glide;
using Label = NuclearWinter.UI.Label;
using Armada.GUI.Core;

namespace Armada
{
	public class ScreenEditorNewWorld : FullscreenPopup<GUIShell>
		{
			/// <summary>
			/// Generate and Continue both branch on this. An unset field is Random, because Random
			/// is the first member.
			/// </summary>
			enum FlatOrRandom
			{
				Random,
				Flat
			}

			/// <summary>
			/// Still empty when the constructor builds the first SessionDescription; it is replaced
			/// by a random seed a few steps later.
			/// </summary>
			string _seed = "";

			/// <summary>
			/// Seed hint drawn as a label strip with a metal arrow cap at its right end and the
			/// button icon centred on that cap.
			/// </summary>
			class MapSeedHint : ButtonHint
			{
				FontManager.GameFont _font = FontManager.GameFont.SnowstormBold26;

				public MapSeedHint(Screen screen, Action<Button, int> clickHandler) : base(
					screen, Buttons.Y, "", GUIManager.MapSeedLabelColor,
					AudioManager.ButtonStyle.Normal, clickHandler)
				{
					_background = new DataTexture("ui/menus/mapselection_seedbg");
				}

				public override void DoLayout(Rectangle _rect)
				{
					base.DoLayout(_rect);
					// The hit area is widened by the icon's width, so a click on the icon drawn
					// past the right edge still reaches the hint.
					var hitrect = new Rectangle(LayoutRect.X, LayoutRect.Y, LayoutRect.Width + _buttonTex.Get().Texture.Width, LayoutRect.Height);
					HitBox = hitrect;
					_buttonWidget.DoLayout(hitrect);
				}
				public override void Draw()
				{
					if (!Visible || _covered) return;
					int x = LayoutRect.X;
					var bgtex = _background.Get().Texture;
					var arrow = TextureManager.MetalBackground.Get().Texture;
					// The background spans the layout width plus half the arrow, so it runs under
					// the arrow's left half; the arrow itself starts at the right edge.
					Screen.Game.Draw(bgtex,
						new Rectangle(x, LayoutRect.Center.Y - bgtex.Height/2, LayoutRect.Width + arrow.Width/2, bgtex.Height),
						Color.White * Opacity);
					Screen.Game.Draw(arrow,
						new Rectangle(LayoutRect.Right, LayoutRect.Center.Y - arrow.Height / 2, arrow.Width, arrow.Height),
						Color.White * Opacity);
					if (_buttonTex != null)
					{
						var starttex = _buttonTex.Get().Texture;
						// Centres the icon on the arrow: left = Right + arrow.Width/2 -
						// starttex.Width/2.
						Screen.Game.Draw(starttex,
							new Rectangle(LayoutRect.Right + arrow.Width/2 - starttex.Width/2, LayoutRect.Center.Y - starttex.Height / 2, starttex.Width, starttex.Height),
							Color.White * Opacity);
					}
					Screen.Game.DrawString(FontManager.GetFont(_font), _buttonWidget.Text, new Vector2(x + 18, LayoutRect.Center.Y - 11), GUIManager.MapSeedTextColor * Opacity);
				}

			}

			private Minimap _minimap;
			private Session _session;
			/// <summary>
			/// _generationTask is the task Update last started, and _pendingTask is the newest
			/// unstarted request; keeping both lets a new request wait while an earlier one runs.
			/// </summary>
			private Task _generationTask;
			private Task _pendingTask;
			private Image _generatingIcon;

			SessionDescription _description;
			Button _seedButton;
			AnimatedGroup _contents;
			WidgetButtonList _buttonList;
			ImageLabel _seedLabel;
			Widget _continueButton;
			FlatOrRandom _flatOrRandom;

			public ScreenEditorNewWorld(GUIShell manager)
				: base(manager, PaneStyle.Fast)
			{
				_description = new SessionDescription();
				_description.WorldGenInfo = new SessionDescription.WorldGenDescription();
				// Rebuilt from a default generation setup's code, the seed and the default deck
				// size; the script and team config are set on the new object afterwards.
				_description = new SessionDescription(_description.WorldGenInfo.GetCode(), _seed, _description.DeckSize);
				_description.Script = "CustomMatch";
				_description.TeamConfig = TeamConfig.FFA_2P;

				Point2 _panelSize = new Point2(600, 400);

				_contents = new AnimatedGroup(Screen);
				// The panel is 600 wide and 500 tall and starts 600 above the top. Its left edge
				// sits 100 right of centred, so on a 1920-wide screen it is at 760. Show slides it
				// down.
				_contents.AnchoredRect = AnchoredRect.CreateFixed(new Rectangle(Screen.Width /2 - _panelSize.X/2 + 100, -_panelSize.Z - 200, _panelSize.X, _panelSize.Z + 100));
				AddChild(_contents);

				var seedbgtex = new DataTexture("ui/menus/mapselection_seedbg");
				_seedLabel = new ImageLabel(Screen, seedbgtex, "???", GUIManager.MapSeedTextColor, Singleton<GUIManager>.Use.DefaultUIStyle.Fonts[(int)FontManager.GameFont.SnowstormBold26]);
				// Centred under the 400-high minimap, with its top at 385.
				_seedLabel.AnchoredRect = NuclearWinter.UI.AnchoredRect.CreateFixed(_panelSize.X/2 - seedbgtex.Width/2, _panelSize.Z - 15, seedbgtex.Width, 50);
				_contents.AddChild(_seedLabel);

				_minimap = new Minimap(Screen, 1, AnchoredRect.CreateTopRightAnchored(0, 0, _panelSize.X, _panelSize.Z), MathHelper.Pi / 4);
				_contents.AddChild(_minimap);

				_session = new Session();
				_seed = GameUtils.NextRandomSeed();

				// _session exists before any preview so that OnSeedUpdated and the seed label have
				// a WorldSeed to use. The minimap gets no session until a generation finishes.
				_session.Init(_seed, _description, ArmadaData.OptionsData.Active.Network.InputDelay);
				_minimap.SetSession(null);

				// Covers the minimap's rectangle; Update shows it only while a started generation
				// is running.
				_generatingIcon = new ArmadaImage(Screen, "ui/menus/random_minimap_wait");
				_generatingIcon.AnchoredRect = AnchoredRect.CreateTopRightAnchored(0, 0, _panelSize.X, _panelSize.Z);
				_contents.AddChild(_generatingIcon);
				_generatingIcon.Visible = false;

				var cancelHint = new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.CANCEL), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, (b, gp) =>
				{
					Dismiss();
				});
				AddButtonHint(cancelHint, NuclearWinter.UI.Anchor.Start, null, Orientation.Horizontal, 20);

				_buttonList = new WidgetButtonList(Screen, new Point2(-400, -Screen.Height), new Point2(0, 0));
				AddChild(_buttonList);

				List<FlatOrRandom> flatOrRandomOptions = new List<FlatOrRandom>() { FlatOrRandom.Random, FlatOrRandom.Flat };
				// Each selector writes its choice into the description or _flatOrRandom and calls
				// UpdateWorld, so every change queues a new preview.
				_buttonList.AddOptions(Localization.Get(ArmadaData.LocString.MapSelection_Generation), _flatOrRandom, flatOrRandomOptions, null, AudioManager.ButtonStyle.OptionSelector, b =>
				{
					_flatOrRandom = b;
					UpdateWorld();
				}, o => Localization.Get(o));

				_buttonList.AddOptions(Localization.Get(ArmadaData.LocString.MapSelection_GameType), _description.TeamConfig, new List<TeamConfig> { TeamConfig.FFA_2P, TeamConfig.Team_2v1, TeamConfig.Team_2v2, TeamConfig.Team_3v1, TeamConfig.FFA_3P, TeamConfig.FFA_4P }, null, AudioManager.ButtonStyle.OptionSelector, b =>
				{
					// One choice sets both the generator's mission type and the team config;
					// Generate and Continue read the team config to assign teams and spawn HQs.
					_description.WorldGenInfo.MissionType = b;
					_description.TeamConfig = b;
					UpdateWorld();
				}, o => Localization.Get(o));
				_buttonList.AnchoredRect = AnchoredRect.CreateFixed(0, -Screen.Height, Screen.Width, Screen.Height);

				List<SessionDescription.WorldGenDescription.Environments> environmentValues = new List<SessionDescription.WorldGenDescription.Environments>();
				// Values 0 to 12 cast to the environment enum. Sizes, gristmills and campfires
				// below take 0 to 2 in the same way.
				for (int i = 0; i < 13; ++i)
				{
					environmentValues.Add((SessionDescription.WorldGenDescription.Environments)i);
				}
                _buttonList.AddOptions(Localization.Get(ArmadaData.LocString.MapSelection_Environment), _description.WorldGenInfo.Environment, environmentValues, null, AudioManager.ButtonStyle.OptionSelector, b =>
				{
					_description.WorldGenInfo.Environment = b;
					UpdateWorld();
				}, o => Localization.Get(o));

				List<SessionDescription.WorldGenDescription.Sizes> worldSizes = new List<SessionDescription.WorldGenDescription.Sizes>();
				for (int i = 0; i < 3; ++i)
				{
					worldSizes.Add((SessionDescription.WorldGenDescription.Sizes)i);
				}
                _buttonList.AddOptions(Localization.Get(ArmadaData.LocString.MapSelection_Size), _description.WorldGenInfo.Size, worldSizes, null, AudioManager.ButtonStyle.OptionSelector, b =>
				{
					_description.WorldGenInfo.Size = b;
					UpdateWorld();
				}, o => Localization.Get(o));

				List<SessionDescription.WorldGenDescription.Windmills> windmillSizes = new List<SessionDescription.WorldGenDescription.Windmills>();
				for (int i = 0; i < 3; ++i)
				{
					windmillSizes.Add((SessionDescription.WorldGenDescription.Windmills)i);
				}
                _buttonList.AddOptions(Localization.Get(ArmadaData.LocString.MapSelection_Gristmills), _description.WorldGenInfo.Windmill, windmillSizes, null, AudioManager.ButtonStyle.OptionSelector, b =>
				{
					_description.WorldGenInfo.Windmill = b;
					UpdateWorld();
				}, o => Localization.Get(o));

				List<SessionDescription.WorldGenDescription.Campfires> campSizes = new List<SessionDescription.WorldGenDescription.Campfires>();
				for (int i = 0; i < 3; ++i)
				{
					campSizes.Add((SessionDescription.WorldGenDescription.Campfires)i);
				}
                _buttonList.AddOptions(Localization.Get(ArmadaData.LocString.MapSelection_Campfires), _description.WorldGenInfo.Campfire, campSizes, null, AudioManager.ButtonStyle.OptionSelector, b =>
				{
					_description.WorldGenInfo.Campfire = b;
					UpdateWorld();
				}, o => Localization.Get(o));

				List<int> deckSizes = new List<int>();
				// Army sizes 1 to 10, shown as plain numbers by the "" + o formatter.
				for (int i = 1; i <= 10; ++i)
				{
					deckSizes.Add(i);
				}
				_buttonList.AddOptions(Localization.Get(ArmadaData.LocString.Army_Size), _description.DeckSize, deckSizes, null, AudioManager.ButtonStyle.OptionSelector, b =>
				{
					_description.DeckSize = b;
					UpdateWorld();
				}, o => "" + o);

				_seedButton = (Button)_buttonList.AddButton(Localization.Get(ArmadaData.LocString.MapSelection_ChangeSeed), AudioManager.ButtonStyle.Normal, b =>
				{
					OnChangeSeed();
				});
				_seedButton.Text = Localization.Get(ArmadaData.LocString.MapSelection_ChangeSeed);
				// Continue starts the fade-out and the world build, and Dismiss then closes this
				// popup.
				_continueButton = _buttonList.AddButton(Localization.Get(LocString.CONTINUE), AudioManager.ButtonStyle.Main, b =>
				{
					Continue();
					Dismiss();
				});

				_buttonList.AnchoredRect = AnchoredRect.CreateFixed(_buttonList.ReturnToPos.X, _buttonList.ReturnToPos.Z, Screen.Width, Screen.Height);
				// Slides in to x = -400, centred vertically; a 600-high list on a 1080-high screen
				// stops at y = 240.
				_buttonList.AnimateToPos = new Point2(-400, (Screen.Height - _buttonList.ContentHeight) / 2);

				// The first seed goes through the same path as a typed one, so a preview is queued
				// when the description's source is Random.
				OnSeedUpdated(_seed);
			}

			~ScreenEditorNewWorld()
			{
				_minimap?.Dispose();
			}

			public override void Dispose()
			{
				_minimap?.Dispose();
			}

			/// <summary>
			/// Focus lands on Continue whatever the direction or gamepad.
			/// </summary>
			public override NuclearWinter.UI.Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
			{
				return _continueButton;
			}

			private void OnChangeSeed()
			{
				int textboxWidth = 411;
				int textboxHeight = 684;
				Random random = new Random();
				// The box starts one box height above the top and moves to screen centre. The
				// confirmed text becomes the seed as typed.
				ScreenTextEntry textbox = new ScreenTextEntry(Manager, Localization.Get(LocString.CL_MapSeedTextBoxPrompt),
					new Rectangle(Screen.Width / 2 - textboxWidth / 2, -textboxHeight, 411, 684),
					new Point2(Screen.Width / 2 - textboxWidth / 2, Screen.Height / 2 - textboxHeight / 2), (string val) => 
					{
						OnSeedUpdated(val);
					}, null, PaneStyle.Small, "", () => { });
				Manager.Push(textbox);
			}

			void UpdateWorld()
			{
				// A fresh description is built from the generation code, seed and deck size, so
				// the script name must be set again.
				_description = new SessionDescription(_description.WorldGenInfo.GetCode(), _seed, _description.DeckSize);
				_description.Script = "CustomMatch";
				OnSeedUpdated(_seed);
			}

			void Generate(string seed)
			{
				Session session = null;
				// The task captures these locals instead of the fields because UpdateWorld
				// replaces _description while requests wait.
				string seedCopy = string.Copy(seed);
				SessionDescription description = _description.Clone() as SessionDescription;
				_description.Id = _description.WorldGenInfo.GetCode();
				// Created unstarted, because Update starts it. A second call before then replaces
				// _pendingTask, so the earlier request never runs and its continuation never
				// fires.
				_pendingTask = new Task(() =>
				{
					if (_flatOrRandom == FlatOrRandom.Flat)
					{
						session = WorldGenOrganic.GenerateBlankEditorGame(description);
					}
					else
					{
						session = WorldGenOrganic.GenerateRandomWorld(seedCopy, description);
						//set up teams
						session.Script.World = session.World;
						session.World.Script = session.Script;
						session.World.Random = new NetRandom(); //Seed with nothing

						int entryIndex = 0;
						List<int> slotIndices = new List<int>();
						// Expands per-team slot counts into one team index per slot; counts {2, 1}
						// give [0, 0, 1].
						for (int i = 0; i < TeamConfigNumSlotsByTeam[description.TeamConfig].Length; ++i)
						{
							for (int j = 0; j < TeamConfigNumSlotsByTeam[description.TeamConfig][i]; ++j)
							{
								slotIndices.Add(i);
							}
						}
						// Factions with negative keys are skipped. The rest take teams from
						// slotIndices in enumeration order and get their data from the active
						// DataSet by the same key.
						foreach (var pair in session.World.Factions)
						{
							if (pair.Key < 0)
								continue;
							pair.Value.Data = DataSet.Active.Factions[pair.Key];
							pair.Value.Team = slotIndices[entryIndex++];
						}

						// For each slot, the HQ and farms go on the mineral at that slot's spawn
						// position, and then a commander is spawned for it.
						for (int i = 0; i < TeamConfigNumSlots[description.TeamConfig]; ++i)
						{
							var hq = session.World.GetMineral(session.World.SpawnPositions.GetValueOrDefault(i));
							(session.Script as Scripts.StandardScript).SpawnHQAndFarms(i, hq, 4, false, BalanceData.SpawnFarmLayouts.L);
							Actor spawned = (session.Script as Scripts.StandardScript).SpawnCommander(i, false);
						}

						foreach (var mineral in session.World.EntityMinerals)
						{
							// Each campsite gets a cabin at its grid position. The build-complete
							// event runs and the world's add/remove step is flushed before the
							// cabin is spawned.
							if (mineral.GetData() == DataSet.Active.CampsiteData)
							{
								Structure cabin = new Structure();
								cabin.OnCreate(session.World, DataSet.Active.CabinData, -2, mineral.GridPosition, true);
								cabin.ExecuteEvent(EventType.OnBuildComplete, null);
								session.World.AddAndRemoveEntities();
								cabin.Spawn();
							}
						}
						session.World.AddAndRemoveEntities();
					}
				});
				// Fires only for a task that was started. Generator settings are cleared from the
				// result before it replaces _session and the minimap's session.
				_pendingTask.ContinueWith(t =>
				{
					session.Description.WorldGen = null;
					session.Description.WorldGenInfo = null;
					_session = session;
					_minimap.SetSession(session);
				});
			}

			public void OnSeedUpdated(string seed)
			{
				_seed = seed;
				// The stored seed changes before the source check, so it changes even when no
				// preview follows.
				_session.WorldSeed = _seed;

				// Only a world generated on this machine gets a preview; descriptions from any
				// other source only store the seed.
				if (_description.Source != SessionDescription.SessionSource.Random)
				{
					return;
				}

				Generate(_seed);

				UpdateButtonHintsAndSeedLabel();
			}

			void UpdateButtonHintsAndSeedLabel()
			{
				_seedLabel.Text = _session.WorldSeed.ToString();
				_seedButton.Text = Localization.Get(ArmadaData.LocString.MapSelection_ChangeSeed);
			}

			public override void Update(float _fElapsedTime)
			{
				base.Update(_fElapsedTime);
				// The waiting icon shows only while a started generation has not completed.
				bool generating = _generationTask != null && !_generationTask.IsCompleted;
				_generatingIcon.Visible = generating;
				if (_pendingTask != null)
				{
					// A queued generation starts only when none has started yet or the last one
					// ran to completion; otherwise it waits for a later frame.
					if (_generationTask == null || _generationTask.Status == TaskStatus.RanToCompletion)
					{
						_generationTask = _pendingTask;
						_pendingTask = null;
						_generationTask.Start();
					}
				}
			}

			public override Tween Show()
			{
				_buttonList.Show();
				// The contents drop in with a bounce to a top that centres the minimap's height on
				// screen.
				_contents.AnimateTo(_contents.AnchoredRect.Left.Value, (Screen.Height - _minimap.ContentHeight)/2, 0.25f, 0f).Ease(UIUtils.EaseBounce);
				return base.Show();
			}

			public override Tween Hide()
			{
				_buttonList.Hide();
				// The contents rise to 200 beyond the minimap's height above the top, over the
				// same 0.25 s as the returned popup tween.
				_contents.AnimateTo(_contents.AnchoredRect.Left.Value, -_minimap.ContentHeight - 200, 0.25f).Ease(UIUtils.EaseInHard);
				return _popupTweener.Tween(this, null, 0.25f);
			}

			void Continue()
			{
				// Hide runs first so the menus slide out during the fade; the world is built in
				// the fade-out callback.
				Hide();

				Manager.FadeOut(0.5f, () =>
				{
					// Generated again from the current _description and _seed, with the same team,
					// HQ and cabin setup as Generate, instead of reusing the preview in _session.
					Session session;
					if (_flatOrRandom == FlatOrRandom.Flat)
					{
						session = WorldGenOrganic.GenerateBlankEditorGame(_description);
					}
					else
					{
						session = WorldGenOrganic.GenerateRandomWorld(_seed, _description);
						//set up teams
						session.Script.World = session.World;
						session.World.Script = session.Script;
						session.World.Random = new NetRandom(); //Seed with nothing

						int entryIndex = 0;
						List<int> slotIndices = new List<int>();
						for (int i = 0; i < TeamConfigNumSlotsByTeam[_description.TeamConfig].Length; ++i)
						{
							for (int j = 0; j < TeamConfigNumSlotsByTeam[_description.TeamConfig][i]; ++j)
							{
								slotIndices.Add(i);
							}
						}
						foreach (var pair in session.World.Factions)
						{
							if (pair.Key < 0)
								continue;
							pair.Value.Data = DataSet.Active.Factions[pair.Key];
							pair.Value.Team = slotIndices[entryIndex++];
						}

						for (int i = 0; i < TeamConfigNumSlots[_description.TeamConfig]; ++i)
						{
							var hq = session.World.GetMineral(session.World.SpawnPositions.GetValueOrDefault(i));
							(session.Script as Scripts.StandardScript).SpawnHQAndFarms(i, hq, 4, false, BalanceData.SpawnFarmLayouts.L);
							Actor spawned = (session.Script as Scripts.StandardScript).SpawnCommander(i, false);
						}

						foreach (var mineral in session.World.EntityMinerals)
						{
							if (mineral.GetData() == DataSet.Active.CampsiteData)
							{
								Structure cabin = new Structure();
								cabin.OnCreate(session.World, DataSet.Active.CabinData, -2, mineral.GridPosition, true);
								cabin.ExecuteEvent(EventType.OnBuildComplete, null);
								session.World.AddAndRemoveEntities();
								cabin.Spawn();
							}
						}
						session.World.AddAndRemoveEntities();
					}

					// The session is post-loaded for editor use and started before the state
					// switch hands it to the editor state.
					session.PostLoad(Screen.Game as GameWrapper, GameRules.Usage.Editor);
					session.Start(true);

					Manager.GameManager.GameStateMgr.SwitchState(new GameStates.GameStateEditor(Manager.GameManager, session));
				});
			}

		}
	}
