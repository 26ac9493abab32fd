using Microsoft.Xna.Framework;
using System.Xml.Serialization;

namespace ArmadaData
{
    /// <summary>
    /// Keyframes over a lifetime: each key holds a Time (a fraction of the lifetime, 0 to 1), a
    /// colour and a scale, and a moment between two keys blends them.
    /// </summary>
    public class KeyList : IDataHash
    {
        public class Key
        {
            [XmlAttribute]
            public float Time;
            [XmlAttribute]
            public float Scale = 1f;
            /// <summary>
            /// Missing means white.
            /// </summary>
            public RGBAColor Color;
        }

        [XmlElement("Key")]
        public DataList<Key> Keys = new DataList<Key>();

        /// <summary>
        /// Orders the keys by time and gives a key list with none a single white, full-size key.
        /// </summary>
        public void LoadContent()
        {
            if (Keys.Count == 0)
            {
                Keys.Add(new Key());
            }
            Keys.Sort((a, b) => a.Time.CompareTo(b.Time));
        }

        /// <summary>
        /// The keys on either side of time; before the first key or after the last, both are that
        /// key.
        /// </summary>
        public void Get(float time, float lifetime, out Key first, out Key second)
        {
            float t = Fraction(time, lifetime);
            first = Keys[0];
            second = Keys[0];
            for (int i = 0; i < Keys.Count; i++)
            {
                if (Keys[i].Time <= t)
                {
                    first = Keys[i];
                    second = i + 1 < Keys.Count ? Keys[i + 1] : Keys[i];
                }
            }
        }

        public static float GetScale(float time, float lifetime, Key first, Key second)
        {
            return MathHelper.Lerp(first.Scale, second.Scale, Blend(time, lifetime, first, second));
        }

        public static Color GetColor(float time, float lifetime, Key first, Key second)
        {
            return Microsoft.Xna.Framework.Color.Lerp(ColorOf(first), ColorOf(second), Blend(time, lifetime, first, second));
        }

        public int GetDataHash()
        {
            return Keys.GetDataHash();
        }

        private static Color ColorOf(Key key)
        {
            return key.Color == null ? Microsoft.Xna.Framework.Color.White : key.Color.Get();
        }

        private static float Fraction(float time, float lifetime)
        {
            return lifetime > 0f ? MathHelper.Clamp(time / lifetime, 0f, 1f) : 1f;
        }

        /// <summary>
        /// How far time has gone from the first key toward the second, 0 to 1.
        /// </summary>
        private static float Blend(float time, float lifetime, Key first, Key second)
        {
            float span = second.Time - first.Time;
            return span > 0f ? MathHelper.Clamp((Fraction(time, lifetime) - first.Time) / span, 0f, 1f) : 0f;
        }
    }
}
