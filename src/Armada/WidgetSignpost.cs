using NuclearWinter.UI;
using ArmadaData;

namespace Armada
{
    /// <summary>
    /// Displays text (typically story) at the top of the screen for a specified duration.
    /// </summary>
    public class WidgetSignpost : AnimatedGroup
    {
        Label _text;
        /// <summary>
        /// Reads and writes go straight through to the label; the widget keeps no copy of the text.
        /// </summary>
        public string Text
        {
            get { return _text.Text; }
            set { _text.Text = value; }

        }

        public WidgetSignpost(Screen screen) : base(screen)
        {
            Image bg = new ArmadaImage(Screen, "ui/menus/campaign_missioninfobg", true);
            AddChild(bg);

            _text = new Label(Screen, "", Anchor.Center);
            _text.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
            AddChild(_text);
        }
    }
}
