/*
 * Plays a timed credits sequence as a fullscreen popup. Layout builds every credits pane up front,
 * each transparent and parked below the screen. Show then hands them to StartCredits, which
 * schedules all of them in one pass by giving each pane's tweens a running delay. Panes are filled
 * through AddNewScreen, the three label helpers and Finish, which share _lastBoxGroup, so content
 * always lands in the most recently created pane. A pane can also carry a corner portrait and a
 * background scene, both applied while the sequence runs. When the last pane leaves, the popup
 * dismisses itself, and OnCovered restores the menu music and, at the end of single-player, the
 * shell state.
 */
using Armada.Scripts;
using ArmadaData;
using ArmadaData.Entities;
using Glide;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using System;
using System.Collections.Generic;

namespace Armada
{
    /// <summary>
    /// Opened either from the menu, where it can be backed out of, or at the end of single-player,
    /// where it returns to the shell once covered.
    /// </summary>
    public class ScreenCredits : FullscreenPopup<ArmadaMenuManager>
    {
        /// <summary>
        /// Horizontal position shared by AddNewScreen and every tween in StartCredits, so panes
        /// only ever move vertically. Their content is centred 300 pixels left of the screen
        /// centre.
        /// </summary>
        private const int X_OFFSET = -300;
        /// <summary>
        /// Kept in creation order; StartCredits relies on that order both to chain start delays and
        /// to look up the next pane's portrait.
        /// </summary>
        private List<CreditsScreen> _creditPanes = new List<CreditsScreen>();
        /// <summary>
        /// One image reused for every pane's portrait; ShowPortrait and HidePortrait swap its
        /// texture and slide it in and out.
        /// </summary>
        private Armada.GUI.AnimatedImage _characterPortrait;
        /// <summary>
        /// The vertical group of the pane last made by AddNewScreen. The Add helpers and Finish
        /// write into it, so they only affect that pane until the next AddNewScreen call replaces
        /// it.
        /// </summary>
        private BoxGroup _lastBoxGroup;
        /// <summary>
        /// Gatekeeper for the portrait tweens: ShowPortrait does nothing while this is true and
        /// HidePortrait does nothing while it is false. Changing the image therefore needs a hide
        /// before the show.
        /// </summary>
        private bool _portraitShown = false;
        /// <summary>
        /// Copied from isEndOfSingleplayer. It chooses the Continue hint over Back, the fade used
        /// in Hide, and whether OnCovered switches game state.
        /// </summary>
        private bool _returnToMenuAtEnd;
        /// <summary>
        /// Optional callback and may be null; StartCredits invokes it when a pane that sets a Scene
        /// starts sliding in.
        /// </summary>
        private Action _onSceneChange;
        /// <summary>
        /// One page of credits. A null Scene keeps the current background, and a null Portrait
        /// leaves the corner image as it is. HoldTime is the number of seconds the pane rests fully
        /// on screen between its slide-in and slide-out.
        /// </summary>
        private class CreditsScreen : AnimatedGroup
        {
            /// <summary>
            /// Base hold in seconds. Layout writes most longer holds as this same literal times a
            /// multiplier.
            /// </summary>
            public const float DEFAULT_HOLD_TIME = 2.425f;
            public Scripts.MenuBackground.Scene? Scene;
            public DataTexture Portrait;
            public float HoldTime = DEFAULT_HOLD_TIME;

            public CreditsScreen(Screen screen) : base(screen)
            {
            }
        }

        /// <summary>
        /// Layout runs before the flags are stored, which works because it does not read them. The
        /// credits music starts at construction, not on Show.
        /// </summary>
        public ScreenCredits(ArmadaMenuManager _manager, bool isEndOfSingleplayer, Action onSceneChange = null) : base(_manager, PaneStyle.None)
        {
            Layout();
            _returnToMenuAtEnd = isEndOfSingleplayer;

            _onSceneChange = onSceneChange;

            Singleton<MusicManager>.Use.PlayCredits();

            // Both hints only call Dismiss; they differ in button, label and sound so a menu visit
            // reads as Back and the single-player ending reads as Continue.
            if (!_returnToMenuAtEnd)
            {
                AddButtonHint(new ButtonHint(Screen, Buttons.B, ArmadaData.Localization.Get(ArmadaData.LocString.MM_Back), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, (b, gp) => Dismiss()), Anchor.Start);
            }
            else
            {
                AddButtonHint(new ButtonHint(Screen, Buttons.A, ArmadaData.Localization.Get(ArmadaData.LocString.CONTINUE), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Minor, (b, gp) => Dismiss()), Anchor.Start);
            }
        }

        /// <summary>
        /// Builds the portrait image and then every pane in play order, usually as AddNewScreen,
        /// then the pane's settings, then its labels, then Finish. The order of blocks here is the
        /// order StartCredits plays them.
        /// </summary>
        protected override void Layout()
        {
            _characterPortrait = new Armada.GUI.AnimatedImage(Screen, DataSet.Active.Factions[OptionsData.Active.Player.ActiveFaction].MenuPortrait);
            // Starts at the same offset HidePortrait animates to, which is the hidden position;
            // ShowPortrait slides it to (0, 0).
            _characterPortrait.AnchoredRect = AnchoredRect.CreateBottomRightAnchored(-_characterPortrait.ContentWidth, 0, _characterPortrait.ContentWidth, _characterPortrait.Texture.Height);
            AddChild(_characterPortrait);

            // Tooth And Tail
            CreditsScreen currScene = AddNewScreen();
            currScene.Portrait = DataSet.Active.Factions[0].MenuPortrait;
            currScene.Scene = Scripts.MenuBackground.Scene.Farmland;
            Label titleLabel = AddSubheader("Tooth And Tail", true);
            // Color and BaseColor are both set so this title uses the menu text colour instead of
            // the subheader default.
            titleLabel.Color = titleLabel.BaseColor = GUIManager.MenuTextColor;
            AddHeader("A Hollowcrest Games Production", true).Color = GUIManager.CalloutTextColor;
            Finish();

            // AddNewScreen returns the pane, so a pane that only needs a portrait can set it in
            // one chained line.
            AddNewScreen().Portrait = DataSet.Active.Factions[1].MenuPortrait;
            AddSubheader("Miles Hartwell", true);
            Finish();

            AddNewScreen().Portrait = DataSet.Active.Factions[3].MenuPortrait;
            AddSubheader("Owen Castell", true);
            Finish();

            AddNewScreen().Portrait = DataSet.Active.Factions[2].MenuPortrait;
            AddSubheader("Reed Calloway", true);
            Finish();

            // Art by
            CreditsScreen artScene = AddNewScreen();
            // Portraits from here on come from structure data by key, not from faction data.
            artScene.Portrait = StructureData.GetData("warren_owl").Portrait;
            artScene.Scene = Scripts.MenuBackground.Scene.UnitSelection;
            AddHeader(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_ArtBy), false);
            AddSubheader("Colin Marsh", true);
            Finish();

            AddNewScreen().Portrait = StructureData.GetData("warren_fox").Portrait;
            AddHeader(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_And), false);
            AddSubheader("Victor Lane", true);
            Finish();

            // Audio by
            AddNewScreen().Portrait = StructureData.GetData("warren_badger").Portrait;
            AddHeader(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_AudioBy), false);
            AddSubheader("Power Up Audio", true);
            Finish();

            // Audio people
            CreditsScreen audioScene = AddNewScreen();
            audioScene.Portrait = StructureData.GetData("warren_badger").Portrait;
            audioScene.HoldTime = 2.425f;
            AddSubheader("Paul Ashby", true);
            AddSubheader("Gary Pell", true);
            AddSubheader("Nate Ormond", true);
            AddSubheader("Luke Farrow", true);
            Finish();

            // Music by
            AddNewScreen().Portrait = StructureData.GetData("warren_wolf").Portrait;
            AddHeader(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_WithMusicBy), false);
            AddSubheader("Dale Whitford", true);
            Finish();

            // Porting Lead
            CreditsScreen portingScene = AddNewScreen();
            portingScene.Scene = Scripts.MenuBackground.Scene.Battle;
            portingScene.Portrait = StructureData.GetData("warren_boar").Portrait;
            AddHeader(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_Porting), false);
            AddSubheader("Sickhead Games", true);
            AddSubheader("Greg Talbot", true);
            AddSubheader("Neil Preston", true);

            // Cross play
            AddHeader(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_Crossplay), false);
            AddSubheader("General Arcade", true);
            AddSubheader("Ivan Petrov", true);
            Finish();

            CreditsScreen add1Scene = AddNewScreen();
            // 2.425 × 1.2 ≈ 2.91 seconds on screen.
            add1Scene.HoldTime = 2.425f * 1.2f;
            add1Scene.Portrait = StructureData.GetData("warren_ferret").Portrait;
            AddHeader(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_Add1), false);
            AddParagraph("Eric Dolan", true);
            AddParagraph("Pablo Riedel", true);
            // An empty paragraph acts as a blank spacer line between groups in the same pane.
            AddParagraph("", true);
            AddHeader(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_Add2), false);
            AddParagraph("Sam Quill", true);
            AddParagraph("", true);
            AddHeader(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_Add3), false);
            AddParagraph("Ben Norcross", true);
            Finish();

            CreditsScreen add2Scene = AddNewScreen();
            // 2.425 × 1.4999999 ≈ 3.64 seconds.
            add2Scene.HoldTime = 2.425f * 1.4999999f;
            add2Scene.Portrait = StructureData.GetData("warren_ferret").Portrait;
            AddHeader(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_Add4), false);
            AddParagraph("Lina Haddad", true);
            AddParagraph("Grant Pierce", true);
            AddParagraph("Robin Falk", true);
            AddParagraph("Emma Marsh", true);
            AddParagraph("", true);
            AddHeader(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_Add5), false);
            AddParagraph("Henry \"Drift\" Soto", true);
            AddParagraph("Kyle Moon", true);
            Finish();

            // Mods
            float modMultiplier = 2.0f;
            CreditsScreen modScene = AddNewScreen();
            modScene.Portrait = StructureData.GetData("warren_skunk").Portrait;
            modScene.HoldTime = 2.425f * modMultiplier;
            modScene.Scene = Scripts.MenuBackground.Scene.UnitSelection;
            AddHeader(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_Mods), false);
            AddParagraph("Leo \"Tallow\" Tallow", true);
            AddParagraph("Ian \"TopBrewer\" Walsh", true);
            AddParagraph("Mateo \"RivoKana\" Ortega", true);
            AddParagraph("Adrian \"KT\" Paul Varga", true);
            AddParagraph("Peter \"Crumbcake\" Doyle", true);
            AddParagraph("Lars \"Vorpix\" Kowal", true);
            AddParagraph("THE Ryan Blackwood AKA \"Orlo Vistan\"", true);
            AddParagraph("Ivy \"Arcade Duchess\" Hollis", true);
            AddParagraph("Grim \"Clearly Finest\" Marrow", true);
            AddParagraph("Mark Dunn - Rowe", true);
            AddParagraph("Duncan \"Brightly\" Fenwick", true);
            AddParagraph("Korvenhal", true);
            AddParagraph("Frank \"Mr Stuffy Sinus Guy\" Keller", true);
            AddParagraph("Henry \"Drift\" Soto", true);
            AddParagraph("Roger \"QX\" Fielding", true);
            AddParagraph("Hugh Pemberton", true);
            AddParagraph("Tim \"Garlic Knots\" Brennan", true);
            AddParagraph("Jinho \"Bookturtle\" Seo", true);
            Finish();

            // Voice Actors
            CreditsScreen voiceScene = AddNewScreen();
            voiceScene.Portrait = StructureData.GetData("warren_chameleon").Portrait;
            voiceScene.HoldTime = 2.425f * 2.0f;
            AddHeader(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_VoiceActors), false);
            AddParagraph("Ray Holden", true);
            AddParagraph("Megan Ellery", true);
            AddParagraph("Fiona Westley", true);
            AddParagraph("Craig Dunmore", true);
            AddParagraph("Jody Kettering", true);
            AddParagraph("Laura Penrose", true);
            AddParagraph("Helen Cho", true);
            AddParagraph("Philip Morrow", true);
            AddParagraph("Wesley Crane", true);
            AddParagraph("Dean Rourke", true);
            AddParagraph("Molly Ashcombe", true);
            AddParagraph("Stuart Byers", true);
            AddParagraph("Paul Ashby", true);

            // Instrumentalists
            CreditsScreen instScene = AddNewScreen();
            instScene.Portrait = StructureData.GetData("warren_ferret").Portrait;
            instScene.HoldTime = 2.425f * 2.0f;
            AddHeader(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_Musicians), false);
            AddParagraph("Jean Whitlow, violin", true);
            AddParagraph("Rick Ambler, guitars", true);
            AddParagraph("Nora Pryce, woodwinds", true);
            AddParagraph("Tripod (Alan Brisk, Derek Moss, Keith Vance), drunken tavern vocals", true);
            AddParagraph("Orchestral performances by the Macedonia Radio Symphonic Orchestra", true);
            AddParagraph("Conducted by Boris Lemchuk", true);
            AddParagraph("MIDI Transcription: J.T. Harlow", true);
            AddParagraph("Orchestrations by Gwen Tolliver and Dale Whitford", true);
            AddParagraph("Copyist: Carl Benning Music", true);
            Finish();

            CreditsScreen thanksScene1 = AddNewScreen();
            thanksScene1.Portrait = StructureData.GetData("warren_lizard").Portrait;
            thanksScene1.HoldTime = 2.425f * 2.0f;
            AddHeader("Miles Hartwell would like to thank", true);
            AddParagraph("My goofy wife and hilarious daughter - You girls are nuts", true);
            AddParagraph("Owen Castell - With reckless abandon we embraced the impossible", true);
            AddParagraph("Jonah Mateus Dolan - Forever a part of our family", true);
            Finish();

            CreditsScreen thanksScene2 = AddNewScreen();
            thanksScene2.Portrait = StructureData.GetData("warren_mole").Portrait;
            thanksScene2.HoldTime = 2.425f * 1.0f;
            AddHeader("Owen Castell would like to thank", true);
            AddParagraph("Tessa Varley - I love you, mai waifu.", true);
            AddParagraph("Miles Hartwell - I couldn't have done it without you.", true);
            AddParagraph("Curtis Yoon - I am but a snake in your eagle's shadow.", true);
            AddParagraph("Toby Marsden - For being there since the beginning.", true);
            AddParagraph("Eric Dolan - It all started with an 8 year old's drawing.", true);
            AddParagraph("Lou Serrano - %^$$@!", true);
            AddParagraph("Danny Castell - A/A Ayce", true);
            AddParagraph("Jimmy Lam - Lil' Brudder", true);
            AddParagraph("The Moderators - Forever in your debt, my online friends. 4:19", true);
            Finish();

            CreditsScreen thanksScene3 = AddNewScreen();
            thanksScene3.Portrait = StructureData.GetData("warren_toad").Portrait;
            AddHeader("Reed Calloway would like to thank", true);
            AddParagraph("My Loving Family - Thank you for always being there, I love you all", true);
            AddParagraph("Miles Hartwell - For bringing me aboard, and leading us through the storm", true);
            AddParagraph("Owen Castell - For having faith in me, and your unwavering commitment to excellence", true);
            AddParagraph("Sam Quill - For guiding me in the beginning of this journey", true);
            AddParagraph("Kyle Moon - For breaking my code, and lifting my spirits", true);
            AddParagraph("Wade Ellison - For sending me awful penguin jokes in my time of need", true);
            AddParagraph("VGDC @ UCSD - Follow your dreams and never give up", true);
            AddParagraph("", true);
            AddParagraph("And to all my friends who have supported me throughout my life, I would not be who am I without you guys <3", true);
            // Setting HoldTime after the labels is equivalent to setting it first, since only
            // StartCredits reads it.
            thanksScene3.HoldTime = 2.425f * 1.0f;
            Finish();

            // Localization
            CreditsScreen locScene = AddNewScreen();
            AddHeader("Localization", true);
            AddParagraph("Chinese Localization by IndieNova", true);
            AddParagraph("Spanish Localization by Diego Navarro", true);
            AddParagraph("Italian Localization by Luca Ferrante", true);
            AddParagraph("Russian Localization by Dima Sokolov", true);
            AddParagraph("Polish Localization by Tomasz Wrona, Piotr Zalewski", true);
            AddParagraph("German Localization by Wiesenluchs, Gunther, Pink Puffball,", true);
            AddParagraph("Buddelmax, Florian Brandt, The4711KR, Matthias", true);
            AddParagraph("Brazilian Portuguese Localization by Bruno \"Ventor\" Kaminski,", true);
            AddParagraph("Tiago \"Pulos\" Carvalho, Eduardo Pinheiro, Felipe Bastos,", true);
            AddParagraph("Marcos Teixeira, Caio \"Kai\" Rocha, Ferrolho, Los Brincalhoes", true);
            AddParagraph("Turkish Localization by Deniz Ay Yilmaz", true);
            AddParagraph("French Localization by Mathieu \"Preux\" Lefort", true);
            AddParagraph("Dutch and Esperanto Localization by Jeroen \"Lingvisto\" Vermeulen", true);
            AddParagraph("Ukrainian Localization by Olena Bondar, Iryna Kovalenko, Oksana Lysenko,", true);
            AddParagraph("Nadiia Shevchuk, Halyna Moroz, Taras Moroz, Bohdan Tkachuk,", true);
            AddParagraph("Yuliia Savchenko, Kateryna Melnyk, Sofiia Hnatiuk, Petro Kravets", true);
            locScene.HoldTime = 2.425f * 2.0f;
            Finish();

            // Also portrait-less, so the same portrait stays through this pane as well.
            CreditsScreen last1 = AddNewScreen();
            AddParagraph("Tooth and Tail is a Hollowcrest Games Production", true);
            AddParagraph("www.hollowcrestgames.example", true);
            AddParagraph("", true);
            AddParagraph("Built with FNA", true);
            AddParagraph("Audio powered by FMOD Studio copyright (c) Firelight Technologies Pty, Ltd. 2004-2016", true);
            last1.HoldTime = 2.425f * 1.0f;
            Finish();

            // In Memoriam
            CreditsScreen last2 = AddNewScreen();
            // The longest hold, 2.425 × 6.0 = 14.55 seconds, with a switch to the Bunker
            // background.
            last2.Portrait = DataSet.Active.Factions[3].MenuPortrait;
            last2.HoldTime = 2.425f * 6.0f;
            last2.Scene = Scripts.MenuBackground.Scene.Bunker;
            AddHeader(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_InMemoriam1), false);
            AddHeader(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_InMemoriam2), false);
            AddParagraph(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_InMemoriam3), false);
            AddParagraph(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_InMemoriam4), false);
            Finish();

            // The End
            CreditsScreen last3 = AddNewScreen();
            // The three closing panes share one portrait, so no hide/show swap happens between
            // them. Holds are 4.85, 7.275 and 7.275 seconds.
            last3.Portrait = StructureData.GetData("warren_squirrel").Portrait;
            last3.HoldTime = 2.425f * 2.0f;
            last3.Scene = Scripts.MenuBackground.Scene.Bunker;
            AddParagraph(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_End1), false);
            Finish();
            CreditsScreen last4 = AddNewScreen();
            last4.Portrait = StructureData.GetData("warren_squirrel").Portrait;
            last4.HoldTime = 2.425f * 3.0f;
            last4.Scene = Scripts.MenuBackground.Scene.Bunker;
            AddParagraph(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_End2), false);
            Finish();
            CreditsScreen last5 = AddNewScreen();
            last5.Portrait = StructureData.GetData("warren_squirrel").Portrait;
            last5.HoldTime = 2.425f * 3.0f;
            last5.Scene = Scripts.MenuBackground.Scene.Bunker;
            AddParagraph(ArmadaData.Localization.Get(ArmadaData.LocString.Credits_End3), false);
            Finish();
        }

        /// <summary>
        /// The pane is full-screen-sized at x = X_OFFSET and y = Screen.Height, just below the
        /// bottom edge, and fully transparent. StartCredits animates it to y = 0 and then to y =
        /// -Screen.Height.
        /// </summary>
        private CreditsScreen AddNewScreen()
        {
            CreditsScreen credits = new CreditsScreen(Screen);
            credits.AnchoredRect = AnchoredRect.CreateFixed(X_OFFSET, Screen.Height, Screen.Width, Screen.Height);
            credits.Opacity = 0.0f;
            _creditPanes.Add(credits);
            AddChild(credits);

            // Replaces _lastBoxGroup, so every later helper call fills this new pane.
            _lastBoxGroup = new BoxGroup(Screen, Orientation.Vertical, 0, Anchor.Center);
            credits.AddChild(_lastBoxGroup);

            return credits;
        }

        // Available after AddNewScreen
        private Label AddSubheader(string text, bool english = false)
        {
            // Passing english = true picks the _English variant of each font; names and literal
            // English text use it, while localized strings pass false. The enum value is used as
            // an index into the style's font array.
            FontManager.GameFont font = FontManager.GameFont.eStarvationRetreatFont;
            if (english)
            {
                font = FontManager.GameFont.eStarvationRetreatFont_English;
            }

            Label subheader = new Label(Screen, text);
            subheader.Font = Singleton<GUIManager>.Use.DefaultUIStyle.Fonts[(int)font];
            _lastBoxGroup.AddChild(subheader);
            return subheader;
        }
        /// <summary>
        /// Large font, with Color and BaseColor both set to the callout colour; callers can still
        /// recolour the returned label.
        /// </summary>
        private Label AddHeader(string text, bool english = false)
        {
            FontManager.GameFont font = FontManager.GameFont.eMainMenuLargeButtonFont;
            if (english)
            {
                font = FontManager.GameFont.eMainMenuLargeButtonFont_English;
            }

            Label header = new Label(Screen, text);
            header.Font = Singleton<GUIManager>.Use.DefaultUIStyle.Fonts[(int)font];
            header.BaseColor = header.Color = GUIManager.CalloutTextColor;
            _lastBoxGroup.AddChild(header);
            return header;
        }
        /// <summary>
        /// Small font in the default colour. An empty string produces a blank spacer line.
        /// </summary>
        private Label AddParagraph(string text, bool english = false)
        {
            FontManager.GameFont font = FontManager.GameFont.eMainMenuSmallButtonFont;
            if (english)
            {
                font = FontManager.GameFont.eMainMenuSmallButtonFont_English;
            }

            Label paragraph = new Label(Screen, text);
            paragraph.Font = Singleton<GUIManager>.Use.DefaultUIStyle.Fonts[(int)font];
            _lastBoxGroup.AddChild(paragraph);
            return paragraph;
        }
        /// <summary>
        /// Sizes the current box to its content at that moment and centres it in the pane. Labels
        /// added after this call are not counted in the size.
        /// </summary>
        private void Finish()
        {
            _lastBoxGroup.AnchoredRect = AnchoredRect.CreateCentered(_lastBoxGroup.ContentWidth, _lastBoxGroup.ContentHeight);
        }

        /// <summary>
        /// Schedules every pane at once, so the whole sequence is fixed when Show runs. Each pane
        /// slides in over 0.5 s after its delay, holds for HoldTime, then slides out over 0.5 s.
        /// Its first callback only fires once the slide-in starts.
        /// </summary>
        private void StartCredits()
        {
            float delay = 0f;
            float scrollTime = 0.5f;
            // The delay grows by 0.5 × 2 + HoldTime per pane, e.g. 0, then 3.425, then 6.85 for
            // two default panes. That is exactly when the previous pane's slide-out finishes, so
            // panes follow each other without overlap.
            for (int i = 0, count = _creditPanes.Count; i < count; i++)
            {
                CreditsScreen pane = _creditPanes[i];
                CreditsScreen nextPane = null;

                // Portrait Setting
                if (i < count - 1)
                {
                    nextPane = _creditPanes[i + 1];
                }

                // A null first portrait is skipped here; the portrait then stays hidden until a
                // later pane supplies one.
                if (i == 0 && pane.Portrait != null)
                {
                    ShowPortrait(pane.Portrait);
                }

                // The final pane plays the same entry, hold and exit as the others, but dismisses
                // the popup once its exit finishes.
                if (i == (count - 1))
                {
                    pane.FadeAndAnimateTo(1f, X_OFFSET, 0, scrollTime, delay)
                        .Ease(UIUtils.EaseBounce)
                        .OnBegin(() =>
                        {
                            if (pane.Scene != null)
                            {
                                _onSceneChange?.Invoke();
                            }

                            if (pane.Scene != null && Manager is GUIShell)
                            {
                                (Manager as GUIShell).SetScene(pane.Scene.Value, false);
                            }
                        })
                        .OnComplete(() =>
                        {
                            // The exit waits HoldTime, then fades to 0 while rising to y =
                            // -Screen.Height, fully above the screen.
                            pane.FadeAndAnimateTo(0f, X_OFFSET, -Screen.Height, scrollTime, pane.HoldTime)
                            .Ease(UIUtils.EaseInHard)
                            .OnComplete(() =>
                            {
                                Dismiss();
                                if (nextPane != null)
                                {
                                    _onSceneChange?.Invoke();
                                    if (nextPane.Portrait != pane.Portrait)
                                    {
                                        Tween tween = HidePortrait();
                                        if (tween != null)
                                        {
                                            tween.OnComplete(() =>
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
                        });
                }
                else
                {
                    pane.FadeAndAnimateTo(1f, X_OFFSET, 0, scrollTime, delay)
                        .Ease(UIUtils.EaseBounce)
                        .OnBegin(() =>
                        {
                            if (pane.Scene != null)
                            {
                                _onSceneChange?.Invoke();
                            }

                            if (pane.Scene != null && Manager is GUIShell)
                            {
                                (Manager as GUIShell).SetScene(pane.Scene.Value, false);
                            }
                        })
                        .OnComplete(() =>
                        {
                            // Same exit as the final pane, but its completion hands the portrait
                            // over to the next pane instead of dismissing.
                            pane
                            .FadeAndAnimateTo(0f, X_OFFSET, -Screen.Height, scrollTime, pane.HoldTime)
                            .Ease(UIUtils.EaseInHard)
                            .OnComplete(() =>
                            {
                                if (nextPane != null)
                                {
                                    // A swap happens only for a different, non-null next portrait.
                                    // The current one is hidden first, and the new one is shown
                                    // when the hide tween completes; if nothing was shown,
                                    // HidePortrait returns null and the new one appears at once.
                                    if (nextPane.Portrait != pane.Portrait && nextPane.Portrait != null)
                                    {
                                        Tween tween = HidePortrait();
                                        if (tween != null)
                                        {
                                            tween.OnComplete(() =>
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
                        });
                }

                // Add to delay
                delay += (scrollTime * 2.0f) + pane.HoldTime;
            }
        }

        /// <summary>
        /// Returns null and changes nothing when tex is null or a portrait is already shown.
        /// Otherwise it swaps the texture, slides the image to (0, 0) and fades it in over 0.4 s,
        /// returning the fade tween.
        /// </summary>
        private Tween ShowPortrait(DataTexture tex)
        {
            if (tex == null)
            {
                return null;
            }

            if (!_portraitShown)
            {
                _portraitShown = true;
                _characterPortrait.DataTex = tex;
                // Re-anchored with the new texture's own width and height, since portraits can
                // differ in size, so the slide always starts fully at the hidden offset.
                _characterPortrait.AnchoredRect = AnchoredRect.CreateBottomRightAnchored(-_characterPortrait.ContentWidth, 0, _characterPortrait.ContentWidth, _characterPortrait.Texture.Height);
                _characterPortrait.AnimateTo(0, 0, (0.4f), 0.0f).Ease(Ease.CubeOut);
                return _characterPortrait.FadeIn(0.4f, 0).Ease(Ease.CubeOut);
            }

            return null;
        }
        /// <summary>
        /// A null faction falls back to the player's active faction, then defers to the texture
        /// overload.
        /// </summary>
        private Tween ShowPortrait(FactionData.FactionType? ft)
        {
            int f = (ft == null) ? OptionsData.Active.Player.ActiveFaction : (int)ft;
            return ShowPortrait(DataSet.Active.Factions[f].MenuPortrait);
        }
        /// <summary>
        /// Slides the image back to its hidden offset and fades it out, returning the fade tween,
        /// or null when nothing is shown.
        /// </summary>
        private Tween HidePortrait()
        {
            if (_portraitShown)
            {
                _characterPortrait.AnimateTo(-_characterPortrait.ContentWidth, 0, DEFAULT_TITLE_FADE_DURATION, 0.0f).Ease(Ease.QuadIn);
                // The flag is cleared before the tween ends, so a ShowPortrait queued on that
                // tween's OnComplete passes its check.
                _portraitShown = false;
                return _characterPortrait.FadeOut(DEFAULT_TITLE_FADE_DURATION, 0).Ease(Ease.CubeOut);
            }

            return null;
        }

        /// <summary>
        /// At the end of single-player this switches the game to the shell state. Either way, the
        /// music goes back to the main-menu track that the constructor replaced.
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
        /// Fades in the backdrop, using 0.75 for a GUIGame. On a shell it picks the background by
        /// comparing the current commander portrait's name with faction 0's, hiding the commander
        /// portrait at once if they differ or after 0.25 s if they match. The panes are then
        /// scheduled before base.Show runs.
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

            GUIShell shell = Manager as GUIShell;
            if (shell != null)
            {
                string defaultPortraitName = ArmadaData.DataSet.Active.Factions[0].MenuPortrait.Name;
                string currentPortraitName = shell.GetCurrentCommanderPortrait().Name;
                if (currentPortraitName != defaultPortraitName)
                {
                    shell.SetScene(Scripts.MenuBackground.Scene.HomeNoJerome);
                    shell.HideCommanderPortrait();
                }
                else
                {
                    shell.SetScene(Scripts.MenuBackground.Scene.Home);
                    _popupTweener.Timer(0.25f).OnComplete(() =>
                    {
                        shell.HideCommanderPortrait();
                    });
                }
            }

            StartCredits();
            return base.Show();
        }

        /// <summary>
        /// At the end of single-player a GUIGame fades over the title duration; otherwise the
        /// backdrop fade from Show is hidden. On a shell, the Home scene and commander portrait
        /// that Show removed are restored.
        /// </summary>
        public override Tween Hide()
        {
            if (_returnToMenuAtEnd)
            {
                GUIGame guig = Manager as GUIGame;
                if (guig != null)
                {
                    guig.Fade(DEFAULT_TITLE_FADE_DURATION, null);
                }
            }
            else
            {
                if (Manager is GUIGame)
                {
                    (Manager as GUIGame).HideFade();
                }
                else if (Manager is GUIShell)
                {
                    (Manager as GUIShell).HideFade();
                }
            }

            GUIShell shell = Manager as GUIShell;
            if (shell != null)
            {
                shell.SetScene(Scripts.MenuBackground.Scene.Home);
                shell.ShowCommanderPortrait();
            }

            return base.Hide();
        }
    }
}
