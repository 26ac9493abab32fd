/*
 * Names three log levels, numbered from ERROR at 0 to INFO at 2.
 */
using System.IO;
using Armada.Graphics;
using Microsoft.Xna.Framework;

namespace Armada.Core
{
    public enum Log_Type
    {
        ERROR = 0,
        WARNING,
        INFO
    };
}
