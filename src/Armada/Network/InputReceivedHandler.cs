using System;
using ArmadaData;
using Microsoft.Xna.Framework.Input;


namespace Armada.Network
{
    /// <summary>
    /// Delegate for when player input is received, which specifies
    /// the type of input (mouse/keyboard or gamepad) to determine
    /// which input vector to use.
    /// </summary>
    /// <param name="identity"></param>
    /// <param name="playerIndex"></param>
    /// <param name="input"></param>
    /// <param name="hash"></param>
    public delegate void InputReceivedHandler(
        PlayerId identity, int playerIndex, FrameEvent.FrameEventInput input, int hash
    );
}
