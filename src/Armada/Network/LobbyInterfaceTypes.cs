/*
 * Distinguishes lobby interface kinds; Null is -1, below Local at 0 and Online at 1.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Armada.Graphics;
using Armada.SessionUtil;
using ArmadaData;

namespace Armada.Network
{
    public enum LobbyInterfaceTypes
    {
        Null = -1,
        Local = 0,
        Online
    }
}
