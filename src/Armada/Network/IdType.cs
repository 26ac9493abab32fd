using System.Linq;
using Microsoft.Xna.Framework.Input;


namespace Armada.Network
{
    /// <summary>
    /// Distinguishes global ids from local ids.
    /// </summary>
    public enum IdType : byte
    {
        /// <summary>
        /// Invalid is zero, so an unset id type is never treated as usable.
        /// </summary>
        Invalid = 0,
        Offline,
        Online
    }
}
