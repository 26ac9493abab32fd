using System;
using Microsoft.Xna.Framework.Input;


namespace Armada.Network
{
    /// <summary>
    /// Basically serves as a valueless return value.
    /// </summary>
    public struct GenericResult
    {
        /// <summary>
        /// Success and Failed are separate fields, so both can be false, for example while work is
        /// still in progress.
        /// </summary>
        public bool Success;
        public bool Failed;
        public Exception Ex;
    }
}
