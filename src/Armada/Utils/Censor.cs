namespace Armada.Utils
{
    /// <summary>
    /// The platform managers hold a field of this type but never call it, so it has no members.
    /// </summary>
    public class Censor
    {
    }
}
