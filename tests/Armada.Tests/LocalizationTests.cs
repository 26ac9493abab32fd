using ArmadaData;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Armada.Tests
{
    public class LocalizationTests
    {
        [Fact]
        public void KeysWithoutTextReadAsTheirNames()
        {
            Assert.Equal("LOAD_Loading", Localization.Get(LocString.LOAD_Loading));
            Assert.Equal("Keys_Space", Localization.Get(Keys.Space));
            Assert.Equal("any_key", Localization.Get("any_key"));
            Assert.Equal(Localization.MISSING_STRING, Localization.Get(LocString.LOAD_Loading, "fmod"));
            Assert.Equal("1 of 2", Localization.Format("{0} of {1}", 1, 2));
            Assert.Equal(Localization.DefaultLanguage, Localization.SanitizeLanguageStringFromPlatform(" "));
            Assert.Equal("german", Localization.SanitizeLanguageStringFromPlatform(" German "));
        }
    }
}
