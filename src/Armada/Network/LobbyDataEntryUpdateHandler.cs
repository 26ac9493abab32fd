/*
 * Callback signature that receives one lobby data entry: a hash key and its string value.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;


namespace Armada.Network
{
    public delegate void LobbyDataEntryUpdateHandler(KeyValuePair<LobbyHashKeys, string> args);
}
