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
            Assert.Equal(Localization.DefaultLanguage, Localization.SanitizeLanguageStringFromPlatform(" "));
            Assert.Equal("german", Localization.SanitizeLanguageStringFromPlatform(" German "));
        }

        /// <summary>
        /// A key with no text still shows what its caller computed: the key followed by its
        /// arguments, as the results banner names the winner.
        /// </summary>
        [Fact]
        public void FormatWithoutTextShowsTheKeyAndItsArguments()
        {
            Assert.Equal("GR_PlayerWins Faction_Commonfolk_Name", Localization.Format(LocString.GR_PlayerWins, "Faction_Commonfolk_Name"));
            Assert.Equal("MM_MatchStats_MapSeed 42", Localization.Format("MM_MatchStats_MapSeed", 42));
        }
    }
}
