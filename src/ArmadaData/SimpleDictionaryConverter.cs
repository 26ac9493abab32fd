using System;
using System.Globalization;

namespace ArmadaData
{
    /// <summary>
    /// Turns the keys or values of a SerializableDictionarySimple into text and back. The base
    /// class handles the types Convert knows (numbers, bool, string); subclasses handle the rest.
    /// </summary>
    public class SimpleDictionaryConverter<T>
    {
        public virtual T ConvertFromString(string src)
        {
            return (T)Convert.ChangeType(src, typeof(T), CultureInfo.InvariantCulture);
        }

        public virtual string ConvertToString(T value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Enum values by name; the names match case-insensitively.
    /// </summary>
    public class EnumConverter<T> : SimpleDictionaryConverter<T> where T : struct
    {
        public override T ConvertFromString(string src)
        {
            return (T)Enum.Parse(typeof(T), src, true);
        }
    }

    /// <summary>
    /// Text as it is.
    /// </summary>
    public class StringConverter : SimpleDictionaryConverter<string>
    {
        public override string ConvertFromString(string src)
        {
            return src;
        }

        public override string ConvertToString(string value)
        {
            return value;
        }
    }
}
