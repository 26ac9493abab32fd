/*
 * Wraps a scaled image so its position, opacity and scale can be animated through a Glide tweener
 * that advances each frame in Update. The tween moves the X and Y fields, and DoLayout writes them
 * back into the anchored rectangle as offsets, so the normal anchored layout places the image.
 * While no tween runs, DoLayout copies the anchor offsets into X and Y instead. Draw then renders
 * at the laid-out position with the current Opacity.
 */
using System;
using Armada.Graphics;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using Glide;
using ArmadaData;
using ArmadaDebug;


namespace Armada.GUI
{
    public class AnimatedImage : ScaledImage
    {
        public AnimatedImage(Screen screen, DataTexture textureFile, float renderScale = 1f)
            : base(screen, textureFile, renderScale)
        {
            _tweener = new Tweener();
            UpdateContentSize();
        }

        /// <summary>
        /// Builds a solid-colour block by stretching the white pixel texture over the given
        /// anchored rectangle and tinting it.
        /// </summary>
        public AnimatedImage(Screen screen, Color color, AnchoredRect ar, float scale = 1f)
            : base(screen, DataTexture.WhitePixel, scale)
        {
            this.Color = color;
            this.Stretch = true;
            _tweener = new Tweener();
            this.AnchoredRect = ar;
            UpdateContentSize();
        }

        private Tweener _tweener;

        public int X, Y;
        public float Opacity = 1.0f;
        public bool IsAnimating { get { return _tweener.IsTweening; } }

        public DataTexture Overlay;
        /// <summary>
        /// Lets the first DoLayout seed X and Y from the computed layout rectangle.
        /// </summary>
        private bool _layoutSet = false;

        /// <summary>
        /// While animating, the anchor is rebuilt from X and Y on the sides that already hold a
        /// value, keeping width and height; for example Left null with Right 20 puts the tweened X
        /// into Right. When idle, X and Y follow the anchor offsets, with Left taking precedence
        /// over Right and Top over Bottom.
        /// </summary>
        public override void DoLayout(Rectangle _rect)
        {

            if (IsAnimating)
            {
                int? left = null, right = null, top = null, bottom = null;
                if (AnchoredRect.Left != null) left = X;
                else right = X;
                if (AnchoredRect.Top != null) top = Y;
                else bottom = Y;

                AnchoredRect = new AnchoredRect(left, top, right, bottom, AnchoredRect.Width, AnchoredRect.Height);
            }

            base.DoLayout(_rect);

            if (_layoutSet == false)
            {
                X = LayoutRect.X;
                Y = LayoutRect.Y;
                _layoutSet = true;
            }

            if (!IsAnimating)
            {
                if (AnchoredRect.Left != null) X = AnchoredRect.Left.GetValueOrDefault();
                else if (AnchoredRect.Right != null) X = AnchoredRect.Right.GetValueOrDefault();

                if (AnchoredRect.Top != null) Y = AnchoredRect.Top.GetValueOrDefault();
                else if (AnchoredRect.Bottom != null) Y = AnchoredRect.Bottom.GetValueOrDefault();
            }


            UpdateContentSize();

        }

        /// <summary>
        /// Refreshes the tweening flag first so DoLayout sees whether a tween is still active, then
        /// lays out at once without waiting for the parent.
        /// </summary>
        public void ForceLayout()
        {
            Rectangle newRect = new Rectangle(X, Y, LayoutRect.Width, LayoutRect.Height);
            _tweener.UpdateIsTweening();
            DoLayout(newRect);
        }

        public override void Update(float elapsedTime)
        {
            base.Update(elapsedTime);
            // Tweened values change here, but they only reach the anchor on the next DoLayout.
            _tweener.Update(elapsedTime);
        }
        public Tween FadeIn(float duration, float delay = 0, System.Action onComplete = null)
        {
            // Passes the member the new tween drives before starting it, as every animate method
            // here does.
            _tweener.VarBulkCancel(new { Opacity = 0f });
            Tween result = _tweener.Tween(this, new { Opacity = 1f }, duration, delay);
            result.OnComplete(onComplete);
            return result;
        }

        public Tween FadeOut(float duration, float delay = 0, System.Action onComplete = null)
        {
            _tweener.VarBulkCancel(new { Opacity = 0f });
            Tween result = _tweener.Tween(this, new { Opacity = 0.0f }, duration, delay);
            result.OnComplete(onComplete);
            return result;
        }

        /// <summary>
        /// The end point is the anchor offset, or the current X or Y if no side is set; with Left
        /// 100 and startX -200, X jumps to -200 and tweens back to 100.
        /// </summary>
        public Tween AnimateFrom(int startX, int startY, float duration, float delay = 0)
        {
            int endX = AnchoredRect.Left ?? AnchoredRect.Right ?? X;
            int endY = AnchoredRect.Top ?? AnchoredRect.Bottom ?? Y;
            this.X = startX;
            this.Y = startY;

            _tweener.VarBulkCancel(new { X = 0, Y = 0 });
            return _tweener.Tween(this, new { X = endX, Y = endY }, duration, delay);

        }

        public Tween AnimateTo(int endX, int endY, float duration, float delay = 0)
        {
            _tweener.VarBulkCancel(new { X = 0, Y = 0 });
            return _tweener.Tween(this, new { X = endX, Y = endY }, duration, delay);
        }

        public Tween AnimateScale(float finalScale, float duration, float delay = 0)
        {
            _tweener.VarBulkCancel(new { Scale = 0f });
            return _tweener.Tween(this, new { Scale = finalScale }, duration, delay);
        }

        /// <summary>
        /// Wait implemented via animating a dummy variable.
        /// </summary>
        /// <param name="duration"></param>
        /// <returns></returns>
        public Tween Wait(float duration)
        {
            return _tweener.Tween(this, new object(), duration, 0f);
        }

        public void Cancel()
        {
            _tweener.Cancel();
        }

        public void CancelAndComplete()
        {
            _tweener.CancelAndComplete();
        }

        public override void Draw()
        {
            if (!Visible)
                return;

            // Opacity is passed through here, so fades change only drawing and leave layout
            // untouched.
            base.Draw(new Vector2(LayoutRect.X, LayoutRect.Y), Opacity);

        }
    }
}
