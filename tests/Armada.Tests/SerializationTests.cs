/*
 * Checks XML round-trips of game data types through XmlSerializer: a dictionary keyed by int, key
 * bindings with one key changed, and a unit preference's counter set and table. It also checks how
 * RGBAColor reads colour strings of six and eight hex digits.
 */
using System.IO;
using System.Xml.Serialization;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Armada.Tests
{
    public class SerializationTests
    {
        /// <summary>
        /// Serializes to a string and reads it into a new object, so every check compares a fresh
        /// instance with the original. XmlSerializer needs T to be public and to have a public
        /// parameterless constructor.
        /// </summary>
        private static T RoundTrip<T>(T value)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            StringWriter text = new StringWriter();
            serializer.Serialize(text, value);
            return (T)serializer.Deserialize(new StringReader(text.ToString()));
        }

        [Fact]
        public void DictionaryKeepsKeysAndValues()
        {
            SerializableDictionary<int, FInt> scores = new SerializableDictionary<int, FInt>();
            // 1.5 is converted implicitly from double to FInt.
            scores[3] = 1.5;
            // The negative key checks that the sign survives the serialized key.
            scores[-7] = FInt.Create(1);

            SerializableDictionary<int, FInt> read = RoundTrip(scores);

            Assert.Equal(2, read.Count);
            Assert.Equal(scores[3], read[3]);
            Assert.Equal(scores[-7], read[-7]);
        }

        [Fact]
        public void BindingsKeepARebindingAndTheDefaults()
        {
            Bindings bindings = new Bindings();
            // Only one key is rebound; the gamepad and mouse checks confirm the untouched defaults
            // come back too.
            bindings.Keyboard[Bindings.GameActions.MoveUp] = Keys.I;

            Bindings read = RoundTrip(bindings);

            Assert.Equal(Keys.I, read.Keyboard[Bindings.GameActions.MoveUp]);
            Assert.Equal(bindings.Gamepad.Count, read.Gamepad.Count);
            Assert.Equal(bindings.Mouse[Bindings.GameActions.RallyGroup1], read.Mouse[Bindings.GameActions.RallyGroup1]);
        }

        [Fact]
        public void UnitPreferenceKeepsItsCountersAsText()
        {
            UnitPreference preference = new UnitPreference { Name = "tank", OffenseValue = 3 };
            preference.CounterClasses.Add(UnitPreference.CounterClass.Sniper);
            preference.Counters[UnitPreference.CounterClass.Crowd] = 2.25;

            UnitPreference read = RoundTrip(preference);

            Assert.Equal("tank", read.Name);
            Assert.Equal(UnitPreference.CounterClass.Sniper, Assert.Single(read.CounterClasses));
            Assert.Equal(2.25, read.Counters[UnitPreference.CounterClass.Crowd].ToDouble());
            // Equal hashes show the restored counter set holds the same data as the original.
            Assert.Equal(preference.CounterClasses.GetDataHash(), read.CounterClasses.GetDataHash());
        }

        /// <summary>
        /// A data file's colour text: six hex digits are red, green and blue at full alpha, and
        /// eight carry the alpha last, as the shipped records write them.
        /// </summary>
        [Fact]
        public void ColourTextReadsSixHexDigitsOpaqueAndEightWithAlphaLast()
        {
            Assert.Equal(new Color(255, 0, 0, 255), new RGBAColor { ColorString = "#FF0000" }.Get());
            Assert.Equal(new Color(128, 128, 128, 255), new RGBAColor { ColorString = "#808080FF" }.Get());
        }
    }
}
