/*
 * Plots a stat history for every faction as coloured lines in a chart widget. PreDraw decides when
 * to rebuild. GetMinMax widens the running value range with the new samples, then DrawTexture
 * rasterises all factions into an int pixel buffer and uploads it to a Texture2D. Draw renders the
 * frame, vertical time grid lines with m:ss labels, the chart texture, and min and max labels.
 * _lastTimeStamp is shared by all three steps, and LoadContent recreates the GPU resources, also
 * after a device reset.
 */
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter;
using NuclearWinter.UI;
using System;
using System.Collections.Generic;
using Armada.SessionUtil;

namespace Armada
{
    public class StatChart : Widget {
        private struct ChartRange {
            public float Min;

            public float Max;
        }

        private Point _size;
        private RenderTarget2D _chartTarget;
        private Texture2D _texture;
        private DataTexture _timeBg;
        private DataTexture _backgroundBg;
        private SessionStats.StatTypes _displayStat;
        /// <summary>
        /// One range per stat type, indexed by the stat type cast to int; only two slots exist, and
        /// they start at MaxValue and MinValue so the first sample sets both.
        /// </summary>
        private ChartRange[] _ranges;
        /// <summary>
        /// Sample count of the first stat list of stats entry 0 at the last rebuild; GetMinMax
        /// resumes scanning from it and Draw uses it as the charted time length.
        /// </summary>
        private int _lastTimeStamp;
        private GameRules.Usage _usage;
        private SessionManager _sessionManager;
        private int[] _textureData;

        public StatChart(Screen screen, SessionManager sessionManager, AnchoredRect rect, GameRules.Usage usage) 
            : base(screen, rect) {
            _sessionManager = sessionManager;
            _usage = usage;

            _size = new Point(rect.Width, rect.Height);

            LoadContent();

            _ranges = new ChartRange[2];

            // Sized once from the texture; LoadContent rebuilds the texture at the same size from
            // _size, so the buffer keeps matching it.
            _textureData = new int[_texture.Width * _texture.Height];

            for (int i = 0; i < 2; i++) {
                _ranges[i].Min = float.MaxValue;
                _ranges[i].Max = float.MinValue;
            }

            // Recreates the texture and render target after a graphics device reset; Dispose
            // removes this listener again.
            GameWrapper.OnGraphicsDeviceResetEvent.Listen(ResetRenderTargets);
        }

        public void Dispose() {
            _texture?.Dispose();
            _chartTarget?.Dispose();

            _texture = null;
            _chartTarget = null;

            GameWrapper.OnGraphicsDeviceResetEvent.StopListening(ResetRenderTargets);
        }

        private void ResetRenderTargets(object sender, EventArgs args) {
            LoadContent();
        }

        public override void LoadContent() {
            _timeBg = new DataTexture("ui/menus/editarmy_armynamebg");
            _backgroundBg = new DataTexture("ui/menus/gameovergraphframe");

            _texture?.Dispose();
            // The chart area is the widget rect less two pixels in each direction and a further
            // 30-pixel strip at the bottom for the time labels.
            _texture = new Texture2D(TextureManager.Graphics, _size.X - 2, _size.Y - 2 - 30);

            _chartTarget?.Dispose();

            _chartTarget = new RenderTarget2D(Screen.Game.Graphics.GraphicsDevice, _size.X - 2, _size.Y - 2 - 30, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);

            _chartTarget.Name = "StatChart_chartTarget";
        }

        private bool _dirty = true;

        public override void PreDraw(float elapsedTime) {
            if (!Visible) {
                return;
            }

            base.PreDraw(elapsedTime);

            if (_sessionManager.Session.Stats.Stats.Count == 0)
                return;

            // Rebuilds once more than 30 new samples have arrived since the last rebuild, or when
            // DisplayStat has marked the chart dirty.
            if (_sessionManager.Session.Stats.Stats[0][0].Count > _lastTimeStamp + 30) {
                _dirty = true;
            }

            if (!_dirty)
                return;
            _dirty = false;

            // GetMinMax must run first so DrawTexture scales with ranges that already include the
            // new samples.
            GetMinMax();
            DrawTexture();

            _lastTimeStamp = _sessionManager.Session.Stats.Stats[0][0].Count;
        }

        private void DrawTexture() {
            if (_chartTarget == null || _chartTarget.IsDisposed || _chartTarget.IsContentLost) {
                LoadContent();
            }

            // Cleared on every rebuild so pixels from earlier lines go back to zero.
            Array.Clear(_textureData, 0, _textureData.Length);
            
            for (int x = 0; x < _texture.Width; x++) {
                float progress = (float) x / _texture.Width;

                foreach (KeyValuePair<int, List<SessionStats.StatMoment>[]> kvp in _sessionManager.Session.Stats.Stats) {
                    // Ratio of samples to columns, taken over Width + 1 so x times the ratio stays
                    // below Count; for example 802 samples on a 400-pixel texture give a ratio of
                    // 2, and column 399 reads sample 798.
                    float statMomentPercent = (float) kvp.Value[(int) _displayStat].Count / (_texture.Width + 1);

                    SessionStats.StatMoment stat = kvp.Value[(int)_displayStat][(int)(x * statMomentPercent)];

                    // Maps the value onto the height with Min at the bottom and Max at the top;
                    // when Min equals Max the divisor is taken as one, so the line sits at the bottom.
                    float span = _ranges[(int) _displayStat].Max - _ranges[(int) _displayStat].Min;
                    if (span == 0) span = 1;
                    // For example, with Min 0, Max 100 and a 102-pixel texture, a value of 25
                    // gives row (1 - 0.25) * 100 = 75.
                    int y = (int)((1 - (stat.Value - _ranges[(int) _displayStat].Min) / span) * (_texture.Height - 2));
                    int yPrev = y;

                    // After the first column, the previous column's sample gives yPrev so the
                    // stroke below can bridge the vertical gap between the two.
                    if (x > 0) {
                        SessionStats.StatMoment statPrev = kvp.Value[(int)_displayStat][(int)((x - 1) * statMomentPercent)];

                        yPrev = (int)((1 - (statPrev.Value - _ranges[(int) _displayStat].Min) /
                                       span) *
                                      (_texture.Height - 2));
                    }

                    // Fills every row from the lower of y and yPrev to the higher plus one, two
                    // columns wide with the second clamped to the last column, so steep changes
                    // stay a continuous line; factions drawn later overwrite earlier ones where
                    // they overlap.
                    for (int xx = 0; xx < 2; xx++) {
                        int actualX = Math.Min(x + xx, _texture.Width - 1);
                        for (int yy = Math.Min(y, yPrev); yy <= Math.Max(y, yPrev) + 1; yy++) {
                            _textureData[actualX + yy * _texture.Width] = (int)_sessionManager.Session.Stats.Factions[kvp.Key].GetColor().PackedValue;
                        }
                    }
                }
            }

            _texture.SetData(_textureData);
        }

        private void GetMinMax() {
            for (int i = 0; i < 2; i++) {
                foreach (List<SessionStats.StatMoment>[] stats in _sessionManager.Session.Stats.Stats.Values) {
                    // Only samples from _lastTimeStamp on are scanned, so the ranges accumulate
                    // across rebuilds and never shrink; both stat types use the same starting
                    // index.
                    for (int j = _lastTimeStamp; j < stats[i].Count; j++) {
                        float value = stats[i][j].Value;
                        _ranges[i].Min = Math.Min(_ranges[i].Min, value);
                        _ranges[i].Max = Math.Max(_ranges[i].Max, value);
                    }
                }
            }
        }

        public override void Update(float _fElapsedTime) {
            base.Update(_fElapsedTime);
        }

        protected internal override void UpdateContentSize() {
            base.UpdateContentSize();
            ContentWidth = _texture.Width;
            ContentHeight = _texture.Height + _timeBg.Height;
        }

        /// <summary>
        /// Marks the chart dirty so the next visible PreDraw rebuilds it for the new stat.
        /// </summary>
        public void DisplayStat(SessionStats.StatTypes type) {
            _displayStat = type;
            _dirty = true;
            UpdateContentSize();
        }

        public override void Draw() {
            if (!Visible) {
                return;
            }

            Texture2D bg = _backgroundBg.Get(true).Texture;
            // The frame texture is drawn 30 pixels above and left of the layout rect and enlarged
            // so it surrounds the chart and its labels.
            Screen.Game.Draw(bg, new Rectangle(LayoutRect.Left - 30, LayoutRect.Top - 30, _backgroundBg.Width + 85, _backgroundBg.Height + 20), Color.White);

            if (_sessionManager.Session.Stats.Stats.Values.Count == 0)
                return;
            
            DateTime ticks = _sessionManager.GetTotalGameTime();
            // Ticks divided by TicksPerSecond is integer division, so fractional seconds are
            // dropped before the grid interval is picked.
            float totalSeconds = ticks.Ticks / TimeSpan.TicksPerSecond;
            int interval;

            if (totalSeconds <= 2 * 60) {
                // <= 2 minutes, display every 10 seconds
                interval = 10;
            } else if (totalSeconds <= 6 * 60) {
                // <= 6 minutes, display every 30 seconds
                interval = 30;
            } else if (totalSeconds <= 12 * 60) {
                // <= 12 minutes, display every 1 minute
                interval = 60;
            } else if (totalSeconds <= 24 * 60) {
                // <= 24 minutes, display every 2 minutes 
                interval = 120;
            } else if (totalSeconds <= 60*60) {
                // <= 1 hour, display every 5 minutes
                interval = 300;
            } else {
                // > 1 hour, display every 10 minutes
                interval = 600;
            }


            Color lineCol = GUIManager.GrayLabelColor;
            Color textCol = GUIManager.MenuTextColor;

            // Draws one grid line per interval that fits inside the charted span, _lastTimeStamp
            // samples times the frame time; the line at zero on the left edge is skipped.
            for (int i = 1; i < _lastTimeStamp * GameWrapper.FrameTime / interval; i++) {
                // The x position is the fraction of charted time reached at i * interval, scaled
                // to the texture width.
                float lineX = _texture.Width * (i * interval / GameWrapper.FrameTime / _lastTimeStamp);
                Screen.Game.Draw(TextureManager.SimpleTexture, new Rectangle((int) lineX + LayoutRect.Left, LayoutRect.Top + 1, 1, _texture.Height), lineCol);

                // Builds a DateTime from seconds so the label prints as minutes and seconds; for
                // example i = 3 with a 30-second interval gives 90 seconds, shown as 1:30.
                DateTime t = new DateTime(i * interval * TimeSpan.TicksPerSecond);
                string time = t.ToString("m:ss");

                Vector2 size = FontManager.GetFont(FontManager.GameFont.SnowstormBold34)
                    .MeasureString(time);

                // Each label is centred on its grid line and placed 20 pixels below the chart.
                Screen.Game.DrawString(FontManager.GetFont(FontManager.GameFont.SnowstormBold34), time,
                    new Vector2(lineX - (size.X / 2f) + LayoutRect.Left, LayoutRect.Top + _texture.Height + 20),
                    textCol);
            }

            Screen.Game.Draw(_texture, new Rectangle(LayoutRect.Left + 1, LayoutRect.Top + 1, _texture.Width, _texture.Height), Color.White);

            // Max labels the top-left corner and Min, raised by its own height, the bottom-left,
            // matching the vertical mapping in DrawTexture.
            string upperBoundText = _ranges[(int) _displayStat].Max.ToString();
            Vector2 upperBoundSize = FontManager.GetFont(FontManager.GameFont.eTraitFont)
                .MeasureString(upperBoundText);

            Screen.Game.DrawString(FontManager.GetFont(FontManager.GameFont.eTraitFont), upperBoundText,
                new Vector2(LayoutRect.Left, LayoutRect.Top), lineCol);

            string lowerBoundText = _ranges[(int) _displayStat].Min.ToString();
            Vector2 lowerBoundSize = FontManager.GetFont(FontManager.GameFont.eTraitFont)
                .MeasureString(lowerBoundText);

            Screen.Game.DrawString(FontManager.GetFont(FontManager.GameFont.eTraitFont), lowerBoundText,
                new Vector2(LayoutRect.Left, LayoutRect.Top + _texture.Height - lowerBoundSize.Y), lineCol);
        }
    }
}
