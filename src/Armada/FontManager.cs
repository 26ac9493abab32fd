/*
 * Loads every SpriteFont the game uses into one static array indexed by the GameFont enum and
 * hands them out by that enum. LoadContent picks the language's font folder under the content
 * root, falling back to the default language's folder when it does not exist, then fills each
 * slot. Six extra slots hold English copies of certain fonts for numbers and some titles. GetFont
 * only reads the array, so LoadContent must run first; calling LoadContent again replaces every
 * slot.
 */
using System;
using System.IO;

using ArmadaData;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Armada
{
    public class FontManager
    {
        #region Enums

        /// <summary>
        /// Each value below NUM_FONTS is an index into the font array, and NUM_FONTS is its length.
        /// A new font must be added before NUM_FONTS and loaded in LoadContent, or GetFont returns
        /// null for it.
        /// </summary>
        public enum GameFont
        {
            eTinyFont,
            eConsoleFont,
            eTraitFont,
            eNumberFoodFont,
            eNumberLevelFont,
            eNumberFarmFont,
            eNumberUnitCostFont,
            eNumberObserverFood,
            eNumberSplitScreenFood,
            eHudTitleFont,
            eHudChatFont,
            eCardTitleFont,
            eStarvationRetreatFont,
            eStarvationRetreatSubtitleFont,
            eMainMenuLargeButtonFont,
            eMainMenuSmallButtonFont,
            eEditorWorldTextFont,

            SnowstormBlack50,
            SnowstormBold26,
            SnowstormBold28,
            SnowstormBold33,
            SnowstormBold34,
            SnowstormBold38,
            SnowstormBold40,
            SnowstormBold50,
            SnowstormBold70,
            SnowstormBold90,
            SnowstormRegular20,
            SnowstormRegular22,
            SnowstormRegular24,
            SnowstormRegular26,
            SnowstormRegular28,
            SnowstormRegular30,
            SnowstormRegular32,

            /// <summary>
            /// These seven follow the Snowstorm group: eLargeFont plus six slots that LoadContent
            /// fills from the English folder whatever the language.
            /// </summary>
            eLargeFont,
            eNumberUnitCostFont_EnglishNumericalUseOnly,
            eTraitFont_EnglishNumericalUseOnly,
            SnowstormRegular26_EnglishNumericalUseOnly,
            eStarvationRetreatFont_English,
            eMainMenuLargeButtonFont_English,
            eMainMenuSmallButtonFont_English,

            /// <summary>
            /// Count of the values above, not a font; passing it to GetFont indexes one past the
            /// end.
            /// </summary>
            NUM_FONTS
        }

        #endregion

        #region Data

        /// <summary>
        /// One slot per GameFont value; entries stay null until LoadContent runs.
        /// </summary>
        static SpriteFont[] _fonts = new SpriteFont[(int)GameFont.NUM_FONTS];

        #endregion

        public static void LoadContent( ContentManager content, string language )
        {
            // Example: language "french" looks for CONTENT_ROOT/fonts/french. If that directory is
            // missing, every language-dependent font comes from fonts plus
            // Localization.DefaultLanguage instead. Only the directory is checked, not each font
            // file inside it.
            var languageFontsPath = Path.Combine( "fonts", language );
            // Only the existence check adds CONTENT_ROOT; the relative languageFontsPath is what
            // Filesystem.LoadContent receives below.
            if ( !Directory.Exists( Path.Combine( Filesystem.CONTENT_ROOT, languageFontsPath ) ) )
            {
                languageFontsPath = Path.Combine( "fonts", Localization.DefaultLanguage );
            }

            // Each assignment writes its own slot, so their order does not matter, but every asset
            // named here must exist in the chosen language folder.
            _fonts[(int)GameFont.eTinyFont] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "tinyfont" ) );
            _fonts[(int)GameFont.eConsoleFont] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "consolefont" ) );
            _fonts[(int)GameFont.eTraitFont] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "traitfont" ) );
            // eLargeFont is loaded from the same asset name as eHudChatFont.
            _fonts[(int)GameFont.eLargeFont] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "hudchatfont" ) );
            _fonts[(int)GameFont.eNumberFoodFont] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "numberfoodfont" ) );
            _fonts[(int)GameFont.eNumberLevelFont] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "numberlevelfont" ) );
            _fonts[(int)GameFont.eNumberFarmFont] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "numberfarmfont" ) );
            _fonts[(int)GameFont.eNumberUnitCostFont] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "numberunitcostfont" ) );
            _fonts[(int)GameFont.eNumberObserverFood] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "numberobserverfoodfont" ) );
            _fonts[(int)GameFont.eNumberSplitScreenFood] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "numbersplitscreenfood" ) );
            _fonts[(int)GameFont.eHudChatFont] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "hudchatfont" ) );
            // eHudTitleFont is loaded from the hudchattitle asset.
            _fonts[(int)GameFont.eHudTitleFont] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "hudchattitle" ) );
            _fonts[(int)GameFont.eCardTitleFont] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "cardtitlefont" ) );
            _fonts[(int)GameFont.eStarvationRetreatFont] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "starvationretreatfont" ) );
            _fonts[(int)GameFont.eStarvationRetreatSubtitleFont] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "starvationretreatsubtitle" ) );
            _fonts[(int)GameFont.eMainMenuLargeButtonFont] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "mainmenulargebuttonfont" ) );
            _fonts[(int)GameFont.eMainMenuSmallButtonFont] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "mainmenusmallbuttonfont" ) );

            // For the Snowstorm group, the number in each enum name matches the number in its
            // asset name.
            _fonts[(int)GameFont.SnowstormBlack50] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "snowstormblack50" ) );
            _fonts[(int)GameFont.SnowstormBold26] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "snowstormbold26" ) );
            _fonts[(int)GameFont.SnowstormBold28] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "snowstormbold28" ) );
            _fonts[(int)GameFont.SnowstormBold33] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "snowstormbold33" ) );
            _fonts[(int)GameFont.SnowstormBold34] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "snowstormbold34" ) );
            _fonts[(int)GameFont.SnowstormBold38] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "snowstormbold38" ) );
            _fonts[(int)GameFont.SnowstormBold40] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "snowstormbold40" ) );
            _fonts[(int)GameFont.SnowstormBold50] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "snowstormbold50" ) );
            _fonts[(int)GameFont.SnowstormBold70] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "snowstormbold70" ) );
            _fonts[(int)GameFont.SnowstormBold90] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "snowstormbold90" ) );
            // The regular Snowstorm sizes use asset names without the word regular.
            _fonts[(int)GameFont.SnowstormRegular20] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "snowstorm20" ) );
            _fonts[(int)GameFont.SnowstormRegular22] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "snowstorm22" ) );
            _fonts[(int)GameFont.SnowstormRegular24] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "snowstorm24" ) );
            _fonts[(int)GameFont.SnowstormRegular26] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "snowstorm26" ) );
            _fonts[(int)GameFont.SnowstormRegular28] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "snowstorm28" ) );
            _fonts[(int)GameFont.SnowstormRegular30] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "snowstorm30" ) );
            _fonts[(int)GameFont.SnowstormRegular32] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "snowstorm32" ) );

            _fonts[(int)GameFont.eEditorWorldTextFont] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( languageFontsPath, "editorworldfont" ) );

            //Since the numbers are all that matters, we always have English direct as a fallback
            if ( language.Equals( "english" ) )
            {
                // The test uses the requested language, not the folder chosen above, and string
                // Equals is case-sensitive, so only exactly "english" reuses the fonts just
                // loaded. These slots then hold the same SpriteFont objects as their base fonts.
                _fonts[(int)GameFont.eNumberUnitCostFont_EnglishNumericalUseOnly] = _fonts[(int)GameFont.eNumberUnitCostFont];
                _fonts[(int)GameFont.SnowstormRegular26_EnglishNumericalUseOnly] = _fonts[(int)GameFont.SnowstormRegular26];
                _fonts[(int)GameFont.eTraitFont_EnglishNumericalUseOnly] = _fonts[(int)GameFont.eTraitFont];
                _fonts[(int)GameFont.eStarvationRetreatFont_English] = _fonts[(int)GameFont.eStarvationRetreatFont];
                _fonts[(int)GameFont.eMainMenuLargeButtonFont_English] = _fonts[(int)GameFont.eMainMenuLargeButtonFont];
                _fonts[(int)GameFont.eMainMenuSmallButtonFont_English] = _fonts[(int)GameFont.eMainMenuSmallButtonFont];
            }
            else
            {
                // Any other language, including one that fell back to the default folder, loads
                // these six fonts straight from fonts/english as separate SpriteFont objects.
                _fonts[(int)GameFont.eNumberUnitCostFont_EnglishNumericalUseOnly] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( "fonts", "english", "numberunitcostfont" ) );
                _fonts[(int)GameFont.SnowstormRegular26_EnglishNumericalUseOnly] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( "fonts", "english", "snowstorm26" ) );
                _fonts[(int)GameFont.eTraitFont_EnglishNumericalUseOnly] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( "fonts", "english", "traitfont" ) );
                _fonts[(int)GameFont.eStarvationRetreatFont_English] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( "fonts", "english", "starvationretreatfont" ) );
                _fonts[(int)GameFont.eMainMenuLargeButtonFont_English] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( "fonts", "english", "mainmenulargebuttonfont" ) );
                _fonts[(int)GameFont.eMainMenuSmallButtonFont_English] = Filesystem.LoadContent<SpriteFont>( content, Path.Combine( "fonts", "english", "mainmenusmallbuttonfont" ) );
            }


        }

        /// <summary>
        /// Plain array lookup: it returns null before LoadContent, and a value outside 0 to
        /// NUM_FONTS - 1 throws IndexOutOfRangeException.
        /// </summary>
        public static SpriteFont GetFont( GameFont font )
        {
            return _fonts[(int)font];
        }

        public static void FlushCharacterSets()
        {
        }
    }
}
