/*
 * A popup for choosing random-map settings and a seed, with the generated world previewed on a
 * minimap. The settings are team layout, environment, size, gristmills, campfires and army size.
 * Each option change goes through UpdateWorld, which rebuilds the session description from the
 * world-gen code and calls OnSeedUpdated. OnSeedUpdated queues a background generation in
 * Generate, and Update starts that queued task only when no generation has run yet or the previous
 * one ran to completion. Continue hands the description, a seed and the show-map flag to the
 * caller's callback, then dismisses the popup.
 */
using ArmadaData;
using ArmadaData.Entities;
using GalaxyCSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Armada
{
    public class ScreenWorldGen : FullscreenPopup<GUIShell>
    {
        /// <summary>
        /// Starts with no session and receives one from a finished generation task or from
        /// OnWorldSelected/OnPlayersSelected.
        /// </summary>
        Armada.GUI.Core.Minimap _minimap;
        Session _session;
        /// <summary>
        /// Last seed passed to OnSeedUpdated; returned to the caller on Continue when the map is
        /// shown.
        /// </summary>
        string _seed;
        SessionDescription _description;
        Button _seedButton;
        AnimatedGroup _contents;
        WidgetButtonList _buttonList;
        /// <summary>
        /// When false, the seed is hidden: the label reads "???", generation uses a fresh random
        /// seed, and Continue returns a clock-based seed.
        /// </summary>
        bool _showMapInUi;
        Armada.GUI.Widgets.ImageLabel _seedLabel;
        Widget _continueButton;
        /// <summary>
        /// The generation task currently started; Update compares its status before starting the
        /// next one.
        /// </summary>
        Task _generationTask;
        /// <summary>
        /// Latest queued generation, not yet started; a newer call to Generate replaces it before
        /// it runs.
        /// </summary>
        Task _pendingTask;
        Image _fakeMinimap;
        Image _generatingIcon;
        public ScreenWorldGen(GUIShell manager, SessionDescription defaultSelected, string defaultSeed, bool showMap, Action<SessionDescription, string, bool> callback) : base(manager, PaneStyle.Fast)
        {
            _description = defaultSelected;
            ArmadaData.Point2 ButtonListSize = new Point2(600, 400);

            _showMapInUi = showMap;

            //contents
            _contents = new AnimatedGroup(this.Screen);
            // The contents group starts above the screen and slides in on Show. With the 600x400
            // list size it sits at x = Width/2 - 200, y = -600, and is 600 wide by 500 tall.
            _contents.AnchoredRect = AnchoredRect.CreateFixed(Screen.Width / 2 - ButtonListSize.X / 2 + 100, -ButtonListSize.Z - 200, ButtonListSize.X, ButtonListSize.Z + 100);
            this.AddChild(_contents);

            var bg = new ArmadaData.DataTexture("ui/menus/mapselection_seedbg");

            _seedLabel = new Armada.GUI.Widgets.ImageLabel(this.Screen, bg, "???", GUIManager.MapSeedTextColor, Singleton<GUIManager>.Use.DefaultUIStyle.Fonts[(int)FontManager.GameFont.SnowstormBold26]);
            // Centres the seed label under the 400-tall minimap area, at y = 385.
            _seedLabel.AnchoredRect = AnchoredRect.CreateFixed(ButtonListSize.X / 2 - bg.Width / 2, ButtonListSize.Z - 15, bg.Width, 50);
            this._contents.AddChild(_seedLabel);

            _minimap = new Armada.GUI.Core.Minimap(this.Screen, 1, AnchoredRect.CreateTopRightAnchored(0, 0, ButtonListSize.X, ButtonListSize.Z));
            this._contents.AddChild(_minimap);

            _session = new Session();
            _seed = defaultSeed;
            _session.Init(defaultSeed, defaultSelected, OptionsData.Active.Network.InputDelay);

            _minimap.SetSession(null);

            _fakeMinimap = new ArmadaImage(this.Screen, "ui/menus/random_minimap");
            _fakeMinimap.AnchoredRect = AnchoredRect.CreateTopRightAnchored(0, 0, ButtonListSize.X, ButtonListSize.Z);
            _contents.AddChild(_fakeMinimap);
            _fakeMinimap.Visible = false;

            _generatingIcon = new ArmadaImage(this.Screen, "ui/menus/random_minimap_wait");
            _generatingIcon.AnchoredRect = AnchoredRect.CreateTopRightAnchored(0, 0, ButtonListSize.X, ButtonListSize.Z);
            _contents.AddChild(_generatingIcon);
            _generatingIcon.Visible = false;


            var cancel = new ButtonHint(Screen, Microsoft.Xna.Framework.Input.Buttons.B, ArmadaData.Localization.Get(ArmadaData.LocString.CANCEL), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, (b, gp) =>
            {
                Dismiss();
            });

            AddButtonHint(cancel);

            // The button list starts one screen height above the top edge and is animated into
            // place later.
            _buttonList = new WidgetButtonList(this.Screen, new Point2(-400, -Screen.Height), new Point2(0, 0));
            this.AddChild(_buttonList);

            // Option changes write into this object and also into the WorldGenInfo of whatever
            // _description currently is. Continue reads its code.
            var currentWorldGen = _description.WorldGenInfo ?? new SessionDescription.WorldGenDescription();

            // Changing the game type updates both the mission type and the description's team
            // config, then regenerates.
            _buttonList.AddOptions(ArmadaData.Localization.Get(ArmadaData.LocString.MapSelection_GameType), _description.TeamConfig, new List<WorldGenData.TeamConfig> { ArmadaData.Entities.WorldGenData.TeamConfig.FFA_2P, ArmadaData.Entities.WorldGenData.TeamConfig.Team_2v1, ArmadaData.Entities.WorldGenData.TeamConfig.Team_2v2, ArmadaData.Entities.WorldGenData.TeamConfig.FFA_3P, ArmadaData.Entities.WorldGenData.TeamConfig.FFA_4P, ArmadaData.Entities.WorldGenData.TeamConfig.Team_3v1 }, null, AudioManager.ButtonStyle.OptionSelector, (b) =>
            {
                currentWorldGen.MissionType = b;
                _description.WorldGenInfo.MissionType = b;
                _description.TeamConfig = b;
                UpdateWorld();
            }, (o) => Localization.Get(o));

            _buttonList.AnchoredRect = AnchoredRect.CreateFixed(0, -Screen.Height, Screen.Width, Screen.Height);

            List<SessionDescription.WorldGenDescription.Environments> envValues = new List<SessionDescription.WorldGenDescription.Environments>();
            // Lists every value below the count entry, which itself is never offered.
            for(int envCounter = 0; envCounter < (int)SessionDescription.WorldGenDescription.Environments.NumEnvironments; ++envCounter)
            {
                envValues.Add((SessionDescription.WorldGenDescription.Environments)envCounter);
            }

            _buttonList.AddOptions(ArmadaData.Localization.Get(ArmadaData.LocString.MapSelection_Environment), currentWorldGen.Environment, envValues, null, AudioManager.ButtonStyle.OptionSelector, (b) =>
            {
                currentWorldGen.Environment = b;
                _description.WorldGenInfo.Environment = b;
                UpdateWorld();
            }, (o) => Localization.Get(o));

            List<SessionDescription.WorldGenDescription.Sizes> sizeValues = new List<SessionDescription.WorldGenDescription.Sizes>();
            // Like the environment list, this offers every value below the count entry; the same
            // holds for gristmills and campfires below.
            for(int sizeCounter = 0; sizeCounter < (int)SessionDescription.WorldGenDescription.Sizes.NumSizes; ++sizeCounter)
            {
                sizeValues.Add((SessionDescription.WorldGenDescription.Sizes)sizeCounter);
            }

            _buttonList.AddOptions(ArmadaData.Localization.Get(ArmadaData.LocString.MapSelection_Size), currentWorldGen.Size, sizeValues, null, AudioManager.ButtonStyle.OptionSelector, (b) =>
            {
                currentWorldGen.Size = b;
                _description.WorldGenInfo.Size = b;
                UpdateWorld();
            }, (o) => Localization.Get(o));

            List<SessionDescription.WorldGenDescription.Windmills> windmillValues = new List<SessionDescription.WorldGenDescription.Windmills>();
            for(int windCounter = 0; windCounter < (int)SessionDescription.WorldGenDescription.Windmills.NumWindmills; ++windCounter)
            {
                windmillValues.Add((SessionDescription.WorldGenDescription.Windmills)windCounter);
            }

            _buttonList.AddOptions(ArmadaData.Localization.Get(ArmadaData.LocString.MapSelection_Gristmills), currentWorldGen.Windmill, windmillValues, null, AudioManager.ButtonStyle.OptionSelector, (b) =>
            {
                currentWorldGen.Windmill = b;
                _description.WorldGenInfo.Windmill = b;
                UpdateWorld();
            }, (o) => Localization.Get(o));

            List<SessionDescription.WorldGenDescription.Campfires> campfireValues = new List<SessionDescription.WorldGenDescription.Campfires>();
            for(int campCounter = 0; campCounter < (int)SessionDescription.WorldGenDescription.Campfires.NumCampfires; ++campCounter)
            {
                campfireValues.Add((SessionDescription.WorldGenDescription.Campfires)campCounter);
            }

            _buttonList.AddOptions(ArmadaData.Localization.Get(ArmadaData.LocString.MapSelection_Campfires), currentWorldGen.Campfire, campfireValues, null, AudioManager.ButtonStyle.OptionSelector, (b) =>
            {
                currentWorldGen.Campfire = b;
                _description.WorldGenInfo.Campfire = b;
                UpdateWorld();
            }, (o) => Localization.Get(o));

            // Army size can be picked from 1 to 10 inclusive.
            List<int> TroopValues = new List<int>();
            for(int t = 1; t <= 10; t++)
            {
                TroopValues.Add(t);
            }
            _buttonList.AddOptions(ArmadaData.Localization.Get(ArmadaData.LocString.Army_Size), _description.DeckSize, TroopValues, null, AudioManager.ButtonStyle.OptionSelector, (b) =>
            {
                _description.DeckSize = b;
                UpdateWorld();
            }, (o) => o.ToString());


            //generate a new world 
            _seedButton = (Button)_buttonList.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MapSelection_ChangeSeed), AudioManager.ButtonStyle.Normal, (b) =>
            {
                // With the map shown, this draws a new random seed immediately. Otherwise it opens
                // a text entry, and a seed typed there switches the map to shown.
                if (_showMapInUi)
                {
                    OnSeedUpdated(GameUtils.NextRandomSeed(), true);
                }
                else
                {
                    OnChangeSeed(b);
                }
            });

            if (_showMapInUi)
            {
                _seedButton.Text = Localization.Get(LocString.ED_RandomizeWorld);
            }
            else
            {
                _seedButton.Text = Localization.Get(ArmadaData.LocString.MapSelection_ChangeSeed);
            }

            _continueButton = _buttonList.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.CONTINUE), AudioManager.ButtonStyle.Main, (b) =>
            {
                // Random maps are identified by their world-gen code, so the Id is taken from the
                // current settings.
                if(_description.Source == SessionDescription.SessionSource.Random)
                {
                    _description.Id = currentWorldGen.GetCode();
                }

                // When the map is hidden, the caller gets the current clock ticks as the seed
                // rather than the previewed one.
                callback(_description, _showMapInUi ? _seed : DateTime.Now.Ticks.ToString(), _showMapInUi);
                Dismiss();
            });

            _buttonList.AnchoredRect = AnchoredRect.CreateFixed(_buttonList.ReturnToPos.X, _buttonList.ReturnToPos.Z, Screen.Width, Screen.Height);
            _buttonList.AnimateToPos = new Point2(-400, (Screen.Height - _buttonList.ContentHeight) / 2);

            // The description is replaced by one built from the world-gen code and the default
            // seed, keeping the army size. OnSeedUpdated then queues the first generation.
            var descriptionForCode = currentWorldGen.GetCode();
            _description = new SessionDescription(descriptionForCode, defaultSeed, _description.DeckSize);
            OnSeedUpdated(defaultSeed, _showMapInUi);
        }

        /// <summary>
        /// Both the finalizer and Dispose release the minimap; the null-conditional guards against
        /// a minimap that was never created.
        /// </summary>
        ~ScreenWorldGen()
        {
            _minimap?.Dispose();
        }

        public override void Dispose()
        {
            _minimap?.Dispose();
        }

        /// <summary>
        /// Focus always lands on Continue, whatever the direction or gamepad.
        /// </summary>
        public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
        {
            return _continueButton;
        }

        void OnChangeSeed(Button btn)
        {
            // The 411x684 entry box starts above the screen and moves to the centre. On a
            // 1920x1080 screen it goes to (755, 198).
            var width = 411;
            var height = 684;
            ScreenTextEntry screen = new ScreenTextEntry(Manager, ArmadaData.Localization.Get(ArmadaData.LocString.CL_MapSeedTextBoxPrompt), new Rectangle(Screen.Width / 2 - width / 2, -height, width, height), new Point2(Screen.Width / 2 - width / 2, Screen.Height / 2 - height / 2), (val) =>
            {
                OnSeedUpdated(val, true);
            }, null, PaneStyle.Small, "", () => { });

            Manager.Push(screen);
        }

        void UpdateWorld()
        {
            // Keeps the current seed when the map is shown; otherwise a new random seed is drawn
            // for each settings change.
            var seed = _showMapInUi ? _session.WorldSeed : GameUtils.NextRandomSeed();
            _description = new SessionDescription(_description.WorldGenInfo.GetCode(), seed, _description.DeckSize);
            OnSeedUpdated(seed, _showMapInUi);
        }


        /// <summary>
        /// A button hint drawn as a seed plate: a stretched background with a metal badge at its
        /// right end, and the button icon centred on that badge.
        /// </summary>
        private class MapSeedHint : ButtonHint
        {
            FontManager.GameFont _font = FontManager.GameFont.SnowstormBold26;
            public MapSeedHint(Screen screen, Action<Button, int> clickHandler) : base(screen, Microsoft.Xna.Framework.Input.Buttons.Y, "", GUIManager.MapSeedLabelColor, AudioManager.ButtonStyle.Normal, clickHandler)
            {
                _background = new ArmadaData.DataTexture("ui/menus/mapselection_seedbg");
            }

            public override void DoLayout(Microsoft.Xna.Framework.Rectangle _rect)
            {
                base.DoLayout(_rect);

                // Widens the hit box and the inner button by the button texture's width, so the
                // badge area to the right of the label also responds.
                var newRect = new Microsoft.Xna.Framework.Rectangle(LayoutRect.X, LayoutRect.Y, LayoutRect.Width + _buttonTex.Get().Texture.Width, LayoutRect.Height);
                HitBox = newRect;
                _buttonWidget.DoLayout(newRect);

            }

            public override void Draw()
            {
                if (!Visible || _covered)
                {
                    return;
                }
                var startX = LayoutRect.X;
                
                var backTexture = _background.Get().Texture;
                var seedTexture = ArmadaData.TextureManager.MetalBackground.Get().Texture;

                // The background runs from the left edge to halfway across the badge, so the badge
                // overlaps its end.
                Screen.Game.Draw(backTexture, new Microsoft.Xna.Framework.Rectangle(startX, LayoutRect.Center.Y - backTexture.Height / 2, LayoutRect.Width + seedTexture.Width / 2, backTexture.Height), Color.White * Opacity);
                Screen.Game.Draw(seedTexture, new Microsoft.Xna.Framework.Rectangle(LayoutRect.Right, LayoutRect.Center.Y - seedTexture.Height / 2, seedTexture.Width, seedTexture.Height), Color.White * Opacity);

                if (_buttonTex != null)
                {
                    var buttonTexture = _buttonTex.Get().Texture;
                    // The icon is centred on the badge's midpoint, at LayoutRect.Right plus half
                    // the badge width.
                    Screen.Game.Draw(buttonTexture, new Microsoft.Xna.Framework.Rectangle(LayoutRect.Right + seedTexture.Width / 2 - buttonTexture.Width / 2, LayoutRect.Center.Y - buttonTexture.Height / 2, buttonTexture.Width, buttonTexture.Height), Color.White * Opacity);
                }

                //draw a nice small label
                Screen.Game.DrawString(FontManager.GetFont(_font), _buttonWidget.Text, new Vector2(startX + 18, LayoutRect.Center.Y - 11), GUIManager.MapSeedTextColor * Opacity);
            }
        }

        /// <summary>
        /// For random sessions this only stores the environment and does not regenerate. Workshop
        /// and other saved sessions are loaded by Id and shown on the minimap, which also forces
        /// the map to shown.
        /// </summary>
        public void OnWorldSelected(object sender, PanelListItemSelectedArgs<SessionDescription.WorldGenDescription.Environments> args)
        {
            _description.WorldGenInfo.Environment = args.Item;
            if (_description.Source != SessionDescription.SessionSource.Random)
            {
                if (_description.Source == SessionDescription.SessionSource.Worskhop)
                {
                    _session = SessionIO.LoadWorkshop(_description.Id, GameRules.Usage.Game);
                    _showMapInUi = true;

                    _minimap.Visible = true;
                    _minimap.SetSession(_session);
                }
                else
                {
                    _session = SessionIO.Load(_description.Id, GameRules.Usage.Game);
                    _showMapInUi = true;

                    _minimap.Visible = true;
                    _minimap.SetSession(_session);
                }
            }
        }

        /// <summary>
        /// Same flow as OnWorldSelected, storing the team config instead of the environment.
        /// </summary>
        public void OnPlayersSelected(object sender, PanelListItemSelectedArgs<WorldGenData.TeamConfig> args)
        {
            _description.WorldGenInfo.MissionType = args.Item;
            if (_description.Source != SessionDescription.SessionSource.Random)
            {
                if (_description.Source == SessionDescription.SessionSource.Worskhop)
                {
                    _session = SessionIO.LoadWorkshop(_description.Id, GameRules.Usage.Game);
                    _showMapInUi = true;

                    _minimap.Visible = true;
                    _minimap.SetSession(_session);
                }
                else
                {
                    _session = SessionIO.Load(_description.Id, GameRules.Usage.Game);
                    _showMapInUi = true;

                    _minimap.Visible = true;
                    _minimap.SetSession(_session);
                }
            }
        }

        /// <summary>
        /// The seed and a clone of the description are captured so the task works on a snapshot,
        /// unaffected by later option changes. The task is only created here; Update starts it. The
        /// continuation installs the result as the current session and minimap source once the task
        /// ends.
        /// </summary>
        private void Generate(string seed)
        {
            Session session = null;
            var copy = string.Copy(seed);
            var descriptionCopy = _description.Clone() as SessionDescription;
            _pendingTask = new Task(() =>
            {
                session = WorldGenOrganic.GenerateRandomWorld(copy, descriptionCopy);
            });

            _pendingTask.ContinueWith((t) =>
            {
                _session = session;

                _minimap.SetSession(session);
            });
        }

        public void OnSeedUpdated(string seed, bool showMapInUi)
        {
            // The seed is stored on the session before the source check, so non-random sessions
            // keep it too.
            _seed = seed;
            _session.WorldSeed = _seed;
            // Non-random sources are loaded rather than generated, so they skip generation and the
            // label refresh.
            if (_description.Source != SessionDescription.SessionSource.Random)
            {
                return;
            }

            _showMapInUi = showMapInUi;

            //make sure the minimap is updated
            Generate(_showMapInUi ? _seed : GameUtils.NextRandomSeed());

            UpdateButtonHintsAndSeedLabel();
        }

        void UpdateButtonHintsAndSeedLabel()
        {
            // The seed text is revealed only when the map is shown.
            _seedLabel.Text = _showMapInUi ? _session.WorldSeed.ToString() : "???";
            _fakeMinimap.Visible = _session.Description.Source == SessionDescription.SessionSource.Random && _showMapInUi;

            if (_showMapInUi)
            {
                _seedButton.Text = Localization.Get(LocString.ED_RandomizeWorld);
            }
            else
            {
                _seedButton.Text = Localization.Get(ArmadaData.LocString.MapSelection_ChangeSeed);
            }
        }

        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);
            // Update recomputes the fake minimap's visibility each frame, overriding the value set
            // in UpdateButtonHintsAndSeedLabel.
            var isGenerating = _generationTask != null && !_generationTask.IsCompleted;
            _generatingIcon.Visible = isGenerating;
            _fakeMinimap.Visible = !_showMapInUi && !isGenerating;

            if (_pendingTask != null)
            {
                //if it's never been started or it's done then make it the new one
                if (_generationTask == null || _generationTask.Status == TaskStatus.RanToCompletion)
                {
                    _generationTask = _pendingTask;
                    _pendingTask = null;
                    _generationTask.Start();
                }
            }
        }

        public override Glide.Tween Show()
        {
            _buttonList.Show();
            // Slides the contents down so the minimap is vertically centred, with a bounce over
            // 0.25 seconds.
            _contents.AnimateTo(_contents.AnchoredRect.Left.Value, (Screen.Height - _minimap.ContentHeight) / 2, 0.25f, 0.0f).Ease(UIUtils.EaseBounce);
            return base.Show();
        }

        public override Glide.Tween Hide()
        {
            _buttonList.Hide();
            // Slides the contents back above the screen and returns the popup's own 0.25-second
            // tween instead of calling base.Hide.
            _contents.AnimateTo(_contents.AnchoredRect.Left.Value, -_minimap.ContentHeight - 200, 0.25f, 0.0f).Ease(UIUtils.EaseInHard);
            return _popupTweener.Tween(this, null, 0.25f, 0.0f);
        }
    }
}
