/*
 * Wraps an XNA Color and optionally keeps the text it was parsed from. XmlSerializer fills
 * ColorString from the element text, and the setter immediately parses that text through
 * ColorConverter. ColorConverter accepts two kinds of input. The first is hex with a "#" and/or
 * "0x" prefix. The second is one, three or four integers separated by the culture's list
 * separator, and packs the result as red, green, blue, alpha from the high byte down.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace ArmadaData
{
    public class RGBAColor : IDataHash
    {
        private Color _color;
        private string _colorString;
        /// <summary>
        /// Declared as ColorConverter rather than TypeConverter, so calls bind to the
        /// ConvertFromString defined below, which hides the base method of the same signature.
        /// </summary>
        private static ColorConverter converter = new ColorConverter();

        /// <summary>
        /// Interpolates with Color.Lerp, so t=0 gives a and t=1 gives b. The result has no
        /// ColorString.
        /// </summary>
        public static RGBAColor Lerp(RGBAColor a, RGBAColor b, float t)
        {
            return new RGBAColor(Color.Lerp(a.Get(), b.Get(), t));
        }

        /// <summary>
        /// Leaves _color as the default Color value with all components zero until ColorString is
        /// set.
        /// </summary>
        public RGBAColor()
        {
        }

        public RGBAColor(Color color)
        {
            _color = color;
        }

        public Color Get()
        {
            return _color;
        }

        [XmlText]
        public string ColorString
        {
            get { return _colorString; }
            set
            {
                _colorString = value;
                // With the invariant culture the list separator is ",", so "255,128,0" parses to
                // red 255, green 128, blue 0 and alpha 255.
                _color = (Color) (converter.ConvertFromString(null, CultureInfo.InvariantCulture, _colorString));
            }
        }

        public int GetDataHash()
        {
            // The hash comes from the stored text, not the color, so two strings that parse to the
            // same color hash differently.
            return DataHashUtils.GetDataHash(_colorString, true);
        }
    }

    class ColorConverter : TypeConverter
    {
        public object ConvertFromString(ITypeDescriptorContext context, CultureInfo culture, string s)
        {
            // A null culture falls back to the invariant culture, so the separator used is ",".
            if (culture == null)
            {
                culture = CultureInfo.InvariantCulture;
            }
            s = s.Trim();
            if (s.Length == 0)
            {
                // Whitespace-only input becomes opaque black rather than an error.
                return Color.Black;
            }
            string listSeparator = culture.TextInfo.ListSeparator;
            // HotPink marks that the hex branch produced nothing, so the list parse below runs.
            Color result = Color.HotPink;
            // Text containing the separator skips hex parsing entirely and goes straight to the
            // list parse.
            if (s.IndexOf(listSeparator) == -1)
            {
                bool hasHash = s[0] == '#';
                int hexStart = hasHash ? 1 : 0;
                bool hasHexPrefix = false;
                if (s.Length > hexStart + 1 && s[hexStart] == '0')
                {
                    hasHexPrefix = (s[hexStart + 1] == 'x' || s[hexStart + 1] == 'X');
                    if (hasHexPrefix)
                    {
                        hexStart += 2;
                    }
                }
                if (hasHash || hasHexPrefix)
                {
                    s = s.Substring(hexStart);
                    int value;
                    try
                    {
                        // An eight-digit value such as "#FF000080" parses to a negative int, which
                        // is still valid. It falls through both branches below and yields red 255
                        // and alpha 128.
                        value = int.Parse(s, NumberStyles.HexNumber);
                    }
                    catch (Exception innerException)
                    {
                        string message = string.Format("Invalid Int32 value '{0}'.", s);
                        // Wraps the parse failure, keeping the original exception as the inner
                        // exception.
                        throw new Exception(message, innerException);
                    }
                    // Hex shorter than 6 digits is masked to 24 bits. Six digits are red, green
                    // and blue and get alpha 0xFF as the low byte. For example, "#FF0000" becomes
                    // 0xFF0000FF.
                    if (s.Length < 6 || (s.Length == 6 && hasHash && hasHexPrefix))
                    {
                        value &= 16777215;
                    }
                    else if (s.Length == 6)
                    {
                        value = value << 8 | 255;
                    }
                    result = FromArgb(value);
                }
            }
            if (result == Color.HotPink)
            {
                Int32Converter int32Converter = new Int32Converter();
                // A value with no separator and no prefix, such as "255", gives one part.
                // FromArgb(255) reads that as red 0, green 0, blue 0 and alpha 255.
                string[] parts = s.Split(listSeparator.ToCharArray());
                int[] values = new int[parts.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = (int)int32Converter.ConvertFrom(context, culture, parts[i]);
                }
                switch (parts.Length)
                {
                    case 1:
                        result = FromArgb(values[0]);
                        break;
                    case 3:
                        result = FromArgb(values[0], values[1], values[2]);
                        break;
                    case 4:
                        result = FromArgb(values[0], values[1], values[2], values[3]);
                        break;
                    default:
                        // Two parts, or more than four, are rejected.
                        throw new ArgumentException(s + " is not a valid color value.");
                }
            }
            return result;
        }

        public static Color FromArgb(int red, int green, int blue, int alpha)
        {
            return new Color(red, green, blue, alpha);
        }

        public static Color FromArgb(int argb)
        {
            // Despite the name, this reads red from the top byte and alpha from the low byte. The
            // & 255 after each shift discards sign extension when the top bit is set, so
            // 0xFF0000FF still yields red 255.
            return FromArgb(argb >> 24 & 255, argb >> 16 & 255, argb >> 8 & 255, argb & 255);
        }

        public static Color FromArgb(int red, int green, int blue)
        {
            return FromArgb(red, green, blue, 255);
        }
    }
}
