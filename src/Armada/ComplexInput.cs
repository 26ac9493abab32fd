using ArmadaData;

namespace Armada
{
    /// <summary>
    /// One player's input for a frame together with the simulation hash it was sent with.
    /// </summary>
    public class ComplexInput
    {
        public Input Input;
        public int Hash;
        public sbyte PlayerIndex;
    }
}
