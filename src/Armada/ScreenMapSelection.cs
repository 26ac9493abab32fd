/*
 * Shows a popup where the player picks a world from a list and a seed, with a minimap preview, and
 * reports the choice through the constructor's callback when confirmed. Selecting a list entry
 * either loads that world's session right away or, for editor-sourced worlds, relies on a
 * seed-driven random generation. Generation runs on a background task, and Update applies the
 * result on the UI thread once the task completes. The flag _showMapInUi decides whether the real
 * minimap or a placeholder image is shown, and Update re-derives every preview visibility from it
 * each frame.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using NuclearWinter;
using ArmadaData;
using Armada.GUI.Core;
using Armada.GUI.Widgets;
using Armada.Utils;

namespace Armada
{
    // This is a screen that allows the player to choose a map from all the worlds available.
    // It has a preview illustrating which map is selected, either a placeholder image or the actual board as it looks currently.

    public class ScreenMapSelection : FullscreenPopup<GUIShell>
    {
        /// <summary>
        /// Top inset shared by the minimap, the placeholder image and the generating icon so the
        /// three overlap exactly.
        /// </summary>
        const int MINIMAP_HEIGHT_OFFSET = 25;

        Minimap _minimap;

        Session _session;
        string _seed;
        bool _showMapInUi;

        /// <summary>
        /// Latest background generation. A newer call to Generate replaces it, and the older task's
        /// result is then never applied.
        /// </summary>
        Task _generationTask;
        /// <summary>
        /// Pending apply step for the latest generation. Update runs it once and then clears it.
        /// </summary>
        Action _applyGeneration;
        Image _fakeMinimap;
        Image _generatingIcon;
        SessionDescription _description;

        AnimatedGroup _contents;
        DataTexture _backgroundTex;
        ButtonHint _seedHint;
        ImageLabel _seedLabel;

        PanelList<SessionDescription> _worldPanel;
        /// <summary>
        /// List index of the most recently selected world. Used to notice a change of selection and
        /// to drop generation results made for a different entry.
        /// </summary>
        int _lastSessionIndex;


        // ===============================================================================================================
        // Constructors
        // ===============================================================================================================
        public ScreenMapSelection(GUIShell manager, List<SessionDescription> worlds, SessionDescription defaultSelected, string defaultSeed, bool showMap, Action<SessionDescription, string, bool> callback) : base(manager, PaneStyle.Fast)
        {
            _backgroundTex = new DataTexture("ui/menus/mapselection_woodbg");
            // First throws if the list is empty, so at least one world is required.
            _description = worlds.First();

            _contents = new AnimatedGroup(Screen);
            // Starts the panel centered horizontally but fully above the screen. Show slides it
            // down into place.
            _contents.AnchoredRect = AnchoredRect.CreateFixed(new Rectangle((Screen.Width - _backgroundTex.Width) / 2, -_backgroundTex.Height, _backgroundTex.Width, _backgroundTex.Height));
            AddChild(_contents);

            _showMapInUi = showMap;

            ArmadaImage background = new ArmadaImage(Screen, _backgroundTex.FilePath, false);
            ArmadaImage overlay = new ArmadaImage(Screen, "ui/menus/mapselection_woodbg_overlay", false);
            _contents.AddChild(background);

            _worldPanel = new PanelList<SessionDescription>(Screen, FontManager.GameFont.SnowstormBold34, true);
            _worldPanel.AnchoredRect = AnchoredRect.CreateLeftAnchored(35, 35, 50, 228);
            _worldPanel.EventItemSelected.Listen(OnWorldSelected);
            _contents.AddChild(_worldPanel);
            // Added after the world panel so the wood overlay draws on top of the list.
            _contents.AddChild(overlay);

            DataTexture seedTex = new DataTexture("ui/menus/mapselection_seedbg");

            _seedLabel = new ImageLabel(Screen, seedTex, "???", GUIManager.MapSeedTextColor, Singleton<GUIManager>.Use.DefaultUIStyle.Fonts[(int)FontManager.GameFont.SnowstormBold26], false);
            _seedLabel.AnchoredRect = AnchoredRect.CreateBottomRightAnchored(60, 75, seedTex.Width - 10, 50);
            _contents.AddChild(_seedLabel);

            _minimap = new Minimap(Screen, 1, AnchoredRect.CreateTopRightAnchored(24, MINIMAP_HEIGHT_OFFSET, 260, 173), MathHelper.PiOver4);
            _contents.AddChild(_minimap);

            _session = new Session();
            _seed = defaultSeed;
            // Initial session built from the default seed and world. Later seed changes write to
            // it, and editor worlds show it in the minimap.
            _session.Init(defaultSeed, defaultSelected, OptionsData.Active.Network.InputDelay);

            _worldPanel.Scrollbar.ScrollXOffset = -8;

            // Placeholder with the same rect as the minimap. It is shown whenever no real map is
            // displayed.
            _fakeMinimap = new ArmadaImage(Screen, "ui/menus/random_minimap", false);
            _fakeMinimap.AnchoredRect = AnchoredRect.CreateTopRightAnchored(24, MINIMAP_HEIGHT_OFFSET, 260, 173);
            _contents.AddChild(_fakeMinimap);
            _fakeMinimap.Visible = false;

            _generatingIcon = new ArmadaImage(Screen, "ui/menus/random_minimap_wait", false);
            _generatingIcon.AnchoredRect = AnchoredRect.CreateTopRightAnchored(24, MINIMAP_HEIGHT_OFFSET, 260, 173);
            _contents.AddChild(_generatingIcon);
            _generatingIcon.Visible = false;

            _buttonHintLeftPadding = 15;
            _buttonHintTopPadding = 20;

            ButtonHint cancelButtonHint = new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.CANCEL), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, (b, i) => { Dismiss(); });
            _contents.AddButtonHint(cancelButtonHint, Anchor.Start, orientation: Orientation.Horizontal);
            // Confirm reports the current world, seed and preview flag, then closes. Activating
            // the already selected list item on the next line does the same.
            ButtonHint selectButtonHint = new ButtonHint(Screen, Buttons.A, Localization.Get(LocString.OKAY), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Main, (b, i) => { callback(_description, _seed, _showMapInUi); Dismiss(); });
            _contents.AddButtonHint(selectButtonHint, Anchor.Start, orientation: Orientation.Horizontal);
            _worldPanel.EventSelectedItemInteracted.Listen((sender, wd) => { callback(_description, _seed, _showMapInUi); Dismiss(); });

            // Y either rolls a new random seed and regenerates the preview (when a map is shown)
            // or opens a text prompt to type a seed.
            _seedHint = new ButtonHint(Screen, Buttons.Y, Localization.Get(ArmadaData.LocString.MapSelection_ChangeSeed), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Minor, (btn, gp) => {
                if (_showMapInUi)
                {
                    OnSeedUpdated(GameUtils.NextRandomSeed(), true);
                    _fakeMinimap.Visible = true;
                }
                else
                {
                    OnChangeSeed(btn, gp);
                }
            });
            _contents.AddButtonHint(_seedHint, Anchor.Start, orientation: Orientation.Horizontal);

            // Add options to panel
            foreach (SessionDescription desc in worlds)
            {
                // The third argument is true only for the entry equal to defaultSelected.
                _worldPanel.Add(desc, desc.Name, desc.Equals(defaultSelected));
            }

            if (_showMapInUi)
            {
                _seedHint.SetButton(Buttons.Y, Localization.Get(LocString.ED_RandomizeWorld));
            }
            else
            {
                _seedHint.SetButton(Buttons.Y, Localization.Get(ArmadaData.LocString.MapSelection_ChangeSeed));
            }

            // Both operands read the same value here. Without a map the minimap is hidden.
            // Otherwise the default seed is pushed through OnSeedUpdated, which starts a
            // generation for editor worlds.
            if (!_showMapInUi && !showMap)
            {
                _minimap.Visible = false;
            }
            else
            {
                OnSeedUpdated(defaultSeed.ToString(), true);
            }
        }

        /// <summary>
        /// The finalizer and Dispose both dispose the minimap. This holds only its resources, not
        /// the rest of the popup.
        /// </summary>
        ~ScreenMapSelection()
        {
            if (_minimap != null)
                _minimap.Dispose();
        }

        public override void Dispose()
        {
            _minimap?.Dispose();
        }

        // ===============================================================================================================
        // Event handlers
        // ===============================================================================================================
        private void OnChangeSeed(Button btn, int gamepadIndex)
        {
            int width = 411;
            int height = 684;
            // Seed prompt: 411 by 684 pixels, starting above the screen and animating to the
            // screen center. The entered text becomes the seed and requests a visible map.
            ScreenTextEntry prompt = new ScreenTextEntry(Manager, Localization.Get(LocString.CL_MapSeedTextBoxPrompt), new Rectangle(Screen.Width / 2 - (width / 2), -height, width, height), new Point2(Screen.Width / 2 - width / 2, (Screen.Height / 2 - height / 2)), (val) =>
            {
                OnSeedUpdated(val, true);
            }, null, PaneStyle.Small, "", () => { });

            Manager.Push(prompt);
        }

 
        /// <summary>
        /// Handles list selection. Editor worlds keep the current session and wait for a seed-based
        /// generation. Workshop and other worlds are loaded synchronously here and shown
        /// immediately.
        /// </summary>
        public void OnWorldSelected(object sender, PanelListItemSelectedArgs<SessionDescription> args)
        {
            int lastSessionIndex = _lastSessionIndex;
            _description = args.Item;
            _lastSessionIndex = args.ItemIndex;

            // Kind of a hack. Switching to another session index hides the map until it is generated again
            if (lastSessionIndex != _lastSessionIndex)
            {
                _showMapInUi = false;
                UpdateButtonHintsAndSeedLabel();
            }

            if (_description.Source == SessionDescription.SessionSource.Editor)
            {
                if (_showMapInUi)
                {
                    // Editor worlds reuse the current _session, which may still hold the last
                    // generated map.
                    _minimap.SetSession(_session);
                }
                else
                {
                    _fakeMinimap.Visible = true;
                }
            }
            else if (_description.Source == SessionDescription.SessionSource.Worskhop)
            {
                // Loading happens on the UI thread, so a slow load stalls this frame.
                _session = SessionIO.LoadWorkshop(_description.Id, GameRules.Usage.Game);
                _showMapInUi = true;
                _minimap.Visible = true;
                _minimap.SetSession(_session);
            }
            else // Default
            {
                _session = SessionIO.Load(_description.Id, GameRules.Usage.Game);
                _showMapInUi = true;
                _minimap.Visible = true;
                _minimap.SetSession(_session);
            }
        }

        void Generate(string seed)
        {
            Session mapCopy = null;
            // Snapshot of the selected index at request time. When the apply step later compares
            // it to _lastSessionIndex, results for an entry the player has since left are not
            // shown.
            int indexToReplace = _lastSessionIndex;
            string seedCopy = string.Copy(seed);
            Action generate = () =>
            {
                // Runs on a thread-pool thread. _description is read through the instance when the
                // task runs, not when Generate is called.
                mapCopy = WorldGenOrganic.GenerateRandomWorld(seedCopy, _description);
            };

            // The result is applied from Update on the UI thread once the task has completed.
            _generationTask = Task.Factory.StartNew(generate);
            _applyGeneration = () => { 

                // The generated session always becomes the current one. Only the minimap display
                // is conditional.
                _session = mapCopy;

                if (indexToReplace == _lastSessionIndex && _showMapInUi)
                {
                    _minimap.SetSession(mapCopy);
                }

            };
        }

        /// <summary>
        /// Stores the seed on the current session for every world source. The early return below
        /// means only editor worlds regenerate, change the preview flag or refresh the label.
        /// </summary>
        public void OnSeedUpdated(string seed, bool showMapInUi)
        {
            _seed = seed;
            _session.WorldSeed = _seed;

            if (_description.Source != SessionDescription.SessionSource.Editor)
            {
                return;
            }

            _showMapInUi = showMapInUi;

            if (showMapInUi)
            {
                Generate(_seed);
            }

            UpdateButtonHintsAndSeedLabel();
        }

        void UpdateButtonHintsAndSeedLabel()
        {
            // The label shows the session's seed only while a map is displayed, for example "???"
            // right after switching list entries.
            _seedLabel.Text = _showMapInUi ? _session.WorldSeed.ToString() : "???";
            // Update overwrites this every frame with its own rule.
            _fakeMinimap.Visible = _session.Description.Source == SessionDescription.SessionSource.Editor && _showMapInUi;

            if (_showMapInUi)
            {
                _seedHint.SetButton(Buttons.Y, Localization.Get(LocString.ED_RandomizeWorld));
            }
            else
            {
                _seedHint.SetButton(Buttons.Y, Localization.Get(ArmadaData.LocString.MapSelection_ChangeSeed));
            }
        }

        /// <summary>
        /// Seed button hint that draws a background strip with a bracket and the Y button icon on
        /// its right end, and the label text on top.
        /// </summary>
        private class MapSeedHint : ButtonHint
        {
            FontManager.GameFont _font = FontManager.GameFont.SnowstormBold26;

            public MapSeedHint(Screen screen, Action<Button, int> clickHandler) : base(screen, Buttons.Y, "", GUIManager.MapSeedLabelColor, AudioManager.ButtonStyle.Normal, clickHandler)
            {
                _background = new DataTexture("ui/menus/mapselection_seedbg");
            }

            public override void DoLayout(Rectangle _rect)
            {
                base.DoLayout(_rect);

                // Widens the layout by the button texture's width so the icon drawn past the right
                // edge is also clickable.
                Rectangle rect = new Rectangle(LayoutRect.X, LayoutRect.Y, LayoutRect.Width + _buttonTex.Get(true).Texture.Width, LayoutRect.Height);
                HitBox = rect;
                _buttonWidget.DoLayout(rect);
            }

            public override void Draw()
            {
                if (!Visible || _covered)
                {
                    return;
                }

                int xPos = LayoutRect.X;

                Texture2D backTexture = _background.Get(true).Texture;
                Texture2D bracketTexture = TextureManager.MetalBackground.Get(true).Texture;

                // The background runs half a bracket width past the layout's right edge so the
                // bracket drawn next overlaps it.
                Screen.Game.Draw(backTexture, new Rectangle(xPos, LayoutRect.Center.Y - backTexture.Height / 2, LayoutRect.Width + bracketTexture.Width / 2, backTexture.Height), Color.White * Opacity);

                Screen.Game.Draw(bracketTexture, new Rectangle(LayoutRect.Right, LayoutRect.Center.Y - bracketTexture.Height / 2, bracketTexture.Width, bracketTexture.Height), Color.White * Opacity);

                if (_buttonTex != null)
                {
                    Texture2D buttonTexture = _buttonTex.Get(true).Texture;
                    // Centers the button icon on the bracket horizontally and on the row
                    // vertically.
                    Screen.Game.Draw(buttonTexture, new Rectangle(LayoutRect.Right + bracketTexture.Width / 2 - buttonTexture.Width / 2, LayoutRect.Center.Y - buttonTexture.Height / 2, buttonTexture.Width, buttonTexture.Height), Color.White * Opacity);
                }

                Screen.Game.DrawString(FontManager.GetFont(_font), _buttonWidget.Text, new Vector2(xPos + 18, LayoutRect.Center.Y - 11), GUIManager.MapSeedTextColor * Opacity);
            }

        }

        /// <summary>
        /// Gamepad focus starts in the world list.
        /// </summary>
        public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
        {
            return _worldPanel;
        }

        // ===============================================================================================================
        // Non-Public Methods
        // ===============================================================================================================
        public override Glide.Tween Show()
        {
            // Slides the panel from above the screen to its centered spot in 0.25 s with a bounce.
            _contents.AnimateTo((Screen.Width - _backgroundTex.Width) / 2, (Screen.Height - _backgroundTex.Height) / 2, 0.25f).Ease(UIUtils.EaseBounce);
            return base.Show();
        }

        public override Glide.Tween Hide()
        {
            _contents.AnimateTo((Screen.Width - _backgroundTex.Width) / 2, -_backgroundTex.Height, 0.25f).Ease(UIUtils.EaseInHard);
            // Returns a 0.25 s tween with no target values, so the popup's hide lasts as long as
            // the slide-out.
            return _popupTweener.Tween(this, null, 0.25f);
        }

        public override void Draw()
        {
            base.Draw();
            // Drawn after everything else so this list layer sits above the wood overlay.
            _worldPanel.DrawPanelListPostOverlayLayer();
        }

        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);
            // Applies a finished generation here, on the UI thread. The delegate is cleared before
            // it is invoked so it runs once per generation.
            if (_applyGeneration != null && _generationTask != null && _generationTask.IsCompleted)
            {
                Action apply = _applyGeneration;
                _applyGeneration = null;
                apply();
            }
            bool isGenerating = _generationTask != null && !_generationTask.IsCompleted;
            _generatingIcon.Visible = isGenerating;
            // Placeholder covers the preview when no map is shown or while generating. The real
            // minimap is always its opposite.
            _fakeMinimap.Visible = !_showMapInUi || isGenerating;
            _minimap.Visible = !_fakeMinimap.Visible;
        }
    }
}
