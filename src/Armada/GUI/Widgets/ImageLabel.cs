/*
 * A widget that draws a text label over an image, with an optional overlay texture drawn on top at
 * the image's position. Its content size comes from the image. SetTextPosition places the label at
 * a fixed offset, and Text reads and writes the label's text.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using Armada.GUI.Core;
using Armada.Graphics;
using ArmadaData;

namespace Armada.GUI.Widgets
{
  public class ImageLabel : AnimatedGroup
  {
    public Label Label;
    public ArmadaImage Image;
    /// <summary>
    /// The y offset is stored in Z, and SetTextPosition reads it back from there.
    /// </summary>
    Point2 _textPosition;
    public DataTexture Overlay;

    public string Text
    {
      get { return Label.Text; }
      set { Label.Text = value; }
    }

    public ImageLabel(Screen screen, DataTexture textureFile, string text, Color textColor, UIFont font, bool bStretch=false) : base(screen)
    {
      Image = new ArmadaImage(screen, textureFile, bStretch);
      AddChild(Image);

      Label = new Label(screen, text, textColor);
      Label.BaseColor = textColor;
      AddChild(Label);

      Label.Font = font;

      ContentWidth = Image.ContentWidth;
      ContentHeight = Image.ContentHeight;
    }

    public void SetTextPosition(int x, int y)
    {
      _textPosition = new Point2(x, y);
      // The label box spans the image's full size starting at the offset, so the text is aligned
      // relative to the image.
      Label.AnchoredRect = AnchoredRect.CreateFixed(_textPosition.X, _textPosition.Z, Image.ContentWidth, Image.ContentHeight);
    }

    public void SetTextColor(Color color)
    {
      Label.BaseColor = color;
      Label.Color = color;
    }

    public override void Draw()
    {
      // A hidden widget draws neither its children nor the overlay.
      if (!Visible)
        return;
      base.Draw();
      if (Overlay != null)
      {
        var overlayTex = Overlay.Get();
        // When the image is not stretched, the overlay is centred on the image's layout rect at
        // the image's content size, shifted by the top-left padding. When stretched, it fills the
        // layout rect minus padding. Both cases reuse the image's source rect and flip, and its
        // colour multiplied by this widget's Opacity.
        if (!Image.Stretch)
          Screen.Game.Draw(overlayTex.Texture, new Rectangle(Image.LayoutRect.Center.X - Image.ContentWidth / 2 + Image.Padding.Left, Image.LayoutRect.Center.Y - Image.ContentHeight / 2 + Image.Padding.Top, Image.ContentWidth, Image.ContentHeight), Image.SrcRect, Image.Color * Opacity, 0, Vector2.Zero, Image.Flip ? SpriteEffects.FlipHorizontally : SpriteEffects.None, 0);
        else
          Screen.Game.Draw(overlayTex.Texture, new Rectangle(Image.LayoutRect.X + Image.Padding.Left, Image.LayoutRect.Y + Image.Padding.Top, Image.LayoutRect.Width - Image.Padding.Horizontal, Image.LayoutRect.Height - Image.Padding.Vertical), Image.SrcRect, Image.Color * Opacity, 0, Vector2.Zero, Image.Flip ? SpriteEffects.FlipHorizontally : SpriteEffects.None, 0);
      }
    }
  }
}
