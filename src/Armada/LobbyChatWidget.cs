/*
 * A lobby chat box with an edit line at the bottom and a chat log above it. It sends entered text
 * out through OnLobbyChatSent and keeps placeholder text in the line while the line is unfocused.
 * It opts out of gamepad navigation, and Escape hands focus back to ReturnHighlightWidget or the
 * screen root. Hit testing skips it while the edit line is hidden. Show and Hide switch its
 * visibility and turn the chat log's network subscription off and back on.
 */
using ArmadaData;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using NuclearWinter.UI;
using Armada.Network;
using NuclearWinter;

namespace Armada
{
    public class LobbyChatWidget : AnimatedGroup
    {
        private float _textAreaFadeOut;
        private const int TEXT_AREA_MAX_FADEOUT = 15;

        public Action<int, string> OnLobbyChatSent;
        public Widget ReturnHighlightWidget;

        public DataTexture _background;

        private List<string> messages;
        UIFont _font;

        private EditBox _textArea;
        private Panel _chatLogPanel;
        private WidgetChatLog _chatLog;


        public LobbyChatWidget(Screen screen, LobbyInterface netInterface, Session session) :
            base(screen)
        {
            _font = Screen.Style.Fonts[(int)FontManager.GameFont.eHudChatFont];


            _chatLogPanel = new Panel(Screen, null);
            // Panel and log both leave 40 pixels at the bottom for the 30-pixel edit line.
            _chatLogPanel.AnchoredRect = AnchoredRect.CreateFull(0, 0, 0, 40);
            _chatLogPanel.DoClipping = true;
            _chatLogPanel.EnableScrolling = true;
            _chatLogPanel.Scrollbar.ScrollToBottom = true;
            AddChild(_chatLogPanel);
            // Added but hidden; the chat log below is the visible history.
            _chatLogPanel.Visible = false;

            _chatLog = new WidgetChatLog(Screen, session);
            _chatLog.AnchoredRect = AnchoredRect.CreateFull(0, 0, 0, 40);
            AddChild(_chatLog);

            _textArea = new EditBox(Screen, "Press T to Chat");
            // Padding is set on the screen's style object, not on this box, so other edit boxes
            // using that style get it too.
            Screen.Style.EditBoxPadding = new Box(5);
            _textArea.EnableScrolling = false;
            _textArea.Frame = null;
            _textArea.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, 30);
            _textArea.CanBeEscapeCleared = true;
            _textArea.TextColor = GUIManager.MenuTextColor;
            AddChild(_textArea);

            // On Enter, only non-blank text is sent, tagged with the keyboard player's index, and
            // the line is cleared either way.
            _textArea.ValidateHandler = (box) =>
            {
                if (!String.IsNullOrWhiteSpace(box.Text) &&
                OnLobbyChatSent != null)
                    OnLobbyChatSent.Invoke((int)Screen.Game.InputMgr.KeyboardPlayerIndex.Value, box.Text);

                _textArea.Text = "";
            };
        }

        public void UnsubscribeFromNetworkEvents()
        {
            _chatLog.UnsubscribeFromNetworkEvents();
        }

        public void ResubscribeToNetworkEvents()
        {
            _chatLog.ReSubscribeToNetworkEvents();
        }

        /// <summary>
        /// Returning null here and for the first focusable descendant keeps gamepad navigation from
        /// moving into or across this widget.
        /// </summary>
        public override Widget GetSibling(Direction _direction, Widget _child, int gamepadIndex)
        {
            return null;
        }

        public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
        {
            return null;
        }

        public void OnTextAdded(string text, Boolean entered)
        {
            _textAreaFadeOut = TEXT_AREA_MAX_FADEOUT;
        }

        public override Widget HitTest(Point _point)
        {
            if (!Visible)
                return null;

            if (!_textArea.Visible)
                return null;

            return base.HitTest(_point);
        }


        public override void Update(float elapsedTime)
        {
            base.Update(elapsedTime);
            // The placeholder is rewritten every frame while the line is unfocused, so unsent text
            // is lost when focus leaves.
            if (!_textArea.HasFocus)
                _textArea.Text = "Press T to Chat";
        }

        protected internal override void OnFocus(int gamepadIndex)
        {
            base.OnFocus(gamepadIndex);
            // Moves focus into the edit line and empties it, replacing the placeholder that Update
            // wrote.
            _textArea.Focus(-1);
            _textAreaFadeOut = TEXT_AREA_MAX_FADEOUT;
            _textArea.ClearSelection();
            _textArea.Text = "";
        }

        public void Show()
        {
            _chatLog.UnsubscribeFromNetworkEvents();
            Visible = true;
        }
        public void Hide()
        {
            _chatLog.ReSubscribeToNetworkEvents();
            Visible = false;
        }

        public override void Draw()
        {
            base.Draw();
        }

        public bool HasTextFocus()
        {
            return _textArea.HasFocus;
        }

        protected internal override void OnOSKeyPress(OSKey _key)
        {
            if (_key == OSKey.Escape)
            {
                // Escape moves focus to the widget the owner set, or to the root when none is set,
                // and the key is not passed to the base handler.
                Screen.Focus(ReturnHighlightWidget ?? Screen.Root, (int)PlayerInCharge);
                return;
            }
            base.OnOSKeyPress(_key);
        }
    }
}
