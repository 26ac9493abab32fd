using Microsoft.Xna.Framework.Input;


namespace Armada.Network
{
    /// <summary>
    /// Serves as an interface for any "Process" classes that can be executed.
    /// </summary>
    public interface IAsyncOperation
    {
        /// <summary>
        /// Started is true after Begin; Done marks when Conclude may be called.
        /// </summary>
        bool Started { get; }
        bool Done { get; }

        void Begin();
        void Conclude();
    }
}
