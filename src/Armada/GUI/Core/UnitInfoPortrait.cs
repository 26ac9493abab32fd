/*
 * Shows one structure's small portrait, tinted for a faction, and swaps it with a slide-and-fade
 * animation whenever a different structure is set. SetStructure first loads the portrait textures
 * so their sizes can be read. It then slides the old image aside while fading it out. In the
 * fade-out's completion callback it places the new texture off to one side, then slides it back to
 * rest while fading it in.
 */
using System;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using Armada.Graphics;
using Armada.GUI.Widgets;
using ArmadaData;

namespace Armada.GUI.Core
{
  public class UnitInfoPortrait : AnimatedGroup
  {
    public const int PORTRAIT_WIDTH = 200;
    public const int PORTRAIT_HEIGHT = 200;
    public const int PORTRAIT_STAT_BOX_WIDTH = 200;

    AnimatedImageHueShift _portrait;
    StructureData _curData;
    /// <summary>
    /// When true, both slide offsets are negative, so the image leaves and enters on the left; it
    /// is set from the constructor's flip argument.
    /// </summary>
    bool _animateFromLeft; 

    public UnitInfoPortrait(Screen screen, float scale, bool flip = false) : base(screen)
    {
      _animateFromLeft = flip;
      Scale = scale;
      // The single child image that every portrait swap reuses; its scale follows the group's
      // Scale.
      _portrait = new AnimatedImageHueShift(Screen, null, 1, true);
      AddChild(_portrait);
      _portrait.SetScale(Scale);
    }

    public void SetStructure(StructureData structureData, Faction faction)
    {
      // Setting the same structure again, or null, leaves the current portrait and any running
      // animation untouched.
      if (structureData == _curData || structureData == null)
        return;

      // load the textures so we can read their properties. If they aren't loaded they return values of 1
      structureData.Portrait.Get(true);
      structureData.PortraitHueMask.Get(true);
      structureData.SmallPortrait.Get(true);
      structureData.SmallPortraitHueMask.Get(true);

      if (_portrait != null)
      {
        // first we fade out the old icon
        float fadeOutTime = 0.05f;
        // The slide-out goes twice as far as the slide-in starting offset: 100 and 50 pixels to
        // the right when not flipped.
        int slideOutDist = _animateFromLeft ? -100 : 100;
        int slideInDist = _animateFromLeft ? -50 : 50;
        float slideInTime = 0.15f;

        // The old image is only slid away if a structure was already shown and has a texture.
        if (_curData != null && _portrait.Texture != null)
        {
          var portraitTween = _portrait.AnimateTo((int)((LayoutRect.Width / 2 - structureData.SmallPortraitOffset.X * Scale)) + slideOutDist, _portrait.Y, fadeOutTime, 0);
          portraitTween.Ease(UIUtils.EaseOutExtraHard);
        }

        if (faction != null)
        {
          // The texture is swapped in the fade-out's completion callback, so the old image is
          // already invisible when it is replaced; with a null faction no swap happens.
          var portraitFade = _portrait.FadeOut(fadeOutTime, 0, () =>
          {
            if (structureData.SmallPortrait != null)
            {
              _portrait.DataTex = structureData.SmallPortrait;
              // Starts slideInDist away from the resting x, and the tween below moves it back;
              // e.g. width 400, offset 50, scale 1, not flipped: it starts at 200 and ends at 150.
              _portrait.X = (int)((LayoutRect.Width / 2 - structureData.SmallPortraitOffset.X) * Scale) + slideInDist;
              _portrait.Y = (int)((_portrait.DataTex.Height - structureData.SmallPortraitOffset.Z) * Scale);
              _portrait.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(_portrait.X, _portrait.Y, (int)(_portrait.DataTex.Width * Scale), (int)(_portrait.DataTex.Height * Scale));
              _portrait.SetMaskAndHue(structureData.SmallPortraitHueMask, faction);
              var portraitTween = _portrait.AnimateTo((int)((LayoutRect.Width / 2 - structureData.SmallPortraitOffset.X) * Scale), _portrait.Y, slideInTime, 0);
              portraitTween.Ease(UIUtils.EaseOutExtraHard);
              var portraitFade = _portrait.FadeIn(slideInTime, 0, null);
              portraitFade.Ease(UIUtils.EaseOut);
            }
          });
          portraitFade.Ease(UIUtils.EaseOutHard);
        }
      }

      // Recorded even when no animation runs, so a repeated call with the same data returns early.
      _curData = structureData;
      DoLayout(LayoutRect);
    }

    public void OnCardChanged(object sender, EventArgs args)
    {      
    }
  }
}
