/*
 * Shows a reaction-chat menu with a title and four option labels stacked vertically. The widget's
 * width is fixed at construction to fit the widest translated chat message, and UpdateChatOptions
 * fills in the texts.
 */
using System;
using System.Linq;
using ArmadaData;
using ArmadaDebug;
using NuclearWinter.UI;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Armada
{
    public class WidgetReactionChat : Group
    {
        /// <summary>
        /// UpdateChatOptions reads exactly this many entries, so the sequence passed to it must
        /// hold at least four; any extra entries are ignored.
        /// </summary>
        const int NUM_CHAT_OPTIONS = 4;

        Label _title;
        Label[] _chatOptions = new Label[NUM_CHAT_OPTIONS];

        public WidgetReactionChat(Screen screen, int left, int top)
            : base(screen)
        {
            _title = new Label(screen, "", Anchor.Start);
            _title.Font = Screen.Style.Fonts[(int)FontManager.GameFont.eHudTitleFont];
            _title.AnchoredRect = AnchoredRect.CreateFixed(17, 12, 136, 30);
            AddChild(_title);

            BoxGroup chatGroup = new BoxGroup(screen, Orientation.Vertical, 0, Anchor.Start);
            AddChild(chatGroup);
            var font = screen.Style.Fonts[(int)FontManager.GameFont.eHudChatFont];
            var width = SetAnchoredRect(font, left, top);

            // Options start at y 50 and are spaced 40 px apart, so they sit at 50, 90, 130 and
            // 170, each 51 px tall.
            int y = 50;
            for (int x = 0; x < NUM_CHAT_OPTIONS; x++)
            {
                _chatOptions[x] = new Label(screen, "", Anchor.Start);
                _chatOptions[x].AnchoredRect = AnchoredRect.CreateFixed(68, y, width, 51);
                _chatOptions[x].Font = font;
                AddChild(_chatOptions[x]);
                y += 40;
            }
        }

        /// <summary>
        /// Measures every translated chat message and keeps the widest one plus the 68 px left
        /// margin, with 68 as the minimum. For example, a 200 px message gives 268. As a side
        /// effect it sets this widget's own rect to that width with a fixed height of 232.
        /// </summary>
        private int SetAnchoredRect(UIFont font, int left, int top)
        {
            var maxWidth = 68;
            foreach(var message in ReactionChat.ChatMessageLookup.Values)
            {
                var translated = ReactionChat.GetTranslatedChatMessage(message);
                var length = font.MeasureString(translated);
                maxWidth = Math.Max(maxWidth, 68 + (int)length.X);
            }

            AnchoredRect = AnchoredRect.CreateTopLeftAnchored(left, top, maxWidth, 232);
            return maxWidth;
        }

        public void UpdateChatOptions(string title, IEnumerable<string> chatOptions)
        {
            _title.Text = title;

            for (int x = 0; x < _chatOptions.Length; x++)
            {
                // ElementAt walks the sequence for each index.
                _chatOptions[x].Text = chatOptions.ElementAt(x);
            }
        }
    }
}
