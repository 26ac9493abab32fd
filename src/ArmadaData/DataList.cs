using System.Collections.Generic;

namespace ArmadaData
{
    /// <summary>
    /// A list that data classes hold and XML reads like any List; it is IDataHash so that
    /// DataHashUtils hashes its elements in order.
    /// </summary>
    public class DataList<T> : List<T>, IDataHash
    {
        public int GetDataHash()
        {
            // The same FNV-1a steps DataHashUtils uses, one step per element.
            int hash = unchecked((int)2166136261);
            foreach (T item in this)
            {
                hash = unchecked((hash ^ DataHashUtils.GetDataHash(item)) * 16777619);
            }
            return hash;
        }
    }
}
