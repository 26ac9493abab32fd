/*
 * String helpers: NullOrToString returns null for a null object instead of calling ToString, and
 * QuoteIfEmpty turns "" into two quote characters.
 */
using Microsoft.Xna.Framework;

namespace ArmadaData.Core
{
    public static class Extensions
    {
        public static string NullOrToString<T>(this T obj) where T : class
        {
            return (obj == null) ? null : obj.ToString();
        }

        public static string QuoteIfEmpty(this string str)
        {
            return (str == "") ? "\"\"" : str;

        }

    }
}
