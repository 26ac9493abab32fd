/*
 * Gives a single UI widget tweened position, opacity and scale, holding X, Y, Opacity and Scale as
 * plain fields that Glide tweens drive. While a tween runs, DoLayout writes X and Y into the
 * anchored rectangle before the base layout runs. When idle, it reads the anchor edges back into X
 * and Y. Each tween's completion applies the final X and Y directly to the anchor. Update advances
 * the tweener and, for character icons, tints the icon by Opacity.
 */
using Glide;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;

namespace Armada
{
    public class AnimatedWidget : Widget
    {
		public int X, Y;
        public float Opacity = 1f;
        public float Scale = 1f;

        public bool IsAnimating { get { return _tweener.IsTweening; } }
        
        private Tweener _tweener;

        private Tween _moveTween;

        public AnimatedWidget(Screen screen) : base(screen)
        {
            _tweener = new Tweener();
        }

        public override void DoLayout(Rectangle _rect)
        {
            // The anchor is only rewritten during a tween; otherwise layout uses whatever anchor
            // callers set.
            if (IsAnimating)
            {
                UpdateAnimatedAnchoredRect();
            }

            base.DoLayout(_rect);

            // Idle resync: X takes the left edge, else the right, else 0, and Y does the same with
            // top and bottom, so the next AnimateTo starts from the current position.
            if(!IsAnimating)
            {
                if(AnchoredRect.Left != null)
                    X = (int)AnchoredRect.Left;
                else
                    X = AnchoredRect.Right.GetValueOrDefault();

                if (AnchoredRect.Top != null)
                    Y = (int)AnchoredRect.Top;
                else
                    Y = AnchoredRect.Bottom.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Maps X and Y onto the anchor. X becomes Left when Left is set, keeping Right, or becomes
        /// Right when only Right is set. Y becomes Top when Top is set, keeping Bottom, and
        /// otherwise becomes Bottom. Width and Height carry over unchanged.
        /// </summary>
        void UpdateAnimatedAnchoredRect()
        {
            int? newLeft = null;
            int? newRight = null;
            if (AnchoredRect.Left.HasValue)
            {
                newLeft = X;

                if (AnchoredRect.Right.HasValue)
                    newRight = AnchoredRect.Right.Value;
            }
            else if (AnchoredRect.Right.HasValue)
                newRight = X;

            int? newTop = null;
            int? newBottom = null;
            if (AnchoredRect.Top.HasValue)
            {
                newTop = Y;

                if (AnchoredRect.Bottom.HasValue)
                    newBottom = AnchoredRect.Bottom;
            }
            else
            {
                newBottom = Y;
            }

            AnchoredRect = new AnchoredRect(newLeft, newTop, newRight, newBottom, AnchoredRect.Width, AnchoredRect.Height);
        }

        public override void Update(float elapsedTime)
        {
            base.Update(elapsedTime);
            _tweener.Update(elapsedTime);

            // Only character icons react to Opacity here: their color becomes white times Opacity,
            // so 0.5 gives half-intensity white.
            if(this is CharacterIcon)
            {
                (this as CharacterIcon).Color = Color.White * Opacity;
            }
        }

        public Tween AnimateFrom(int startX, int startY, float duration, float delay = 0)
        {
            // Cancels the previous move tween so an earlier move stops writing X and Y before the
            // new one starts.
            if (_moveTween != null)
                _moveTween.Cancel();
            
            X = startX;
            Y = startY;

            // The destination is the current laid-out position, so the widget slides from the
            // start point into place.
            _moveTween = _tweener.Tween(this, new { X = LayoutRect.X, Y = LayoutRect.Y }, duration, delay);
            StartAnimation(_moveTween);
            return _moveTween;
        }

        public Tween AnimateTo(int endX, int endY, float duration, float delay = 0f)
        {
            if (_moveTween != null)
                _moveTween.Cancel();

            // X and Y are seeded from the anchor so the move starts where the widget is; an axis
            // with no edge set starts at 0.
            if (AnchoredRect.Left.HasValue)
                X = AnchoredRect.Left.Value;
            else
                X = AnchoredRect.Right.GetValueOrDefault();

            if (AnchoredRect.Top.HasValue)
                Y = AnchoredRect.Top.Value;
            else
                Y = AnchoredRect.Bottom.GetValueOrDefault();

            _moveTween = _tweener.Tween(this, new { X = endX, Y = endY }, duration, delay);
            StartAnimation(_moveTween);
            return _moveTween;
        }

        public Tween ScaleTo(float scale, float duration, float delay = 0f)
        {
            Tween t = _tweener.Tween(this, new { Scale = scale }, duration, delay);
            StartAnimation(t);
            return t;
        }

        public Tween FadeIn(float from, float duration, float delay = 0f)
        {
            Opacity = from;
            Tween t = _tweener.Tween(this, new { Opacity = 1 }, duration, delay);
            StartAnimation(t);
            return t;
        }

        public Tween FadeOut(float duration, float delay = 0f)
        {
            Tween t = _tweener.Tween(this, new { Opacity = 0 }, duration, delay);
            StartAnimation(t);
            return t;
        }

        public void Expand(int width, int height, float duration, float delay = 0f)
        {
        }

        public void Contract(int width, int height, float duration, float delay = 0f)
        {
        }

        void StartAnimation(Tween t)
        {
            // On completion the last X and Y are pushed into the anchor, because DoLayout stops
            // rewriting it once the tweener is idle.
            t.OnComplete(() =>
            {
                UpdateAnimatedAnchoredRect();
            });
        }

    }
}
