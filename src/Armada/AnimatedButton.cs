/*
 * A menu button whose position, opacity and scale are driven by its own Glide tweener. Tween
 * methods write the public X, Y and Opacity members, and Update advances the tweener only while
 * the button is visible. While a tween runs, DoLayout copies X and Y into the anchored rectangle;
 * once it stops, DoLayout copies the laid-out anchors back into X and Y. Draw tints the icon by
 * Opacity and draws the label untinted, and IgnoreInput blocks press and release without hiding
 * the button.
 */
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using System;
using System.Linq;
using Glide;

namespace Armada
{
    public class AnimatedButton : Button
    {
        /// <summary>
        /// Current horizontal offset along the anchored edge, Left if set and otherwise Right; a
        /// public member so the tweener can write it.
        /// </summary>
        public int X;
        public int Y;
        /// <summary>
        /// Multiplier on the icon's white tint in Draw: 1 draws it fully and 0 hides it, while the
        /// label is drawn without it.
        /// </summary>
        public float Opacity;

        private DataTexture _icon;
        /// <summary>
        /// Setting the icon centres the label on the icon's source-rect size and recomputes the
        /// content size from the icon plus padding and margin.
        /// </summary>
        public DataTexture Icon 
        { 
            get { return _icon; }
            set
            {
                _icon = value;
                RectTexture tex = _icon.Get();
                if (tex != null)
                    mLabel.AnchoredRect = AnchoredRect.CreateCentered(tex.SrcRect.Width, tex.SrcRect.Height);
                UpdateContentSize();
            }
        }
        private Tweener _tweener;
        private Action<Button> _clickHandler;

        public bool IgnoreInput;

        /// <summary>
        /// True while the tweener has an active tween; DoLayout uses it to choose whether X/Y are
        /// pushed into the anchors or read back from them.
        /// </summary>
        public bool IsAnimating { get { return _tweener.IsTweening; } }

        public AnimatedButton(Screen screen, string text) : base(screen, text, (Texture2D)null, Anchor.Center, "", null, false)
        {
            Init(null);
        }

        public AnimatedButton(Screen screen, string text, Action<Button> clickHandler) : base(screen, text, (Texture2D)null, Anchor.Center, "", null, false)
        {
            Init(clickHandler);
        }

        /// <summary>
        /// The icon's texture goes to the base button, and Icon is assigned only after Init so its
        /// setter can size the label and content.
        /// </summary>
        public AnimatedButton(Screen screen, DataTexture icon, Action<Button> clickHandler) : base(screen, "", (icon != null ? (Texture2D)icon.Get().Texture : null), Anchor.Center, "", null, false)
        {
            Init(clickHandler);
            Icon = icon;
        }

        private void Init(Action<Button> clickHandler)
        {
            Opacity = 1f;
            _tweener = new Tweener();

            Style = Singleton<GUIManager>.Use.DefaultUIStyle.ButtonStyle;

            _clickHandler = clickHandler;

            // The base handler is wrapped so the stored callback receives this AnimatedButton
            // rather than the origin argument; a null callback makes clicks do nothing.
            ClickHandler = delegate (Button origin)
            {
                if (_clickHandler != null)
                    _clickHandler(this);
            };

            RectTexture tex = _icon.Get();
            if (tex != null)
                mLabel.AnchoredRect = AnchoredRect.CreateCentered(tex.SrcRect.Width, tex.SrcRect.Height);
        }

        public override void DoLayout(Rectangle _rect)
        {
            // During a tween the rectangle is rebuilt with X/Y on the anchored edge: with Left=100
            // and X tweened to 200, Left becomes 200 while a set Right keeps its value.
            // Vertically, Y goes to Top if Top is set and otherwise to Bottom.
            if (IsAnimating)
            {
                int? left = null;
                int? right = null;
                if (AnchoredRect.Left != null)
                {
                    left = X;
                    if (AnchoredRect.Right != null)
                        right = AnchoredRect.Right;
                }
                else if (AnchoredRect.Right != null)
                {
                    right = X;
                }
                int? top = null;
                int? bottom = null;
                if (AnchoredRect.Top != null)
                {
                    top = Y;
                    if (AnchoredRect.Bottom != null)
                        bottom = AnchoredRect.Bottom;
                }
                else
                {
                    bottom = Y;
                }

                AnchoredRect = new AnchoredRect(left, top, right, bottom, AnchoredRect.Width, AnchoredRect.Height);
            }
            base.DoLayout(_rect);
            // Once still, the offsets are read back so the next tween starts from where layout
            // actually placed the button.
            if (!IsAnimating)
            {
                if (AnchoredRect.Left != null)
                    X = AnchoredRect.Left.Value;
                else if (AnchoredRect.Right != null)
                    X = AnchoredRect.Right.Value;
                if (AnchoredRect.Top != null)
                    Y = AnchoredRect.Top.Value;
                else if (AnchoredRect.Bottom != null)
                    Y = AnchoredRect.Bottom.Value;
            }
        }

        public override void Update(float elapsedTime)
        {
            // A hidden button also freezes its tweens, since the tweener is only advanced below.
            if (!Visible)
                return;

            base.Update(elapsedTime);
            _tweener.Update(elapsedTime);
        }

        protected internal override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            // Reports the press as unhandled when input is ignored, focus is not allowed, or a
            // non-primary mouse button was used.
            if (IgnoreInput || !CanFocus)
                return false;
            if (_iButton != Screen.Game.InputMgr.PrimaryMouseButton)
                return false;

            OnActivateDown();

            return true;
        }

        protected internal override bool OnActivateDown()
        {
            if (IgnoreInput)
                return false;
            return base.OnActivateDown();
        }

        protected internal override void OnActivateUp()
        {
            if (IgnoreInput)
                return;

            base.OnActivateUp();
        }

        public override void Draw()
        {
            if (!Visible)
                return;

            if (Icon != null)
                Screen.Game.Draw(Icon.Get().Texture, LayoutRect, Color.White * Opacity);
            mLabel.Draw();
        }

        protected internal override void UpdateContentSize()
        {
            // Without an icon the content size is left unchanged.
            if (Icon != null)
            {
                ContentWidth = Icon.Width + this.Padding.Horizontal + this.mMargin.Horizontal;
                ContentHeight = Icon.Height + this.Padding.Vertical + this.mMargin.Vertical;
            }
        }
        public Tween AnimateFrom(int startX, int startY, float duration, float delay = 0)
        {
            // Moves from the given start back to the current anchor offsets.
            int endX = AnchoredRect.Left ?? AnchoredRect.Right ?? X;
            int endY = AnchoredRect.Top ?? AnchoredRect.Bottom ?? Y;
            // X/Y jump to the start at once and are tweened to the anchor offset: with Left=300,
            // AnimateFrom(-200, 0, ...) snaps to -200 and slides to 300. With no anchored edge the
            // end falls back to the current X/Y.
            X = startX;
            Y = startY;

            return _tweener.Tween(this, new { X = endX, Y = endY }, duration, delay);
        }
        public Tween AnimateTo(int endX, int endY, float duration, float delay = 0)
        {
            // X/Y are synced from the anchors first so the tween starts from the laid-out
            // position, not a value left by an earlier tween.
            if (AnchoredRect.Left != null)
                X = AnchoredRect.Left.Value;
            else if (AnchoredRect.Right != null)
                X = AnchoredRect.Right.Value;
            if (AnchoredRect.Top != null)
                Y = AnchoredRect.Top.Value;
            else if (AnchoredRect.Bottom != null)
                Y = AnchoredRect.Bottom.Value;

            return _tweener.Tween(this, new { X = endX, Y = endY }, duration, delay);
        }

        public Tween FadeIn(float from, float duration, float delay = 0)
        {
            // The start opacity is applied immediately, so FadeIn(0, ...) hides the button at once
            // even when a delay is given.
            Opacity = from;
            return _tweener.Tween(this, new { Opacity = 1f }, duration, delay);
        }

        public Tween FadeOut(float duration, float delay = 0)
        {
            return _tweener.Tween(this, new { Opacity = 0f }, duration, delay);
        }

        public Tween FadeTo(float destination, float duration, float delay = 0)
        {
            return _tweener.Tween(this, new { Opacity = destination }, duration, delay);
        }

        /// <summary>
        /// A plain timer on the same tweener, useful for chaining OnComplete callbacks.
        /// </summary>
        public Tween Wait(float duration)
        {
            return _tweener.Timer(duration);
        }

        /// <summary>
        /// The anchors already hold the last tweened offsets, so after cancelling, the next
        /// DoLayout reads them back and the button stays where it stopped.
        /// </summary>
        public void Cancel()
        {
            _tweener.Cancel();
        }

        public Tween ScaleTo(float scale, float duration, float delay = 0)
        {
            return _tweener.Tween(this, new { Scale = scale }, duration, delay);
        }
    }
}
