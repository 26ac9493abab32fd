/*
 * Full-screen widget that plays a Video through a supplied VideoPlayer, scaled to the screen
 * width, with optional timed subtitles. Play starts playback, stores the subtitle queue and
 * computes the video rectangle; Update does nothing until Play has been called. After that it
 * advances subtitles while playing, and once the player reports Stopped it hides the skip hint,
 * shows the mouse cursor and fires OnVideoPlaybackFinished. Skipping only stops the player, so a
 * skipped video ends through the same Stopped path as a finished one.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using NuclearWinter.UI;
using NuclearWinter;
using System;
using System.Collections.Generic;
using ArmadaData;
namespace Armada {
    class WidgetFullScreenVideoPlayer : AnimatedGroup {

        public class Subtitle
        {
            public float StartTime;
            public string Text;
        }

        /// <summary>
        /// When false, activate and key presses fall through to the base handlers instead of
        /// stopping the video.
        /// </summary>
        public bool EnableSkipping;

        public Utils.EventListener<EventArgs> OnVideoPlaybackFinished = new Utils.EventListener<EventArgs>();

        private bool _videoStarted;
        private VideoPlayer _player;
        private Rectangle _videoRect;
        private ButtonHint _skipHint;

        private Queue<Subtitle> _subtitles;
        private Subtitle _curSubtitle;

        public WidgetFullScreenVideoPlayer(Screen screen, VideoPlayer videoPlayer) : base(screen) {
            _player = videoPlayer;
            _player.Volume = OptionsData.Active.Sound.VolumeSound;
            
            // The A-button hint stops the player directly, without checking EnableSkipping.
            _skipHint = new ButtonHint(Screen, Buttons.A, Localization.Get(ArmadaData.LocString.MM_Skip), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Minor, (Button btn, int gp) => {
                _player.Stop();
            });

            _skipHint.Visible = false;

            AddButtonHint(_skipHint, Anchor.Start, 
                AnchoredRect.CreateBottomLeftAnchored(96, 54,
                    _skipHint.ContentWidth, _skipHint.ContentHeight));

            EnableSkipping = true;
        }

        protected internal override void UpdateContentSize() {
            ContentWidth = Screen.Width;
            ContentHeight = Screen.Height;
        }

        public void Play(Video video, Queue<Subtitle> subtitles) {
            _player.Play(video);
            _videoStarted = true;
            _subtitles = subtitles;

            // Fits the video to the full screen width and centres it vertically; for example a
            // 1280x720 video on a 1920x1200 screen gets height 1080 and top 60. A video taller
            // than the screen starts at 0 and its bottom runs off screen.
            float aspect = _player.Video.Width / (float) _player.Video.Height;

            int height = (int) Math.Round(Screen.Width / aspect);
            int width = Screen.Width;

            _videoRect = new Rectangle(0, Math.Max((Screen.Height - height) / 2,0), width, height);
        }

        public void Stop() {
            _player.Stop();
        }

        public override void Update(float _fElapsedTime) {
            base.Update(_fElapsedTime);
            if (_videoStarted) {

                // The cursor stays hidden while the video runs and is shown again only in the
                // Stopped case.
                if (Screen.Game.IsMouseVisible) {
                    Screen.Game.IsMouseVisible = false;
                }

                switch (_player.State) {
                    case MediaState.Playing:
                        // Check for subtitle
                        if (_subtitles != null && _subtitles.Count > 0) {
                            // PlayPosition ticks are converted to seconds so they compare with
                            // StartTime.
                            if (_player.PlayPosition.Ticks / (float) TimeSpan.TicksPerSecond > _subtitles.Peek().StartTime) {
                                _curSubtitle = _subtitles.Dequeue();
                            }
                        }
                        break;
                    case MediaState.Stopped:
                        _skipHint.Visible = false;
                        Screen.Game.IsMouseVisible = true;
                        OnVideoPlaybackFinished.FireEvent(this, new EventArgs());
                        break;

                    default:
                        break;
                }
            }
        }

        protected internal override bool OnActivateDown() {
            if (EnableSkipping) {
                Stop();
                return true;
            }
            return base.OnActivateDown();
        }

        protected internal override bool OnKeyPress(Keys _key) {
            if (EnableSkipping) {
                if (_key == Keys.Space || _key == Keys.Escape) {
                    Stop();
                    return true;
                }
            }
            return base.OnKeyPress(_key);
        }

        public override void Draw() {
            if (!Visible) {
                return;
            }
            try {
                if (_player.State != MediaState.Stopped) {
                    Texture2D texture = _player.GetTexture();

                    // Clears to black first so the bars above and below _videoRect are black.
                    Armada.Graphics.GraphicsManager.Clear(Color.Black);

                    Armada.Graphics.GraphicsManager.Draw(0, texture, _videoRect, Color.White);

                    if (_curSubtitle != null) {
                        SpriteFont subtitleFont = FontManager.GetFont(FontManager.GameFont.SnowstormBold50);

                        Vector2 subtitleSize = subtitleFont.MeasureString(_curSubtitle.Text);
                        // Four black copies at 80% opacity, each offset one pixel diagonally, form
                        // an outline; the last draw puts the text in the menu colour on top,
                        // centred 100 pixels above the video's bottom edge.
                        Armada.Graphics.GraphicsManager.DrawString(0, subtitleFont, _curSubtitle.Text,
                            new Vector2(_videoRect.Center.X - (subtitleSize.X / 2f) - 1f, _videoRect.Bottom - 100 - subtitleSize.Y - 1f), Color.Black * 0.8f);
                        Armada.Graphics.GraphicsManager.DrawString(0, subtitleFont, _curSubtitle.Text,
                            new Vector2(_videoRect.Center.X - (subtitleSize.X / 2f) - 1f, _videoRect.Bottom - 100 - subtitleSize.Y + 1f), Color.Black * 0.8f);
                        Armada.Graphics.GraphicsManager.DrawString(0, subtitleFont, _curSubtitle.Text,
                            new Vector2(_videoRect.Center.X - (subtitleSize.X / 2f) + 1f, _videoRect.Bottom - 100 - subtitleSize.Y + 1f), Color.Black * 0.8f);
                        Armada.Graphics.GraphicsManager.DrawString(0, subtitleFont, _curSubtitle.Text,
                            new Vector2(_videoRect.Center.X - (subtitleSize.X / 2f) + 1f, _videoRect.Bottom - 100 - subtitleSize.Y - 1f), Color.Black * 0.8f);
                        Armada.Graphics.GraphicsManager.DrawString(0, subtitleFont, _curSubtitle.Text,
                            new Vector2(_videoRect.Center.X - (subtitleSize.X / 2f), _videoRect.Bottom - 100 - subtitleSize.Y), GUIManager.MenuTextColor);

                    }
                }
            } catch (InvalidOperationException e) {
                // If drawing the frame throws InvalidOperationException, the error is logged and
                // playback stopped, which sends the next Update into the Stopped path.
                ArmadaDebug.DebugTools.Error("VideoPlayer.GetTexture() returned null.", e, ArmadaDebug.DebugTools.Categories.None);
                Stop();
            }
            base.Draw();
        }
    }
}
