/*
 * Builds NuclearWinter buttons and easing curves. The curves map progress t to output values, and
 * none of them clamp t.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;

namespace Armada
{
    class UIUtils
    {
        public static Button CreateButton(string text, Action<Button> action, Group parent, Screen screen, Anchor anchor = Anchor.Center, string tooltip = null, object tag = null)
        {
            // Uses the screen's ButtonStyle and no icon. The button joins parent only when one is
            // given.
            var button = new Button(screen, screen.Style.ButtonStyle, text, (Texture2D) null, anchor, tooltip, tag, false);
            if (parent != null)
            {
                parent.AddChild(button);
            }
            button.ClickHandler = action;

            return button;
        }

        public static Button CreateButton(Texture2D icon, Action<Button> action, Group parent, Screen screen, Anchor anchor = Anchor.Center, string tooltip = null, object tag = null)
        {
            // This overload shows only the icon with empty text and does not pass a style.
            var button = new Button(screen, "", icon, anchor, tooltip, tag, false);
            if (parent != null)
            {
                parent.AddChild(button);
            }
            button.ClickHandler = action;

            return button;
        }

        /// <summary>
        /// Rises from 0 to 1 over t in [0, 0.5), for example t=0.25 gives 1-cos(π/4) ≈ 0.293. It
        /// then dips to 0.95 at t=0.625, and at t=0.75 it is back to 1. A smaller dip, damped by
        /// (1-t2), ends at exactly 1 when t=1.
        /// </summary>
        public static float EaseBounce(float t)
        {
            if (t < 0.5f)
            {
                return 1 - (float) Math.Cos((t) * Math.PI);
            }
            else if (t < 0.75f)
            {
                return 1 - (float) Math.Sin((t - 0.5f) / 0.25f * Math.PI) * 0.05f;
            }
            else
            {
                var t2 = ((t - 0.75f) / 0.25f);
                return 1 - (float) Math.Sin((t2) * Math.PI) * ((1 - t2)) * 0.05f;
            }
        }


        /// <summary>
        /// Same shape as EaseBounce with larger dips: the first one reaches 0.5 at t=0.625, and the
        /// second is scaled by 0.25.
        /// </summary>
        public static float EaseBounceBig(float t)
        {
            if (t < 0.5f)
            {
                return 1 - (float) Math.Cos((t) * Math.PI);
            }
            else if (t < 0.75f)
            {
                return 1 - (float) Math.Sin((t - 0.5f) / 0.25f * Math.PI) * 0.5f;
            }
            else
            {
                var t2 = ((t - 0.75f) / 0.25f);
                return 1 - (float) Math.Sin((t2) * Math.PI) * ((1 - t2)) * 0.25f;
            }
        }


        public static float EaseOut(float t)
        {
            // Square root, so t=0.25 gives 0.5. For t below 0, Math.Pow with a fractional exponent
            // returns NaN.
            return (float) Math.Pow(t, 0.5);
        }


        public static float EaseOutHard(float t)
        {
            // Cube root, so t=0.125 gives about 0.5.
            return (float) Math.Pow(t, 0.3333f);
        }


        public static float EaseOutExtraHard(float t)
        {
            // For example, t=0.5 gives about 0.933.
            return (float) Math.Pow(t, 0.1f);
        }


        public static float EaseInHard(float t)
        {
            // Cubing slows the start: t=0.5 gives 0.125.
            return (float) Math.Pow(t, 3.0f);
        }
    }
}
