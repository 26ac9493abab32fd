/*
 * Small saving indicator made of a background strip, a text label and a timer icon, with animated
 * trailing dots. Update cycles the dot count from 0 to 3 every 0.45 seconds. Show and Hide fade
 * the widget in and out, and Hide keeps it up for at least HOLD_TIME seconds after Show.
 */
using Glide;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using System;
using ArmadaData;
namespace Armada
{
    public class WidgetLoading : AnimatedGroup
    {
        public const int HEIGHT = 50;

        public const int WIDTH = 200;

        /// <summary>
        /// Minimum display time; Hide waits out the rest of it.
        /// </summary>
        public const float HOLD_TIME = 0.5f;

        public string Text;

        private float _ellipsisTimer;

        private float _timer;

        private Label _label;

        private string _baseText;

        /// <summary>
        /// Starts at 3 while the ellipsis timer starts at 0, so the first Update wraps the count to
        /// 0.
        /// </summary>
        private int _ellipsisCount = 3;

        public WidgetLoading(Screen screen) : base(screen)
        {
            ArmadaImage background = new ArmadaImage(Screen, "ui/menus/buttonhintbg", true);
            background.AnchoredRect = AnchoredRect.CreateLeftAnchored(0, 6, 12, 200);
            AddChild(background);
            _baseText = Localization.Get(LocString.LOAD_Saving);
            _label = new Label(screen, _baseText, Anchor.Start, GUIManager.MenuTextColor);
            _label.AnchoredRect = AnchoredRect.CreateLeftAnchored(64, 6, 12, 200);
            _label.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold34];
            _label.Color = (_label.BaseColor = GUIManager.MenuTextColor);
            AddChild(_label);
            ArmadaImage pog = new ArmadaImage(Screen, "ui/menus/lobbytimer_pog", true);
            pog.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-16, -20, 80, 80);
            AddChild(pog);
            UpdateContentSize();
        }

        public void SetText(string txt)
        {
            _baseText = txt;
            _label.Text = _baseText;
            // Resets the dots so the new text first appears bare; the next count change adds them
            // back.
            _ellipsisCount = 0;
        }

        public override void Update(float elapsedTime)
        {
            base.Update(elapsedTime);
            string text = "";
            _ellipsisTimer -= elapsedTime;
            // Keeps the previous count so the label is only rewritten when the count changes.
            int ellipsisCount = _ellipsisCount;
            if (_ellipsisTimer <= 0f)
            {
                _ellipsisTimer = 0.45f;
                this._ellipsisCount = (_ellipsisCount + 1) % 4;
            }
            // Always builds four characters, dots then spaces, so the label's length stays the
            // same as the dots cycle.
            for (int i = 0; i < 4; i++)
            {
                if (i < _ellipsisCount)
                {
                    text += ".";
                }
                else
                {
                    text += " ";
                }
            }
            // Time since Show, read by Hide to work out the remaining hold.
            _timer += elapsedTime;
            if (ellipsisCount != _ellipsisCount)
            {
                _label.Text = $"{_baseText}{text}";
            }
        }

        protected internal override void UpdateContentSize()
        {
            ContentWidth = WIDTH;
            ContentHeight = HEIGHT;
        }

        public Tween Show()
        {
            _timer = 0f;
            return FadeIn(Opacity, 0.15f).Ease(Ease.QuadIn);
        }

        public Tween Hide()
        {
            // Waits out whatever remains of HOLD_TIME before fading out; for example Hide called
            // 0.2 seconds after Show waits 0.3 seconds, and after 0.5 seconds or more it fades at
            // once.
            return Wait(Math.Max(0f, HOLD_TIME - _timer)).OnComplete(delegate {
                FadeOut(0.1f).Ease(Ease.CubeOut);
            });
        }
    }
}
