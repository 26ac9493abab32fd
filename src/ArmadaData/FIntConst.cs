/*
 * Holds shared FInt constants: some are built from whole numbers, some from raw values passed to
 * FInt.Create, and the rest are derived from PI.
 */
using System.IO;
using System.Runtime.CompilerServices;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using ArmadaData;
using ArmadaDebug;

namespace ArmadaData
{
    public struct FIntConst
    {
        public static FInt OneF = FInt.CreateWithMultiple(1);
        /// <summary>
        /// Static initializers run in textual order, so OneF must stay above OneHalf. If it were
        /// moved below, the division would read an unset value.
        /// </summary>
        public static FInt OneHalf = OneF / 2;
        public static FInt Zero = FInt.CreateWithMultiple(0);

        public static FInt MaxValue = (FInt)2199023255552;
        public static FInt MinValue = (FInt)(-2199023255552);

        public static readonly FInt PI = FInt.Create(12868);
        /// <summary>
        /// TwoPi, PiOver2 and PIOver180F are computed from PI, so they share its precision.
        /// Multiplying degrees by PIOver180F gives radians.
        /// </summary>
        public static readonly FInt TwoPi = PI * 2;
        public static readonly FInt PiOver2 = PI / 2;
        public static readonly FInt PIOver180F = PI / (FInt)180;

        public static readonly FInt sin_a = FInt.Create(25736);
        public static readonly FInt sin_10 = FInt.Create(10);
        public static readonly FInt sin_c = FInt.Create(714);
        public static readonly FInt sin_d = FInt.Create(6434);
        /// <summary>
        /// sin_e holds the same raw value as PI, and sin_h the same value as sin_c.
        /// </summary>
        public static readonly FInt sin_e = FInt.Create(12868);
        public static readonly FInt sin_f = FInt.Create(19302);
        public static readonly FInt sin_g = FInt.Create(100);
        public static readonly FInt sin_h = FInt.Create(714);
        public static readonly FInt sin_90 = FInt.Create(90);
        public static readonly FInt sin_180 = FInt.Create(180);
        public static readonly FInt sin_270 = FInt.Create(270);
        public static readonly FInt sin_360 = FInt.Create(360);
    }
}
