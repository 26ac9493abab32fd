using System;
using System.Linq;
using System.Reflection;
using ArmadaData;
using Armada.GUI.Widgets;
using ArmadaData.Entities;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using Xunit;

namespace Armada.Tests
{
    [Collection("Game")]
    public class ContentTests
    {
        private readonly GameWrapper _game;

        public ContentTests(GameFixture fixture)
        {
            _game = fixture.Game;
        }

        /// <summary>
        /// Textures, the atlas rectangle and records that renderers, the HUD and screens name,
        /// literally or by a pattern (the arena tier posters), load through the game's loaders: a
        /// missing file throws, a missing rectangle or record gives null.
        /// </summary>
        [Fact]
        public void WhatTheScreensRenderersAndHudNameIsShipped()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            string[] paths =
            {
                "ui/world/exclamation", "ui/world/speech_bubble", "ui/world/speech_chat", "ui/world/speech_lock",
                "ui/world/speech_mission", "ui/world/speech_recruit", "ui/world/speech_retry", "ui/world/speech_talk",
                "ui/world/speech_warp", "ui/fullscreen/fullscreendamage", "ui/menus/armyselection_pip",
                "ui/menus/button_arrow_left", "ui/menus/button_arrow_right", "ui/minimap/alert_icon", "ui/minimap/flag",
            };
            foreach (string path in paths.Concat(Enumerable.Range(0, 8).Select(tier => "ui/portraits/arena/tier" + tier)))
            {
                Assert.True(new DataTexture(path).Get(false) != null, path);
            }
            Assert.NotNull(new DataTexture("atlas", "ui", "commander_portrait_military").Get());

            foreach (string name in new[] { "warren_pigeon", "warren_snake", "structure_barbedwire", "structure_landmine", "structure_balloon", "structure_artillery" })
            {
                Assert.True(StructureData.GetData(name) != null, name);
            }
            Assert.NotNull(TileEffectData.GetData("trigger"));
            // A commander's button timer picks its frame from this sprite's first animation.
            Assert.NotEmpty(SpriteData.GetData("refund_timer").Animations);
        }

        [Fact]
        public void TheSoundOptionsReachTheVolumeControlsOfTheShippedBanks()
        {
            AudioManager audio = Singleton<AudioManager>.Use;
            audio.SetCategoryVolume(AudioManager.AudioCategory.MUSIC, 0.25f);

            VCA[] vcas = (VCA[])typeof(AudioManager).GetField("_audioVCAs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(audio);
            Assert.NotNull(vcas);
            vcas[(int)AudioManager.AudioCategory.MUSIC].getVolume(out float volume);
            Assert.Equal(0.25f, volume);
        }

        [Fact]
        public void TheMenuWorldHasFactionsWithUnitsAndStructures()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            Session menu = SessionIO.Load(Filesystem.GetModFile("worlds/menubackground.xml"), GameRules.Usage.Menu);

            Assert.Equal(new[] { "commoners", "capitalists", "clergy", "military" }.Select(FactionData.GetData), menu.World.Factions.Values.Select(f => f.Data));
            Assert.Contains(menu.World.UnspawnedEntityList, e => e is Actor actor && actor.PlayerIndex == 1);
            Assert.Contains(menu.World.UnspawnedEntityList, e => e is Structure structure && structure.PlayerIndex == 0);
        }

        /// <summary>
        /// The four factions name themselves and their commanders by string keys, which the
        /// lobby, the results banner and the players' names show.
        /// </summary>
        [Fact]
        public void FactionsNameThemselvesAndTheirCommandersByKeys()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            for (var type = FactionData.FactionType.Commoners; type < FactionData.FactionType.NumFactionTypes; type++)
            {
                FactionData faction = FactionData.GetData(type);
                Assert.True(Enum.IsDefined(typeof(ArmadaData.LocString), faction.DisplayName), faction.DisplayName);
                Assert.True(Enum.IsDefined(typeof(ArmadaData.LocString), faction.CommanderName), faction.CommanderName);
            }
        }

        /// <summary>
        /// New World's seed label is as wide as its background, so the background holds the
        /// longest seed in the label's font without cutting it.
        /// </summary>
        [Fact]
        public void TheSeedBackgroundHoldsTheLongestSeed()
        {
            object state = _game.GameStateMgr.CurrentState;
            Screen screen = ((GUIShell)state.GetType().GetProperty("GUIManager").GetValue(state)).MenuScreen;
            var background = new DataTexture("ui/menus/mapselection_seedbg");
            var seed = new ImageLabel(screen, background, int.MinValue.ToString(), Color.White, screen.Style.Fonts[18]);
            seed.AnchoredRect = AnchoredRect.CreateFixed(0, 0, background.Width, 50);
            seed.DoLayout(new Rectangle(0, 0, screen.Width, screen.Height));
            Assert.False(seed.Label.HasEllipsis);
        }

        /// <summary>
        /// A story board ranks by time: the list's row font holds a time with two-digit minutes
        /// in the board's time column, inside the cell's padding, so the time is not cut.
        /// </summary>
        [Fact]
        public void TheStoryBoardsRowFontHoldsATimeInItsColumn()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.SinglePlayer);
            object state = _game.GameStateMgr.CurrentState;
            Screen screen = ((GUIShell)state.GetType().GetProperty("GUIManager").GetValue(state)).MenuScreen;
            var board = new StoryModeLeaderboardWidget(screen, SessionIO.GetCampaignMissionWorlds().First(), false);
            for (int i = 0; i < 3; i++)
            {
                Galaxy.Api.GalaxyInstance.ProcessData();
            }
            board.Dispose();
            var scores = (ListView)typeof(StoryModeLeaderboardWidget).GetField("_scoresView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(board);
            float width = scores.Style.RowFont.MeasureString("10:59.99").X;
            Assert.True(width <= scores.Columns[1].Width - 2 * scores.Style.CellHorizontalPadding, width + " px");
        }
    }
}
