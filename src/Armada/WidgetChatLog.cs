/*
 * Keeps a newest-first list of lines gathered from world message events, player join and leave
 * events in PVP sessions, and lobby chat. It draws them upward from the bottom of its rect. Each
 * new line restarts a hold of 8 units of elapsed time; when the hold runs out, the whole list
 * fades over 0.8 units and is then cleared. The constructor makes the subscriptions, and session
 * disposal releases them together. The lobby chat subscription can also be dropped and restored on
 * its own.
 */
using Armada.Graphics;
using Armada.Network;
using Armada.Utils;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using NuclearWinter.UI;

namespace Armada
{
    public class WidgetChatLog : Group
    {
        /// <summary>
        /// One drawn line; NameColor is used only when SenderName is not empty.
        /// </summary>
        private struct Message
        {
            public int PlayerIndex;
            public string SenderName;
            public string MessageText;
            public Color NameColor;
            public Color MessageColor;
        }

        private List<Message> _messages = new List<Message>();

        /// <summary>
        /// Fade length. Draw uses alpha = 1 - _currentFade / MAX_FADE, so 0.4 into the fade the
        /// lines are drawn at half alpha.
        /// </summary>
        private const float MAX_FADE = 0.8f;
        private const float TIME_TO_FADE = 8;
        public const int DEFAULT_HEIGHT = 180;

        /// <summary>
        /// Progress of the fade from 0 to MAX_FADE; reset to 0 whenever a line is added.
        /// </summary>
        private float _currentFade = 0;
        /// <summary>
        /// Hold left before fading starts; counts down only while FadeOutMessages is true.
        /// </summary>
        private float _currentFadeTimer = 0;

        /// <summary>
        /// When false the hold stops counting down, but a fade that has already started still runs
        /// to its end and clears the list.
        /// </summary>
        public bool FadeOutMessages = true;

        /// <summary>
        /// World messages are shown only for this player index or for index -1; it defaults to 0.
        /// </summary>
        public int ListenArmyId;

        private Session _session;
        private LobbyInterface _netInterface;

        public WidgetChatLog(Screen screen, Session session, LobbyInterface netInterface = null) : base(screen)
        {
            if (session == null)
            {
                throw (new ArgumentNullException("session"));
            }
            _session = session;

            _session.World.Events.MessageEvents.Listen(OnWorldMessage);
            // Listeners on the player group, the world and the lobby are removed only when the session
            // is disposed, not when this widget goes away.
            _session.SessionDisposedEvent.Listen(OnSessionDisposed);
            PlayerGroup.Active.OnAddPlayer.Listen(OnPlayerAddedEvent);
            PlayerGroup.Active.OnRemovePlayer.Listen(OnPlayerRemovedEvent);
            _netInterface = netInterface;
            ReSubscribeToNetworkEvents();
        }

        public void UnsubscribeFromNetworkEvents()
        {
            // Both subscription methods do nothing when the log was made without a lobby interface.
            if (_netInterface != null)
            {
                _netInterface.EventLobbyChatMessage.StopListening(OnLobbyChatMessage);
            }
        }

        public void ReSubscribeToNetworkEvents()
        {
            if (_netInterface != null)
            {
                _netInterface.EventLobbyChatMessage.Listen(OnLobbyChatMessage);
            }
        }

        public void OnSessionDisposed(object sender, EventArgs e)
        {
            PlayerGroup.Active.OnAddPlayer.StopListening(OnPlayerAddedEvent);
            PlayerGroup.Active.OnRemovePlayer.StopListening(OnPlayerRemovedEvent);
            _session.World.Events.MessageEvents.StopListening(OnWorldMessage);
            UnsubscribeFromNetworkEvents();
        }

        private void OnPlayerAddedEvent(object sender, Player player)
        {
            //Won't show a message about a spectator if the player is connected in a singleplayer game or a digital warfare lobby session
            if(this._session.Description.MissionType == SessionDescription.MissionTypes.PVP)
            {
                //Player is in silent mode that shouldn't show a message
                if (OptionsData.Active.Network.SilentPlayerIDs.Contains(player.Identity.NetId.Handle))
                    return;
                // Newest lines go to index 0, so Draw, which walks the list in order, puts them at
                // the bottom.
                _messages.Insert(0, new Message()
                {
                    MessageText = Localization.Format(ArmadaData.LocString.GameView_PlayerIsSpectating, player.Identity.Name),
                    MessageColor = Color.Red,
                    SenderName = string.Empty
                });
                _currentFadeTimer = TIME_TO_FADE;
                _currentFade = 0;
            }
        }

        private void OnPlayerRemovedEvent(object sender, Player player)
        {
            if (this._session.Description.MissionType == SessionDescription.MissionTypes.PVP)
            {
                //Player is in silent mode that shouldn't show a message
                if (OptionsData.Active.Network.SilentPlayerIDs.Contains(player.Identity.NetId.Handle))
                    return;

                CustomLobbyModel clientLobbyInfo = Singleton<LobbyManager>.Use.CustomLobbyModel;

                //Won't show a message about a spectator if the player is connected in a ranked lobby session
                if (clientLobbyInfo != null)
                {
                    bool rankedLobby = clientLobbyInfo.IsRankedLobby();
                    if (rankedLobby)
                    {
                        return;
                    }
                }

                // Bots leaving produce no line.
                if (player.IsBot == false)
                {
                    _messages.Insert(0, new Message()
                    {
                        MessageText = Localization.Format(ArmadaData.LocString.GameView_PlayerLeftLobby, player.Identity.Name),
                        MessageColor = Color.Red,
                        SenderName = string.Empty
                    });
                    _currentFadeTimer = TIME_TO_FADE;
                    _currentFade = 0;
                }
            }
        }

        private void OnWorldMessage(object sender, WorldEvents.EventArgsMessage args)
        {
            // Index -1 passes regardless of ListenArmyId.
            if (args.PlayerIndex != ListenArmyId && args.PlayerIndex != -1)
            {
                return;
            }

            if (args.MessageType == WorldEvents.WorldMessageType.Developer || args.MessageType == WorldEvents.WorldMessageType.AI)
            {
                if (!OptionsData.Active.Debugging.ShowDeveloperText)
                {
                    return;
                }
            }

            // Removing earlier lines with the same text moves a repeated message to the bottom
            // instead of stacking copies.
            _messages.RemoveAll(x => x.MessageText == args.Text);

            Color messageColor;

            messageColor = GUIManager.CalloutTextColor;

            _messages.Insert(0, new Message()
            {
                MessageText = args.Text,
                MessageColor = messageColor,
                SenderName = string.Empty
            });
            _currentFadeTimer = TIME_TO_FADE;
            _currentFade = 0;
        }

        private void OnLobbyChatMessage(object sender, MessageArgs args)
        {
            string start = "";

            // Team-only chat is dropped when it names a team that isn't local; with no team given
            // it is still shown, with the [TEAM] prefix.
            if (args.Type != null && ReactionChat.IsChatTeamOnly(args.Type.Value))
            {
                if (args.Team != null)
                {
                    if (PlayerGroup.Active.GetLocalTeams(_session).Contains(args.Team.Value) == false)
                        return;
                }

                start = "[TEAM]";
            }


            string player = args.Id.Name;

            // The local player's own lines read "You"; for example, their team line gets the
            // sender "[TEAM]You: ".
            if (args.Id == PlayerGroup.Active.LocalPlayer.Identity)
            {
                player = "You";
            }


            _messages.Insert(0, new Message()
            {
                SenderName = string.Format("{0}{1}: ", start, player),
                MessageText = args.Message,
                NameColor = Color.Beige,
                MessageColor = Color.Tan
            });
            _currentFadeTimer = TIME_TO_FADE;
            _currentFade = 0;
        }

       

        /// <summary>
        /// A new line sets the hold to 8; once the hold goes negative, _currentFade grows each
        /// update until it is clamped at 0.8, and then the list is cleared. The fade then stays at
        /// MAX_FADE, so alpha stays 0 until the next line resets it.
        /// </summary>
        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);

            if (FadeOutMessages == true)
                _currentFadeTimer -= _fElapsedTime;

            if (_currentFadeTimer < 0)
            {
                _currentFade += _fElapsedTime;
                _currentFade = Math.Min(_currentFade, MAX_FADE);
                // Math.Min makes _currentFade equal MAX_FADE exactly once reached, so this test
                // passes on that same update.
                if ((MAX_FADE - _currentFade) <= float.Epsilon)
                    _messages.Clear();
            }
        }

        public override void Draw()
        {
            base.Draw();

            // A left anchor means lines start 17 pixels in from the left edge; otherwise they are
            // right-aligned against the right edge.
            bool leftAnchored = AnchoredRect.Left != null;

            SpriteFont font = FontManager.GetFont(FontManager.GameFont.eHudChatFont);
            // One line's height, measured from a sample string; rows step by this plus 2 pixels.
            float messageHeight = font.MeasureString("TEST!").Y;

            float alpha = (1 - (_currentFade / MAX_FADE));

            int xStart;
            if (leftAnchored)
                xStart = LayoutRect.Left + 17;
            else
                xStart = LayoutRect.Right;

            Vector2 position = new Vector2(xStart, LayoutRect.Bottom - messageHeight);

            foreach (Message msg in _messages)
            {
                if (leftAnchored == false)
                {
                    // Only the message text width is subtracted; a sender name is then drawn from
                    // that point and shifts the text right by its width plus 2.
                    position.X -= font.MeasureString(msg.MessageText).X;
                }
                if (msg.SenderName != string.Empty)
                {
                    GraphicsManager.DrawString(0, font, msg.SenderName, position, msg.NameColor * alpha);
                    position.X += font.MeasureString(msg.SenderName).X + 2;
                }
                GraphicsManager.DrawString(0, font, msg.MessageText, position, msg.MessageColor * alpha);
                if (leftAnchored)
                    position.X = LayoutRect.Left + 17;
                else
                    position.X = LayoutRect.Right;
                position.Y -= messageHeight + 2;
                // The check runs after drawing, so the first line is always drawn, and drawing
                // stops once the next row would start above the rect's top.
                if (position.Y < LayoutRect.Top)
                {
                    return;
                }
            }
        }
    }
}
