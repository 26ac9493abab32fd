/*
 * Builds and plays a full-screen credits sequence as a stack of panes that fade and bounce in one
 * after another, hold, then slide up and out. Layout, called from the constructor, creates every
 * pane in advance: AddNewScreen opens a pane and a fresh BoxGroup, the Add* helpers append labels
 * to that group, and Finish centers it. Show sets the menu background and calls StartCredits,
 * which schedules every pane's tweens at once with staggered delays. A side portrait swaps between
 * panes, and optional per-pane scenes change the shell background as each pane begins. Dismissing
 * the popup restores the home scene, the commander portrait and the main-menu music.
 */
namespace Armada
{
    using Glide;
    using System;
    using ArmadaData;
    using ArmadaData.Entities;
    using NuclearWinter.UI;
    using System.Collections.Generic;
    using Microsoft.Xna.Framework.Input;
    using Armada.Scripts.MenuBackground;
    using Armada.GUI;

    public class ScreenCredits : FullscreenPopup<ArmadaMenuManager>
    {
        /// <summary>
        /// Horizontal position of every pane; it is passed both at creation and in every animation,
        /// so panes only ever move vertically.
        /// </summary>
        const int X_OFFSET = -300;

        /// <summary>
        /// Data for one pane: an optional background scene, an optional side portrait and how long
        /// it stays fully visible.
        /// </summary>
        class CreditsScreen : AnimatedGroup
        {
            /// <summary>
            /// Hold used by any pane that does not set its own; many panes express their hold as a
            /// multiple of this value.
            /// </summary>
            public const float DEFAULT_HOLD_TIME = 2.425f;

            /// <summary>
            /// Null means the pane leaves the current background scene alone when it appears.
            /// </summary>
            public Scene? Scene;
            /// <summary>
            /// Null means the portrait of the previous pane is left on screen.
            /// </summary>
            public DataTexture Portrait;
            public float HoldTime = DEFAULT_HOLD_TIME;

            public CreditsScreen(Screen screen) : base(screen)
            {
            }
        }

        /// <summary>
        /// Side portrait shared by all panes; ShowPortrait and HidePortrait slide it between its
        /// resting spot and an offset one content width away.
        /// </summary>
        AnimatedImage _characterPortrait;
        /// <summary>
        /// Panes in playback order; StartCredits walks this list by index, so the order of
        /// AddNewScreen calls is the order the credits play.
        /// </summary>
        List<CreditsScreen> _creditPanes = new List<CreditsScreen>();
        /// <summary>
        /// Group that the Add* helpers write into; it always belongs to the pane most recently
        /// opened by AddNewScreen.
        /// </summary>
        BoxGroup _lastBoxGroup;
        /// <summary>
        /// Guards the portrait so ShowPortrait does nothing while one is already visible and
        /// HidePortrait does nothing when none is.
        /// </summary>
        bool _portraitShown;
        /// <summary>
        /// True when shown at the end of a singleplayer run; it changes the button hint, the hide
        /// fade and whether OnCovered leaves the game state.
        /// </summary>
        bool _returnToMenuAtEnd;
        /// <summary>
        /// Optional callback fired whenever a pane that carries a scene begins to animate in.
        /// </summary>
        System.Action _onSceneChange;

        /// <summary>
        /// Builds every pane immediately, starts the credits music and adds a single hint button
        /// that dismisses the popup.
        /// </summary>
        public ScreenCredits(ArmadaMenuManager _manager, bool isEndOfSingleplayer, System.Action onSceneChange = null) : base(_manager, PaneStyle.None)
        {
            Layout();

            _returnToMenuAtEnd = isEndOfSingleplayer;

            _onSceneChange = onSceneChange;

            Singleton<MusicManager>.Use.PlayCredits();

            // Outside the singleplayer ending the hint is a B "back" button; at the ending it is
            // an A "continue" button, but both simply call Dismiss.
            if (!_returnToMenuAtEnd)
            {
                AddButtonHint(new ButtonHint(Screen, Buttons.B, ArmadaData.Localization.Get(LocString.MM_Back),
                GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back,
                (btn, gp) => { Dismiss(); }),
                Anchor.Start, null, Orientation.Horizontal, 20);
            }
            else
            {
                AddButtonHint(new ButtonHint(Screen, Buttons.A, ArmadaData.Localization.Get(LocString.CONTINUE),
                GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Minor,
                (btn, gp) => { Dismiss(); }),
                Anchor.Start, null, Orientation.Horizontal, 20);
            }
        }

        /// <summary>
        /// Each braced block opens a pane, fills it and calls Finish; AddNewScreen must come first
        /// because the Add* helpers write into the group it creates, and Finish must come last
        /// because it sizes that group from its content.
        /// </summary>
        protected override void Layout()
        {
            // Starts on the player's active faction; StartCredits later swaps in each pane's own
            // portrait.
            _characterPortrait = new AnimatedImage(Screen, DataSet.Active.Factions[OptionsData.Active.Player.ActiveFaction].MenuPortrait);
            // Placed at the hidden offset of one content width, matching where ShowPortrait starts
            // its slide from.
            _characterPortrait.AnchoredRect = AnchoredRect.CreateBottomRightAnchored(-_characterPortrait.ContentWidth, 0, _characterPortrait.ContentWidth, _characterPortrait.Texture.Height);
            AddChild(_characterPortrait);
            
            {
                // Opening pane: sets a scene so the background changes as the credits begin, and
                // recolors its two labels through the returned references.
                var screen = AddNewScreen();
                screen.Portrait = DataSet.Active.Factions[0].MenuPortrait;
                screen.Scene = Scene.Farmland;
                Label header = AddSubheader("Tooth And Tail", true);
                // Overrides the subheader's default color; both Color and BaseColor are set so the
                // label keeps the color it rests at.
                header.Color = header.BaseColor = GUIManager.MenuTextColor;
                Label label = AddHeader("A Norlatia Games Production", true);
                label.Color = label.BaseColor = GUIManager.CalloutTextColor;
                Finish();
            }

            {
                var screen = AddNewScreen();
                screen.Portrait = DataSet.Active.Factions[1].MenuPortrait;
                AddSubheader("Rowan Pell", true);
                Finish();
            }
            {
                var screen = AddNewScreen();
                screen.Portrait = DataSet.Active.Factions[3].MenuPortrait;
                AddSubheader("Tobin Marsh", true);
                Finish();
            }
            {
                var screen = AddNewScreen();
                screen.Portrait = DataSet.Active.Factions[2].MenuPortrait;
                AddSubheader("Quentin Vass", true);
                Finish();
            }

            {
                var screen = AddNewScreen();
                // Portraits after the faction panes come from structure data looked up by key
                // instead of faction index.
                screen.Portrait = StructureData.GetData("warren_owl").Portrait;
                screen.Scene = Scene.UnitSelection;
                // Localized headers pass false so the non-English font variant is used for
                // translated text, while proper names pass true.
                AddHeader(Localization.Get(LocString.Credits_ArtBy), false);
                AddSubheader("Elliot Brandvold", true);
                Finish();
            }

            {
                var screen = AddNewScreen();
                screen.Portrait = StructureData.GetData("warren_fox").Portrait;
                AddHeader(Localization.Get(LocString.Credits_And), false);
                AddSubheader("Felix Ordway", true);
                Finish();
            }

            {
                var screen = AddNewScreen();
                screen.Portrait = StructureData.GetData("warren_badger").Portrait;
                AddHeader(Localization.Get(LocString.Credits_AudioBy), false);
                AddSubheader("Bright Signal Sound", true);
                Finish();
            }
            
            {
                var screen = AddNewScreen();
                screen.Portrait = StructureData.GetData("warren_badger").Portrait;
                // Explicitly equal to DEFAULT_HOLD_TIME, so this pane behaves the same as those
                // that leave HoldTime unset.
                screen.HoldTime = 2.425f;
                AddSubheader("Owen Castell", true);
                AddSubheader("Miles Dravin", true);
                AddSubheader("Perry Lusk", true);
                AddSubheader("Grant Albery", true);
                Finish();
            }

            {
                var screen = AddNewScreen();
                screen.Portrait = StructureData.GetData("warren_wolf").Portrait;
                AddHeader(Localization.Get(LocString.Credits_WithMusicBy), false);
                AddSubheader("Declan Morrow", true);
                Finish();
            }

            {
                var screen = AddNewScreen();
                // Switches the background to the battle scene when this pane begins; panes without
                // a Scene leave the current background in place.
                screen.Scene = Scene.Battle;
                screen.Portrait = StructureData.GetData("warren_boar").Portrait;
                AddHeader(Localization.Get(LocString.Credits_Porting), false);
                AddSubheader("Ironleaf Studio", true);
                AddSubheader("Wade Kessler", true);
                AddSubheader("Calvin Rusk", true);
                AddHeader(Localization.Get(LocString.Credits_Crossplay), false);
                AddSubheader("Northgate Interactive", true);
                AddSubheader("Anton Belsky", true);
                Finish();
            }

            {
                var screen = AddNewScreen();
                // Slightly longer hold than the default for a pane with more lines to read.
                screen.HoldTime = 2.91f;
                screen.Portrait = StructureData.GetData("warren_ferret").Portrait;
                AddHeader(Localization.Get(LocString.Credits_Add1), false);
                AddParagraph("Reid Calloway", true);
                AddParagraph("Lukas Tessmer", true);
                // Empty paragraphs act as vertical spacers between the groups of names.
                AddParagraph("", true);
                AddHeader(Localization.Get(LocString.Credits_Add2), false);
                AddParagraph("Simon Varga", true);
                AddParagraph("", true);
                AddHeader(Localization.Get(LocString.Credits_Add3), false);
                AddParagraph("Theo Rand", true);
                Finish();
            }

            {
                var screen = AddNewScreen();
                // 1.5 times the default, giving 1.5 × 2.425 = 3.6375.
                screen.HoldTime = 1.5f * 2.425f;
                // Same portrait as the previous pane, so no hide and show happens between these
                // two.
                screen.Portrait = StructureData.GetData("warren_ferret").Portrait;
                AddHeader(Localization.Get(LocString.Credits_Add4), false);
                AddParagraph("Leila Haddar", true);
                AddParagraph("Dalton Price", true);
                AddParagraph("Casey Lorne", true);
                AddParagraph("Nora Brandvold", true);
                AddParagraph("", true);
                AddHeader(Localization.Get(LocString.Credits_Add5), false);
                AddParagraph("Victor \"Drift\" Tan", true);
                AddParagraph("Ian Mercer", true);
                Finish();
                // Multiplier for the hold of the pane below; 2 × 2.425 gives 4.85.
                float mod = 2f;
                {
                    // Nested blocks only scope variables; each AddNewScreen still appends to the
                    // same list, so these panes play right after the outer one.
                    var screen2 = AddNewScreen();
                    screen2.Portrait = StructureData.GetData("warren_skunk").Portrait;
                    screen2.HoldTime = CreditsScreen.DEFAULT_HOLD_TIME * mod;
                    screen2.Scene = Scene.UnitSelection;
                    AddHeader(Localization.Get(LocString.Credits_Mods), false);
                    AddParagraph("Leo \"Farrow\" Farrow", true);
                    AddParagraph("Sam \"KettleKing\" Orlov", true);
                    AddParagraph("Mateo \"RiverFox\" Salas", true);
                    AddParagraph("Petru \"PT\" Andrei Lazar", true);
                    AddParagraph("Gavin \"Pietree\" Holt", true);
                    AddParagraph("Erik \"Vanquill\" Nowicki", true);
                    AddParagraph("THE Robin Ashdown AKA \"Orin Vale\"", true);
                    AddParagraph("Ivy \"Queen of Games\" Tallis", true);
                    AddParagraph("Grim \"Certainly Finest\" Marrow", true);
                    AddParagraph("Neil Wick - Barrow", true);
                    AddParagraph("Fergus \"Bravely\" Corran", true);
                    AddParagraph("Krelmoth", true);
                    AddParagraph("Martin \"Mr Stuffy Nose Guy\" Pellow", true);
                    AddParagraph("Victor \"Drift\" Tan", true);
                    AddParagraph("Henry \"HQ\" Fenwick", true);
                    AddParagraph("Oliver Stanhope", true);
                    AddParagraph("Ted \"Garlic Knots\" Brannigan", true);
                    AddParagraph("Jiho \"Bookworm\" Seong", true);
                    Finish();
                }

                {
                    var screen2 = AddNewScreen();
                    screen2.Portrait = StructureData.GetData("warren_chameleon").Portrait;
                    // Longer panes use 2 × 2.425 = 4.85 so their lists stay up long enough to
                    // read.
                    screen2.HoldTime = 2f * 2.425f;
                    AddHeader(Localization.Get(LocString.Credits_VoiceActors), false);
                    AddParagraph("Nathan Ellery", true);
                    AddParagraph("Megan Thorne", true);
                    AddParagraph("Iris Penrose", true);
                    AddParagraph("Doug Farrier", true);
                    AddParagraph("Tara Lindqvist", true);
                    AddParagraph("Paige Corwin", true);
                    AddParagraph("Lena Cho", true);
                    AddParagraph("Patrick Ames", true);
                    AddParagraph("Gordon Pryce", true);
                    AddParagraph("Ron Delacey", true);
                    AddParagraph("Helena Voss", true);
                    AddParagraph("Stuart Kemble", true);
                    AddParagraph("Owen Castell", true);
                }

                {
                    var screen2 = AddNewScreen();
                    screen2.Portrait = StructureData.GetData("warren_ferret").Portrait;
                    screen2.HoldTime = 2f * 2.425f;
                    AddHeader(Localization.Get(LocString.Credits_Musicians), false);
                    AddParagraph("Ruth Abernathy, violin", true);
                    AddParagraph("Gil Harmon, guitars", true);
                    AddParagraph("Molly Fenn, woodwinds", true);
                    AddParagraph("Threefold (Dean Carver, Mark Lytton, Ross Pembury), drunken tavern vocals", true);
                    AddParagraph("Orchestral performances by the Eastvale Philharmonic Ensemble", true);
                    AddParagraph("Conducted by Boris Malenkov", true);
                    AddParagraph("MIDI Transcription: J.T. Cooper", true);
                    AddParagraph("Orchestrations by Anne Kettering and Declan Morrow", true);
                    AddParagraph("Copyist: Paul Verano Scores", true);
                    Finish();
                }
                {
                    var screen2 = AddNewScreen();
                    screen2.Portrait = StructureData.GetData("warren_lizard").Portrait;
                    screen2.HoldTime = 2f * 2.425f;
                    // Header text written directly in the code, so it uses the English font
                    // variant.
                    AddHeader("Rowan Pell would like to thank", true);
                    AddParagraph("My goofy wife and hilarious daughter - You girls are nuts", true);
                    AddParagraph("Tobin Marsh - With reckless abandon we embraced the impossible", true);
                    AddParagraph("Milo Ezra Calloway - Forever a part of our family", true);
                    Finish();
                }

                {
                    var screen2 = AddNewScreen();
                    screen2.Portrait = StructureData.GetData("warren_mole").Portrait;
                    screen2.HoldTime = 2.425f;
                    AddHeader("Tobin Marsh would like to thank", true);
                    AddParagraph("Keira Bellamy - I love you, mai waifu.", true);
                    AddParagraph("Rowan Pell - I couldn't have done it without you.", true);
                    AddParagraph("Marcus Yee - I am but a snake in your eagle's shadow.", true);
                    AddParagraph("Colin Ashby - For being there since the beginning.", true);
                    AddParagraph("Reid Calloway - It all started with an 8 year old's drawing.", true);
                    AddParagraph("Hugo Ferris - %^$$@!", true);
                    AddParagraph("Kyle Marsh - A/A Ayce", true);
                    AddParagraph("Danny Luong - Lil' Brudder", true);
                    AddParagraph("The Moderators - Forever in your debt, my online friends. 4:19", true);
                    Finish();
                }

                {
                    var screen2 = AddNewScreen();
                    screen2.Portrait = StructureData.GetData("warren_toad").Portrait;
                    AddHeader("Quentin Vass would like to thank", true);
                    AddParagraph("My Loving Family - Thank you for always being there, I love you all", true);
                    AddParagraph("Rowan Pell - For bringing me aboard, and leading us through the storm", true);
                    AddParagraph("Tobin Marsh - For having faith in me, and your unwavering commitment to excellence", true);
                    AddParagraph("Simon Varga - For guiding me in the beginning of this journey", true);
                    AddParagraph("Ian Mercer - For breaking my code, and lifting my spirits", true);
                    AddParagraph("Brady Collins - For sending me awful penguin jokes in my time of need", true);
                    AddParagraph("VGDC @ UCSD - Follow your dreams and never give up", true);
                    AddParagraph("", true);
                    AddParagraph("And to all my friends who have supported me throughout my life, I would not be who am I without you guys <3", true);
                    screen2.HoldTime = 2.425f;
                    Finish();
                }

                {
                    // No Portrait is set here, so the portrait from the previous pane stays
                    // visible through this pane.
                    var screen2 = AddNewScreen();
                    AddHeader("Localization", true);
                    AddParagraph("Chinese Localization by Lanternway", true);
                    AddParagraph("Spanish Localization by Diego Ferrer", true);
                    AddParagraph("Italian Localization by Paolo Ventresca", true);
                    AddParagraph("Russian Localization by Misha Gromov", true);
                    AddParagraph("Polish Localization by Jakub Wrona, Piotr Sadel", true);
                    AddParagraph("German Localization by Wiesenhase, Klaus, Pink Blob,", true);
                    AddParagraph("Buddelmann, Tobias Renk, The4711XY, Matthias", true);
                    AddParagraph("Brazilian Portuguese Localization by Rafael \"Ranger\" Wolanski,", true);
                    AddParagraph("Pedro \"Pulo\" Carvalho, Thiago Nunes, Bruno Teixeira,", true);
                    AddParagraph("Marcelo Dias, Caio \"Kai\" Prado, Vortigo, Os Brincalhoes", true);
                    AddParagraph("Turkish Localization by Emre Yildiz Kaya", true);
                    AddParagraph("French Localization by Mathieu \"Preux\" Lavergne", true);
                    AddParagraph("Dutch and Esperanto Localization by Joost \"Lingvisto\" Verhaegen", true);
                    AddParagraph("Ukrainian Localization by Oksana Lysenko, Iryna Bondar, Yulia Moroz,", true);
                    AddParagraph("Halyna Shevchuk, Nadiia Kravets, Taras Shevchuk, Bohdan Melnyk,", true);
                    AddParagraph("Olena Savchuk, Svitlana Hrytsenko, Mariia Tkach, Dmytro Polishchuk", true);
                    // HoldTime may be set at any point before StartCredits runs, since it is only
                    // read there.
                    screen2.HoldTime = 2f * 2.425f;
                    Finish();
                }

                {
                    // Also without a portrait, so the same side image continues.
                    var screen2 = AddNewScreen();
                    AddParagraph("Tooth and Tail is a Norlatia Games Production", true);
                    AddParagraph("www.norlatiagames.example", true);
                    AddParagraph("", true);
                    AddParagraph("Built with MonoGame", true);
                    AddParagraph("Audio powered by FMOD Studio copyright (c) Firelight Technologies Pty, Ltd. 2004-2016", true);
                    screen2.HoldTime = 2.425f;
                    Finish();
                }

                {
                    var screen2 = AddNewScreen();
                    // Returns to a faction portrait and switches to the bunker scene for the
                    // closing panes.
                    screen2.Portrait = DataSet.Active.Factions[3].MenuPortrait;
                    // Longest hold in the sequence: 6 × 2.425 = 14.55.
                    screen2.HoldTime = 6f * 2.425f;
                    screen2.Scene = Scene.Bunker;
                    // Every line here is localized and so uses the non-English font variants.
                    AddHeader(Localization.Get(LocString.Credits_InMemoriam1), false);
                    AddHeader(Localization.Get(LocString.Credits_InMemoriam2), false);
                    AddParagraph(Localization.Get(LocString.Credits_InMemoriam3), false);
                    AddParagraph(Localization.Get(LocString.Credits_InMemoriam4), false);
                    Finish();
                }

                {
                    var screen2 = AddNewScreen();
                    screen2.Portrait = StructureData.GetData("warren_squirrel").Portrait;
                    screen2.HoldTime = 2f * 2.425f;
                    screen2.Scene = Scene.Bunker;
                    AddParagraph(Localization.Get(LocString.Credits_End1), false);
                    Finish();
                }

                {
                    var screen2 = AddNewScreen();
                    screen2.Portrait = StructureData.GetData("warren_squirrel").Portrait;
                    // 3 × 2.425 = 7.275; the same bunker scene and portrait as the previous pane
                    // means neither the background nor the portrait changes.
                    screen2.HoldTime = 3f * 2.425f;
                    screen2.Scene = Scene.Bunker;
                    AddParagraph(Localization.Get(LocString.Credits_End2), false);
                    Finish();
                }

                {
                    var screen2 = AddNewScreen();
                    screen2.Portrait = StructureData.GetData("warren_squirrel").Portrait;
                    screen2.HoldTime = 3f * 2.425f;
                    screen2.Scene = Scene.Bunker;
                    AddParagraph(Localization.Get(LocString.Credits_End3), false);
                    Finish();
                }
            }
        }

        /// <summary>
        /// Opens a new pane one screen height below its resting place and fully transparent,
        /// registers it for playback and makes a fresh vertical group the target of later Add*
        /// calls.
        /// </summary>
        CreditsScreen AddNewScreen()
        {
            CreditsScreen result = new CreditsScreen(Screen);
            // Y starts at Screen.Height; StartCredits animates each pane to 0 to bring it into
            // view and to -Screen.Height to send it out the top.
            result.AnchoredRect = AnchoredRect.CreateFixed(X_OFFSET, Screen.Height, Screen.Width, Screen.Height);
            // Starts invisible so panes waiting for their delay do not show before their turn.
            result.Opacity = 0f;
            _creditPanes.Add(result);
            AddChild(result);

            // Replaces the shared group, so any later Add* call writes into this pane, not an
            // earlier one.
            _lastBoxGroup = new BoxGroup(this.Screen, Orientation.Vertical, 0, Anchor.Center);
            result.AddChild(_lastBoxGroup);

            return result;
        }

        /// <summary>
        /// Adds a centered label in the subheader font; english selects the _English variant of
        /// that font.
        /// </summary>
        Label AddSubheader(string text, bool english = false)
        {
            var font = FontManager.GameFont.eStarvationRetreatFont;
            if (english)
            {
                font = FontManager.GameFont.eStarvationRetreatFont_English;
            }

            // The font is looked up by casting the enum to an index into the default UI style's
            // font table.
            Label label = new Label(Screen, text, Anchor.Center);
            label.Font = Singleton<GUIManager>.Use.DefaultUIStyle.Fonts[(int)font];
            _lastBoxGroup.AddChild(label);

            return label;
        }

        /// <summary>
        /// Adds a centered header label in the large menu font, colored with the callout color;
        /// english selects the _English font variant.
        /// </summary>
        Label AddHeader(string text, bool english = false)
        {
            var font = FontManager.GameFont.eMainMenuLargeButtonFont;
            if (english)
            {
                font = FontManager.GameFont.eMainMenuLargeButtonFont_English;
            }

            Label label = new Label(Screen, text, Anchor.Center);
            label.Font = Singleton<GUIManager>.Use.DefaultUIStyle.Fonts[(int)font];
            // Callers may still change the color afterwards through the returned label.
            label.BaseColor = label.Color = GUIManager.CalloutTextColor;
            _lastBoxGroup.AddChild(label);

            return label;
        }

        /// <summary>
        /// Adds a centered label in the small menu font, used for long name lists; english selects
        /// the _English variant.
        /// </summary>
        Label AddParagraph(string text, bool english = false)
        {
            var font = FontManager.GameFont.eMainMenuSmallButtonFont;
            if (english)
            {
                font = FontManager.GameFont.eMainMenuSmallButtonFont_English;
            }

            Label label = new Label(Screen, text, Anchor.Center);
            label.Font = Singleton<GUIManager>.Use.DefaultUIStyle.Fonts[(int)font];
            _lastBoxGroup.AddChild(label);

            return label;
        }

        /// <summary>
        /// Sizes the current group to its content and centers it within the pane; labels added
        /// after this call are not included in that size.
        /// </summary>
        void Finish()
        {
            _lastBoxGroup.AnchoredRect = AnchoredRect.CreateCentered(_lastBoxGroup.ContentWidth, _lastBoxGroup.ContentHeight);
        }

        /// <summary>
        /// Schedules the whole sequence at once: each pane fades in after a delay equal to the
        /// total time taken by all earlier panes, holds, then slides out, and the portrait is
        /// swapped between panes whose portraits differ.
        /// </summary>
        void StartCredits()
        {
            // Running start delay. With the default hold, pane 0 starts at 0, fades in over 0.5,
            // holds 2.425 and fades out over 0.5, so pane 1 starts at 3.425.
            float currentTime = 0f;
            float scrollTime = 0.5f;
            int count = _creditPanes.Count;
            for (int i = 0; i < count; ++i)
            {
                var pane = _creditPanes[i];
                CreditsScreen nextPane = null;
                // The last pane has no successor, so nextPane stays null for it.
                if (i < count - 1)
                {
                    nextPane = _creditPanes[i + 1];
                }

                // Only the first pane shows its portrait directly; every later portrait arrives
                // through the swap done after the previous pane leaves.
                if (i == 0 && pane.Portrait != null)
                {
                    ShowPortrait(pane.Portrait);
                }
                
                // The last pane is handled separately because it ends the credits instead of
                // handing over to another pane.
                if (i == count - 1)
                {
                    Action onComplete = () =>
                    {
                        // After holding, the last pane fades out while moving up one screen
                        // height, and the popup dismisses itself once that finishes.
                        pane.FadeAndAnimateTo(0f, X_OFFSET, -Screen.Height / 1, scrollTime, pane.HoldTime).Ease(UIUtils.EaseInHard).OnComplete(() =>
                        {
                            Dismiss();
                            if (nextPane != null)
                            {
                                _onSceneChange?.Invoke();

                                if (!ReferenceEquals(nextPane.Portrait, pane.Portrait))
                                {
                                    var tw = HidePortrait();
                                    if (tw != null)
                                    {
                                        tw.OnComplete(() =>
                                        {
                                            ShowPortrait(nextPane.Portrait);
                                        });
                                    }
                                    else
                                    {
                                        ShowPortrait(nextPane.Portrait);
                                    }
                                }
                            }
                        });
                    };

                    // Runs when the pane starts animating in, so the background changes in step
                    // with the pane, not when it was scheduled.
                    Action onBegin = () =>
                    {
                        if (pane.Scene != null)
                        {
                            _onSceneChange?.Invoke();
                        }
                        // Only the shell manager can change the background scene; with any other
                        // manager only the callback fires.
                        if (pane.Scene != null && Manager is GUIShell)
                        {
                            (Manager as GUIShell).SetScene(pane.Scene.Value, false);
                        }
                    };
                    
                    // Fades to full opacity while moving to y = 0 with a bouncing ease; its
                    // completion starts the hold and fade-out.
                    pane.FadeAndAnimateTo(1f, X_OFFSET, 0, scrollTime, currentTime).Ease(UIUtils.EaseBounce).OnBegin(onBegin).OnComplete(onComplete);
                }
                else
                {
                    Action onComplete = () =>
                    {
                        // Leaves with the opposite motion of the entry: fades to 0 and moves to
                        // -Screen.Height, starting after the pane's HoldTime.
                        pane.FadeAndAnimateTo(0f, X_OFFSET, -Screen.Height / 1, scrollTime, pane.HoldTime).Ease(UIUtils.EaseInHard).OnComplete(() =>
                        {
                            // The portrait changes only when the next pane has a portrait and it
                            // is a different object; a null or identical portrait leaves the
                            // current one on screen.
                            if (nextPane != null && !ReferenceEquals(nextPane.Portrait, pane.Portrait) && nextPane.Portrait != null)
                            {
                                // The new portrait waits for the hide fade to finish, because
                                // ShowPortrait does nothing while _portraitShown is true.
                                var tw = HidePortrait();
                                if (tw != null)
                                {
                                    tw.OnComplete(() =>
                                    {
                                        ShowPortrait(nextPane.Portrait);
                                    });
                                }
                                else
                                {
                                    ShowPortrait(nextPane.Portrait);
                                }
                            }
                        });
                    };

                    Action onBegin = () =>
                    {
                        if (pane.Scene != null)
                        {
                            _onSceneChange?.Invoke();
                        }
                        if (pane.Scene != null && Manager is GUIShell)
                        {
                            (Manager as GUIShell).SetScene(pane.Scene.Value, false);
                        }
                    };

                    pane.FadeAndAnimateTo(1f, X_OFFSET, 0, scrollTime, currentTime).Ease(UIUtils.EaseBounce).OnBegin(onBegin).OnComplete(onComplete);
                }
                
                // Each pane takes 2 × 0.5 for fading in and out plus its hold; a pane with hold
                // 4.85 pushes the next start back by 5.85.
                currentTime += (scrollTime * 2f) + pane.HoldTime;
            }
        }

        /// <summary>
        /// Slides the portrait in from its hidden offset and fades it in over 0.4; returns the fade
        /// tween, or null when given null or when a portrait is already visible.
        /// </summary>
        Tween ShowPortrait(DataTexture tex)
        {
            if (tex == null) return null;

            if (!_portraitShown)
            {
                _portraitShown = true;
                _characterPortrait.DataTex = tex;
                // Resets the image to the hidden offset before animating, because a new texture
                // can change ContentWidth.
                _characterPortrait.AnchoredRect = AnchoredRect.CreateBottomRightAnchored(-_characterPortrait.ContentWidth, 0, _characterPortrait.ContentWidth, _characterPortrait.Texture.Height);
                _characterPortrait.AnimateTo(0, 0, 0.4f, 0f).Ease(Glide.Ease.CubeOut);
                // Only the fade tween is returned; the move tween runs alongside it with the same
                // duration.
                return _characterPortrait.FadeIn(0.4f).Ease(Glide.Ease.CubeOut);
            }

            return null;
        }

        /// <summary>
        /// Overload that resolves a faction type to its menu portrait, falling back to the player's
        /// active faction when the type is null.
        /// </summary>
        Tween ShowPortrait(FactionData.FactionType? ft)
        {
            int faction = ft == null ? OptionsData.Active.Player.ActiveFaction : (int)ft.Value;
            return ShowPortrait(DataSet.Active.Factions[faction].MenuPortrait);
        }

        /// <summary>
        /// Slides the portrait back to its hidden offset and fades it out, returning the fade tween
        /// so callers can chain the next portrait; returns null when nothing is shown.
        /// </summary>
        Tween HidePortrait()
        {
            if (_portraitShown)
            {
                _characterPortrait.AnimateTo(-_characterPortrait.ContentWidth, 0, DEFAULT_TITLE_FADE_DURATION, 0f).Ease(Glide.Ease.QuadIn);
                // Cleared before the fade ends, so ShowPortrait may run while the outgoing
                // portrait is still fading.
                _portraitShown = false;
                return _characterPortrait.FadeOut(DEFAULT_TITLE_FADE_DURATION).Ease(Glide.Ease.CubeOut);
            }

            return null;
        }

        /// <summary>
        /// At the end of a singleplayer run, switches the game back to the shell state; in every
        /// case the main-menu music replaces the credits music.
        /// </summary>
        public override void OnCovered()
        {
            base.OnCovered();

            if (_returnToMenuAtEnd)
            {
                Screen.Game.GameStateMgr.SwitchState((Screen.Game as GameWrapper).StateShell);
            }

            Singleton<MusicManager>.Use.PlayMainMenu();
        }

        /// <summary>
        /// Fades the background according to the manager type, prepares the shell's home scene and
        /// then starts the pane sequence, so all pane delays count from this call.
        /// </summary>
        public override Tween Show()
        {
            if (Manager is GUIGame)
            {
                (Manager as GUIGame).ShowFade(0.75f);
            }
            else if (Manager is GUIShell)
            {
                (Manager as GUIShell).ShowFade();
            }

            var shell = Manager as GUIShell;
            if (shell != null)
            {
                // Compares portraits by name with the first faction's menu portrait to pick which
                // home scene to use.
                string fox = DataSet.Active.Factions[0].MenuPortrait.Name;
                if (shell.GetCurrentCommanderPortrait().Name != fox)
                {
                    // With a different commander portrait, the alternate home scene is shown and
                    // the portrait is hidden at once.
                    shell.SetScene(Scene.HomeNoJerome, true);
                    shell.HideCommanderPortrait();
                }
                else
                {
                    shell.SetScene(Scene.Home, true);
                    // With the matching portrait, the normal home scene is used and the portrait
                    // is hidden after a 0.25 timer.
                    _popupTweener.Timer(0.25f, 0f).OnComplete(() =>
                    {
                        shell.HideCommanderPortrait();
                    });
                }
            }

            StartCredits();

            return base.Show();
        }

        /// <summary>
        /// Undoes what Show did: removes the fade, or at the singleplayer ending fades the game
        /// over the title fade duration, then restores the shell's home scene and commander
        /// portrait.
        /// </summary>
        public override Tween Hide()
        {
            if (_returnToMenuAtEnd)
            {
                var gameManager = Manager as GUIGame;
                if (gameManager != null)
                {
                    gameManager.Fade(DEFAULT_TITLE_FADE_DURATION);
                }
            }
            else if (Manager is GUIGame)
            {
                (Manager as GUIGame).HideFade();
            }
            else if (Manager is GUIShell)
            {
                (Manager as GUIShell).HideFade();
            }

            var shell = Manager as GUIShell;
            if (shell != null)
            {
                // The shell goes back to the plain home scene whichever home variant Show chose.
                shell.SetScene(Scene.Home, true);
                shell.ShowCommanderPortrait(null, true);
            }

            return base.Hide();
        }
    }
}
