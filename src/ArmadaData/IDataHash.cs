namespace ArmadaData
{
    /// <summary>
    /// Interface for data types that must be hashed consistently.
    /// </summary>
    public interface IDataHash
    {
        /// <summary>
        /// The result must be the same for equal data, no matter which instance computes it.
        /// </summary>
        int GetDataHash();
    }
}
