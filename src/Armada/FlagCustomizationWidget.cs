/*
 * Builds a grid of flag buttons for choosing the active flag, with a title strip above it that
 * names the hovered or current flag. Layout fills one leading "none" cell and then one cell per
 * flag in the data set, eight per row. A flag whose achievement is not unlocked gets a placeholder
 * image instead of a button. Each button's Tag holds its cell index plus one, which the click and
 * hover handlers pass to FlagData.GetFlagData. Selecting a flag stores it in the options and on
 * every faction of the background world, and UpdateLocks rebuilds the whole grid.
 */
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

using NuclearWinter.UI;
using Armada.GUI;

namespace Armada
{
    public class FlagCustomizationWidget : AnimatedGroup
    {
        public FlagCustomizationWidget(Screen screen, World menuBackground) : base(screen)
        {
            _world = menuBackground;
            _pogs = new List<Button>();
            _highlight = new Point();
            Layout();
        }

        #region Private Members

        private DeckData _deck;
        private Point _highlight;
        private List<Button> _pogs;
        private Action<StructureData> SelectHandler;
        private Label _title;
        private World _world;

        #endregion // Private Members

        /// <summary>
        /// Null stands for the "none" choice and shows the localized none string; otherwise this
        /// returns the flag's localized display name.
        /// </summary>
        private string GetTitle(FlagData data)
        {
            if (data == null)
            {
                return ArmadaData.Localization.Get(ArmadaData.LocString.WorldGen_None);
            } else
            {
                return ArmadaData.Localization.Get(data.DisplayName);
            }
        }

        protected void Layout()
        {
            int flagPerRow = 8;

            List<FlagData> FlagDatas = DataSet.Active.GetAllData<FlagData>();

            // Flag count + 1 for no icon;
            int rowCount = (int)Math.Ceiling((float)(FlagDatas.Count + 1) / (float)flagPerRow) + 1;
            // index starts at -1 so the first cell is the "none" entry with a null flag. The row
            // count above is one more than needed: with 10 flags, 11 cells need ceil(11/8) = 2
            // rows, so rowCount is 3 and ContentHeight is 100 + 3 * 64 = 292.
            int index = -1;           
            // Each cell is 64 pixels, so eight columns give a width of 512.
            ContentWidth = flagPerRow * 64;
            ContentHeight = 100 + rowCount * 64;


            // Title strip 80 pixels high that stacks the rail background, the title label and the
            // rail overlay in that draw order.
            var labelGroup = new Group(Screen);
            labelGroup.AnchoredRect = AnchoredRect.CreateTopCentered(0, ContentWidth, 80);
            AddChild(labelGroup);

            ArmadaData.DataTexture panel_bkg = new DataTexture("ui/menus/armyselection_pograil");
            AnimatedImage pograil_bkg = new AnimatedImage(Screen, panel_bkg, 1.0f);
            labelGroup.AddChild(pograil_bkg);

            _title = new Label(Screen, "", Anchor.Center);
            _title.Text = GetTitle(OptionsData.Active.Other.ActiveFlag?.Data);
            _title.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
            _title.Color = _title.BaseColor = GUIManager.GrayLabelColor;
            _title.Anchor = Anchor.Center;
            _title.AnchoredRect = AnchoredRect.CreateFull(0, 0, 0, 0);
            labelGroup.AddChild(_title);

            ArmadaData.DataTexture pograil_overlay_tex = new DataTexture("ui/menus/armyselection_pograil_overlay");
            Image pograil_overlay = new AnimatedImage(Screen, pograil_overlay_tex, 1.0f);
            labelGroup.AddChild(pograil_overlay);

            var pogs = new GridGroup(Screen, flagPerRow, rowCount);
            // The grid starts 100 pixels down, below the title strip.
            pogs.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 100, 0, rowCount * 64);
            pogs.Padding = new Box(4);
            AddChild(pogs);
            for (int iRow = 0; iRow < rowCount; ++iRow)
            {
                for (int iCol = 0; iCol < flagPerRow; ++iCol)
                {
                    // Ends the row once every flag has a cell. With 10 flags this happens when
                    // index reaches 10 after 11 cells, and every later row breaks at once and
                    // stays empty.
                    if (index >= FlagDatas.Count)
                    {
                        break;
                    }

                    FlagData flag = null;
                    if (index >= 0)
                    {
                        flag = FlagDatas[index];
                    }

                    // A null flag is never locked, so the "none" cell is always a button.
                    if (!IsLocked(flag))
                    {
                        // Tag is index + 1, so the "none" cell gets 0 and FlagDatas[i] gets i + 1;
                        // the "none" button has no texture.
                        Button pog = new Button(Screen, null, flag?.GetTexture()?.Get()?.Texture, Anchor.Center, null, index + 1);
                        pog.Style = Screen.Style.ButtonStyle;

                        // Set widget state callbacks.
                        pog.ClickHandler = OnFlagSelect;
                        pog.HoverHandler = OnMouseHighlight;
                        // Hover and gamepad focus update the title the same way, and leaving
                        // restores the active flag's name.
                        pog.FocusHandler = OnMouseHighlight;
                        pog.UnHoverHandler = OnMouseOut;

                        pogs.AddChildAt(pog, iCol, iRow);
                        _pogs.Add(pog);
                    }
                    else
                    {
                        // Locked flags get a plain image, not a button, so they can't be clicked
                        // or focused and are not added to _pogs.
                        var hiddenflag = new ArmadaImage(Screen, new DataTexture("flags/hidden_flag"), true);
                        pogs.AddChildAt(hiddenflag, iCol, iRow);
                    }

                    // Also runs for locked cells, so tags stay matched to positions in FlagDatas.
                    index++;
                }
            }
        }

        public void UpdateLocks()
        {
            // Removes every child before Layout adds new ones, since Layout only appends.
            Clear();
            Layout();
        }

        private void OnFlagSelect(Button b)
        {
            // The choice is saved to the options and each faction in the background world gets its
            // own new reference to the same flag.
            OptionsData.Active.Other.ActiveFlag = new DataReference<FlagData>(ArmadaData.FlagData.GetFlagData((int)b.Tag));
            foreach (KeyValuePair<int, Faction> kvp in _world.Factions)
            {
                kvp.Value.Flag = new DataReference<FlagData>(ArmadaData.FlagData.GetFlagData((int)b.Tag));
            }
        }

        protected internal override void UpdateContentSize()
        {
        }

        #region StructureData Lock
        private bool IsLocked(FlagData data)
        {
            // Flags with no data or an Invalid achievement name are always available. Otherwise
            // the name is parsed as an achievement type, and Enum.Parse throws if it matches no
            // member.
            if (data == null || data.Achievement == AchievementsManager.AchievementType.Invalid.ToString())
            {
                return false;
            }
            return !AchievementsManager.Use.IsAchievementUnlocked(Enum.Parse<AchievementsManager.AchievementType>(data.Achievement));
        }

        #endregion // StructureData Lock

        #region Selection & Highlighting

        public void OnMouseHighlight(Button button)
        {
            Highlight(ArmadaData.FlagData.GetFlagData((int)button.Tag), true);
        }

        public void OnMouseOut(Button button)
        {
            _title.Text = GetTitle(OptionsData.Active.Other.ActiveFlag?.Data);
        }

        public void Highlight(FlagData data, Boolean playAudio)
        {
            _title.Text = GetTitle(data);
        }

        public void OnUnitSelect(StructureData data, int gamepadIndex)
        {
            if (SelectHandler != null)
                SelectHandler(data);
        }

        #endregion // Selection & Highlighting
    }
}
