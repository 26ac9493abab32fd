/*
 * Parses a string into a member of an enum type by matching member names without regard to case,
 * and returns the given default when nothing matches.
 */
using System;
using System.Globalization;

namespace ArmadaData.Core
{
    public class EnumUtils
    {
        public static T ParseEnum<T>(string value, T defaultValue)
        where T : struct, IConvertible
        {
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("T must be an enumerated type");
            }

            if (string.IsNullOrEmpty(value))
                return defaultValue;

            foreach (T item in Enum.GetValues(typeof(T)))
            {
                // The input is trimmed, and both sides are lowercased with the invariant culture,
                // so " ffa_2p " would match FFA_2P. Numeric strings are never parsed as values.
                if (item.ToString(CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture).Equals(value.Trim().ToLower(CultureInfo.InvariantCulture))) return item;
            }
            return defaultValue;
        }
    }
}
