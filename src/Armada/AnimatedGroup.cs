/*
 * Moves, fades and scales a UI group with Glide tweens by animating plain X, Y, Opacity and Scale
 * values and feeding X and Y back into the group's anchored rectangle during layout. Each
 * animation method seeds the starting values, creates a tween on the shared tweener and hooks its
 * completion through StartAnimation. Update advances the tweener and pushes the current Opacity
 * down to the images, labels, text areas and button hints in the child tree. DoLayout copies X and
 * Y into the anchor while tweening, then reads them back from the anchor once idle, so the next
 * animation starts from where the group actually sits.
 */
using Glide;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;

namespace Armada
{
    public class AnimatedGroup : Group
    {
		/// <summary>
		/// Animated position: X holds the left edge, or the right edge when only Right is anchored,
		/// and Y likewise holds the top or bottom edge.
		/// </summary>
		public int X, Y;

        public bool IsAnimating { get { return _tweener.IsTweening; } }

        /// <summary>
        /// Set by Finish so that one more DoLayout pass applies the final tweened X and Y after the
        /// tweener already reports it is no longer tweening.
        /// </summary>
        private bool _layoutFromAnimation;

        private Tweener _tweener;

        public bool DisplayLayoutRect;

        public float Scale = 1f;

        private Tween _moveTween;

        public AnimatedGroup(Screen screen) : base(screen)
        {
            _tweener = new Tweener();
        }

        public override void DoLayout(Rectangle _rect)
        {
            // While tweening, or on the pass right after completion, rebuild the anchor from X and
            // Y. X replaces Left when Left is set and keeps Right, or replaces Right when only
            // Right is set. Y replaces Top when Top is set, and otherwise always becomes Bottom.
            // Example: with Left 100, no Right and X tweened to 200, Left becomes 200. With Left
            // 100, Right 50 and X at 200, the result is Left 200 and Right 50, so the left edge
            // moves while the right margin stays.
            if (IsAnimating || _layoutFromAnimation)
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

            // Cleared before the base layout so the extra post-animation pass happens only once.
            _layoutFromAnimation = false;

            base.DoLayout(_rect);

            // Once idle, the anchor edges are read back into X and Y, so a later tween starts from
            // the real position rather than a stale value.
            if(!IsAnimating)
            {
                if(AnchoredRect.Left != null)
                    X = (int)AnchoredRect.Left;
                else if (AnchoredRect.Right != null)
                    X = (int)AnchoredRect.Right;

                if (AnchoredRect.Top != null)
                    Y = (int)AnchoredRect.Top;
                else if (AnchoredRect.Bottom != null)
                    Y = (int)AnchoredRect.Bottom;
            }
        }

        public override void Update(float elapsedTime)
        {
            base.Update(elapsedTime);
            // The tweener advances before opacity is pushed to the children, so they receive this
            // frame's value.
            _tweener.Update(elapsedTime);

            foreach (var child in mlChildren)
                UpdateChildren(child);
        }

        /// <summary>
        /// Recursively applies this group's Opacity. Images and labels get BaseColor multiplied by
        /// Opacity, text areas and button hints get Opacity directly, and nested groups are walked.
        /// Example: a label with a white BaseColor at Opacity 0.5 is drawn as white times 0.5.
        /// </summary>
        void UpdateChildren(Widget widget)
        {
            if (widget is Image)
                (widget as Image).Color = (widget as Image).BaseColor * Opacity;

            if (widget is Label)
                (widget as Label).Color = (widget as Label).BaseColor * Opacity;

            if (widget is TextArea)
                (widget as TextArea).Opacity = Opacity;

            if (widget is ButtonHint)
                (widget as ButtonHint).Opacity = Opacity;

            if (widget is Group)
                foreach (var child in (widget as Group).mlChildren)
                    UpdateChildren(child);
        }

        void Finish()
        {
            // Invalidate layout now that we are done animating
            _layoutFromAnimation = true;
        }

        /// <summary>
        /// Jumps X and Y to the start point and tweens them back to the current laid-out position,
        /// so the group slides in to where layout placed it.
        /// </summary>
        public Tween AnimateFrom(int startX, int startY, float duration, float delay = 0f)
        {
            X = startX;
            Y = startY;

            _tweener.VarBulkCancel(new { X = startX, Y = startY });
            // LayoutRect is read at call time, so the destination is fixed at the position from
            // the last layout pass.
            _moveTween = _tweener.Tween(this, new { X = LayoutRect.X, Y = LayoutRect.Y }, duration, delay);
            StartAnimation(_moveTween);
            return _moveTween;
        }

        public virtual Tween AnimateTo(int endX, int endY, float duration, float delay = 0f)
        {
            // X and Y are seeded from the anchor edges so the tween starts at the current
            // position; an axis with neither edge set starts at 0.
            if (AnchoredRect.Left.HasValue)
                X = AnchoredRect.Left.Value;
            else
                X = AnchoredRect.Right.GetValueOrDefault();

            if (AnchoredRect.Top.HasValue)
                Y = AnchoredRect.Top.Value;
            else
                Y = AnchoredRect.Bottom.GetValueOrDefault();

            _tweener.VarBulkCancel(new { X = 0, Y = 0 });
            _moveTween = _tweener.Tween(this, new { X = endX, Y = endY }, duration, delay);
            StartAnimation(_moveTween);
            return _moveTween;
        }

        public Tween FadeAndAnimateTo(float opacity, int endX, int endY, float duration, float delay = 0f)
        {
            // A move tween that still has time left is cancelled so it does not keep writing X and
            // Y alongside the new tween.
            if(_moveTween != null && _moveTween.TimeRemaining > 0)
            {
                _moveTween.Cancel();
            }

            if (AnchoredRect.Left.HasValue)
                X = AnchoredRect.Left.Value;
            else
                X = AnchoredRect.Right.GetValueOrDefault();

            if (AnchoredRect.Top.HasValue)
                Y = AnchoredRect.Top.Value;
            else
                Y = AnchoredRect.Bottom.GetValueOrDefault();

            _tweener.VarBulkCancel(new { X = 0, Y = 0, Opacity = 0f });
            // A single tween drives position and opacity together over the same duration, delay
            // and easing.
            _moveTween = _tweener.Tween(this, new { X = endX, Y = endY, Opacity = opacity }, duration, delay);
            StartAnimation(_moveTween);
            return _moveTween;
        }

        public Tween ScaleTo(float scale, float duration, float delay = 0f)
        {
            _tweener.VarBulkCancel(new { Scale = 0f });
            Tween t = _tweener.Tween(this, new { Scale = scale }, duration, delay);
            StartAnimation(t);
            return t;
        }

        public Tween FadeIn(float from, float duration, float delay = 0f)
        {
            // Opacity jumps to the given start value before tweening up to 1.
            Opacity = from;

            _tweener.VarBulkCancel(new { Opacity = 0f });
            Tween t = _tweener.Tween(this, new { Opacity = 1 }, duration, delay);
            StartAnimation(t);
            return t;
        }

        public Tween FadeTo(float to, float duration, float delay = 0f)
        {
            _tweener.VarBulkCancel(new { Opacity = 0f });
            Tween t = _tweener.Tween(this, new { Opacity = to }, duration, delay);
            StartAnimation(t);
            return t;
        }

        public Tween FadeOut(float duration, float delay = 0f)
        {
            _tweener.VarBulkCancel(new { Opacity = 0f });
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

        public Tween Wait(float duration)
        {
            // A timer tween changes no values; callers can use the returned tween as a delay, and
            // its completion still sets the relayout flag.
            Tween t = _tweener.Timer(duration);
            StartAnimation(t);
            return t;
        }

        void StartAnimation(Tween t)
        {
            // Every tween started here completes through Finish, so layout picks up the final
            // values.
            t.OnComplete(() =>
            {
                Finish();
            });

        }

        public void Cancel()
        {
            // Stops every tween on this group's tweener.
            _tweener.Cancel();
        }
    }
}
