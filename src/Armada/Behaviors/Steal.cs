/*
 * Steal adds nothing to Attack; all targeting and weapon use are inherited.
 */
using ArmadaData;

namespace Armada.Behaviors
{
    public class Steal : Attack
    { }
}
