/*
 * Builds a panel that shows a structure's name, build cost, build time, unit cost and supply, and
 * fills it from StructureData. The constructor lays out nested BoxGroups with placeholder text.
 * SetStructure replaces that text, picks a title font that fits and then lays the panel out again.
 * When the scale is not 1, Draw renders the whole panel in its own sprite batch, whose matrix
 * scales it around the panel's centre.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using Armada.Graphics;
using Armada.GUI.Widgets;
using ArmadaData;

namespace Armada.GUI.Core
{
  public class UnitInfoText : AnimatedGroup
  {
    StructureData _curData;
    BoxGroup _content;    
    Label _title;
    Label _unitCost;
    Label _supply;
    Label _attack;
    Label _defense;
    ImageLabel _cost;
    ImageLabel _time;
    /// <summary>
    /// The drawing scale, used both by Draw and when measuring the title against the label's
    /// unscaled width.
    /// </summary>
    float _scale;
    public UIFont Font;
    List<Tuple<string, string>> LabelValues = new List<Tuple<string, string>>();    

    public UnitInfoText(Screen screen, float scale, bool showTitle) : base(screen)
    {
      CanFocus = false;
      _scale = scale;

      // Negative spacing pulls consecutive rows 5 pixels closer together.
      _content = new BoxGroup(Screen, Orientation.Vertical, -5, Anchor.Start);
      AddChild(_content);

      // Without a title, _title stays null and SetStructure skips setting the name and fitting its
      // font.
      if (showTitle)
      {
        _title = new Label(Screen, string.Empty, Anchor.Center);
        _title.BaseColor = _title.Color = GUIManager.MenuTextColor;
        _title.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 15, 0, 55);
        _title.Padding = new Box(0, 0, 25, 0);
        _title.UseEllipsis = false;
        _title.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold33];
        _content.AddChild(_title);
      }

      BoxGroup portraitGroup = new BoxGroup(Screen, Orientation.Horizontal, 10, Anchor.Start);
      _content.AddChild(portraitGroup);

      BoxGroup statsGroup = new BoxGroup(Screen, Orientation.Horizontal, 10, Anchor.Start);
      portraitGroup.AddChild(statsGroup);
      Group buildCost = new Group(Screen);
      statsGroup.AddChild(buildCost);
      DataTexture ctexture = new DataTexture("atlas", "ui", "portrait_iconcost");
      // "240" is only placeholder text; SetStructure replaces it with BuildCost.
      _cost = new ImageLabel(Screen, ctexture, "240", GUIManager.GameTextColor, Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold50], false);
      _cost.SetTextPosition(2, 15);
      buildCost.AddChild(_cost);
      // The holder group takes the icon's size, so the caption label is anchored within the top 20
      // pixels of that box.
      buildCost.Width = _cost.ContentWidth;
      buildCost.Height = _cost.ContentHeight;
      Label buildCostLabel = new Label(Screen, Localization.Get(ArmadaData.LocString.HUD_Cost), Anchor.Center);
      buildCostLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular20];
      buildCostLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 20);
      buildCostLabel.BaseColor = buildCostLabel.Color = GUIManager.CalloutTextColor * 0.85f;
      buildCostLabel.UseEllipsis = false;
      buildCost.AddChild(buildCostLabel);

      Group buildTime = new Group(Screen);
      statsGroup.AddChild(buildTime);
      DataTexture ttexture = new DataTexture("atlas", "ui", "portrait_icontime");
      _time = new ImageLabel(Screen, ttexture, "40", GUIManager.GameTextColor, Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold50], false);
      _time.SetTextPosition(2, 15);
      buildTime.AddChild(_time);
      buildTime.Width = _time.ContentWidth;
      buildTime.Height = _time.ContentHeight;
      Label buildTimeLabel = new Label(Screen, Localization.Get(ArmadaData.LocString.HUD_Time), Anchor.Center);
      buildTimeLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular20];
      buildTimeLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 20);
      buildTimeLabel.BaseColor = buildTimeLabel.Color = GUIManager.CalloutTextColor * 0.85f;
      buildTimeLabel.UseEllipsis = false;
      buildTime.AddChild(buildTimeLabel);

      // Spacing of -15 stacks the unit cost and supply rows tightly.
      BoxGroup statsValues = new BoxGroup(Screen, Orientation.Vertical, -15, Anchor.Start);
      portraitGroup.AddChild(statsValues);

      BoxGroup unitCost = new BoxGroup(Screen, Orientation.Horizontal, -8, Anchor.Start);
      statsValues.AddChild(unitCost);
      Label unitCostLabel = new Label(Screen, Localization.Get(ArmadaData.LocString.Help_UnitCost), Anchor.Start);
      unitCostLabel.BaseColor = unitCostLabel.Color = GUIManager.GrayLabelColor;
      unitCost.AddChild(unitCostLabel);
      // Placeholder values; SetStructure resets them to "--" or to real values.
      _unitCost = new Label(Screen, "120", Anchor.Start);
      _unitCost.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
      _unitCost.BaseColor = _unitCost.Color = GUIManager.GameTextColor;
      unitCost.AddChild(_unitCost);

      BoxGroup supply = new BoxGroup(Screen, Orientation.Horizontal, -8, Anchor.Start);
      statsValues.AddChild(supply);
      Label supplyLabel = new Label(Screen, Localization.Get(ArmadaData.LocString.Help_Supply), Anchor.Start);
      supplyLabel.BaseColor = supplyLabel.Color = GUIManager.GrayLabelColor;
      supply.AddChild(supplyLabel);
      _supply = new Label(Screen, "3", Anchor.Start);
      _supply.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
      _supply.BaseColor = _supply.Color = GUIManager.GameTextColor;
      supply.AddChild(_supply);
      
    }

    protected internal override void UpdateContentSize()
    {
      base.UpdateContentSize();
      // The reported size is taken from the inner vertical group alone, not from this group's
      // other children.
      ContentWidth = _content.ContentWidth;
      ContentHeight = _content.ContentHeight;
    }

    public void SetStructure(StructureData structureData)
    {
      // The same structure or null returns early, so text and layout stay as they were.
      if (structureData == _curData || structureData == null)
        return;

      _curData = structureData;

      if (_curData != null)
      {
        _cost.Text = _curData.BuildCost.ToString();
        _time.Text = _curData.BuildTime.ToString();

        if (_title != null)
        {
          _title.Text = _curData.LongName;
          // use a smaller font if the string is too big to fit the label
          _title.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold33];
          if (_title.Font.MeasureString(_title.Text).X * _scale > _title.LayoutRect.Width)
          {
            _title.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold28];
            if (_title.Font.MeasureString(_title.Text).X * _scale > _title.LayoutRect.Width)
            {
              _title.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold26];
            }
          }
        }

        // The dashes stay for structures without production data and for summon producers.
        _unitCost.Text = "--";
        _supply.Text = "--";

        // Producers that do not summon show their ProductionCost and, as supply, MaxSpawnedAtOnce.
        BehaviorDataProduction prodData = _curData.GetBehavior<BehaviorDataProduction>();
        if (prodData != null)
        {
          if (_attack != null)
          {
            _attack.Text = ((prodData.GetProductionData()) as BuildableData).Damage.ToString(); 
            _defense.Text = ((prodData.GetProductionData()) as BuildableData).Health.ToString();
          }
          if (!prodData.Summon)
          {
            _unitCost.Text = _curData.ProductionCost.ToString();
            _supply.Text = prodData.MaxSpawnedAtOnce.ToString();
          }
        }
        else
        {
          if (_attack != null)
          {
            _attack.Text = _curData.Damage.ToString();
            _defense.Text = _curData.Health.ToString();
          }
        }
      }
      // Layout runs again so the new text widths and title font take effect.
      DoLayout(LayoutRect);
    }

    public override void Draw()
    {
      // if we don't need to scale, just call base directly
      if (_scale == 1.0f)
      {
        base.Draw();
        return;
      }

      // otherwise we need to pause the current spritebatch and build a new custom one
      GraphicsManager.End(0);

      // The transform moves the centre to the origin, scales, then moves it back, so the panel
      // shrinks or grows about its own centre; e.g. with centre (400,300) and scale 0.5, (500,300)
      // maps to (450,300).
      Matrix scaleToCenter = Matrix.Identity;
      scaleToCenter.Translation += new Vector3(-LayoutRect.Center.X, -LayoutRect.Center.Y, 0);
      scaleToCenter = scaleToCenter * Matrix.CreateScale(_scale);
      scaleToCenter.Translation += new Vector3(LayoutRect.Center.X, LayoutRect.Center.Y, 0);
      // GameMatrix is applied last, after the local scaling, as it is in the normal batch.
      scaleToCenter = scaleToCenter * Screen.Game.GameMatrix;

      // The batch keeps deferred sorting and the scissor rasterizer state. After drawing, it is
      // ended and the normal batch is begun again with plain GameMatrix, so later drawing is
      // unaffected.
      GraphicsManager.Begin(0,
                                SpriteSortMode.Deferred,
                                null,
                                null,
                                null,
                                Screen.Game.ScissorRasterizerState,
                                null,
                                scaleToCenter);

      // draw the scaled version
      base.Draw();

      // pause the scaled version
      GraphicsManager.End(0);

      // unpause the normal version
      GraphicsManager.Begin(0,
                                SpriteSortMode.Deferred,
                                null,
                                null,
                                null,
                                Screen.Game.ScissorRasterizerState,
                                null,
                                Screen.Game.GameMatrix);
    }
  }
}
