/*
 * Score time spans, numbered Daily 0 and Weekly 1.
 */
using Microsoft.Xna.Framework.Input;


namespace Armada.Network
{
    public enum ScoreTimeScale
    {
        Daily = 0,
        Weekly
    }
}
