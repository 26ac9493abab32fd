using NuclearWinter.Input;
using ArmadaData;
using Microsoft.Xna.Framework;

namespace Armada.Interfaces
{
    /// <summary>
    /// Base class for algorithms used to have a gamepad move a player.
    /// </summary>
    public abstract class InputStrategy
    {
        /// <summary>
        /// Complete input strategy for a specific input device.
        /// </summary>
        /// <param name="session">The current session for which this InputStrategy is active.</param>
        /// <param name="inputManager"></param>
        public InputStrategy(Session session, InputManager inputManager)
        {
            this._session = session;
            this._inputManager = inputManager;
        }


        /// <summary>
        /// Collect the strategy's created input for one player.
        /// </summary>
        /// <param name="playerIndex">The index of the player whose input strategy we want to collect.</param>
        /// <param name="gamepadIndex">The index of the gamepad whose input we want to run through the strategy.</param>
        /// <param name="inputThisFrame"></param>
        public abstract void CollectInputs(int playerIndex, int gamepadIndex, ref Input inputThisFrame);

        #region Members

        protected Session _session;
        protected InputManager _inputManager;
        #endregion
    }
}
