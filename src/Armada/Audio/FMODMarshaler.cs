/*
 * Copies an XNA Vector3 component by component into the FMOD vector struct that FMOD calls take.
 */
using Microsoft.Xna.Framework;

namespace Armada.Audio
{
    public static class FMODMarshaler
    {
        public static FMOD.VECTOR toFMODVector(Vector3 vec)
        {
            FMOD.VECTOR result;
            result.x = vec.X;
            result.y = vec.Y;
            result.z = vec.Z;
            return result;
        }
    }
}
