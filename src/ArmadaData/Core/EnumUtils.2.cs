/*
 * Parses a string into a member of enum type T by comparing its trimmed, lower-cased text with
 * each member's lower-cased invariant name. A T that is not an enum throws, and null, empty or
 * unmatched input returns the given default.
 */
using System;
using System.Globalization;

namespace ArmadaData.Core
{
    public class EnumUtils
    {
        public static T ParseEnum<T>(string value, T defaultValue) where T : struct, IConvertible
        {
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("T must be an enumerated type");
            }

            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            foreach (T enumValue in Enum.GetValues(typeof(T)))
            {
                if (enumValue.ToString(CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture).Equals(value.Trim().ToLower(CultureInfo.InvariantCulture)))
                {
                    return enumValue;
                }
            }

            return defaultValue;
        }

    }
}
