/*
 * Small string helpers: a ToString that passes null through, and a way to show an empty string as
 * two quote characters.
 */
using Microsoft.Xna.Framework;

namespace ArmadaData.Core
{
    public static class Extensions
    {
        public static string NullOrToString<T>(this T obj)
            where T : class
        {
            return obj == null ? null : obj.ToString();
        }
        
        public static string QuoteIfEmpty(this string str)
        {
            return str == "" ? "\"\"" : str;
        }
    }
}
