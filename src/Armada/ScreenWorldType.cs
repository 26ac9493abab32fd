/*
 * A list popup offering three map sources, each leading to its own selection screen. Standard maps
 * open the world generator. Its result is forwarded to the callback, and this list dismisses
 * itself as well. Editor maps are listed only in some lobbies. Workshop maps need the platform
 * API; without it a login prompt is shown instead. A choice of editor or workshop map reaches the
 * callback with an empty seed and the show-map flag set.
 */
using NuclearWinter.UI;
using ArmadaData.Entities;
using System;

namespace Armada
{
    public class ScreenWorldType : ScreenButtonList<GUIShell>
    {
        public ScreenWorldType(GUIShell manager, SessionDescription defaultSelected, string defaultSeed, bool showMap, bool allowLocal, Action<SessionDescription, string, bool> callback)
            : base(manager, PaneStyle.Small, new ArmadaData.Point2(300, -manager.PopupScreen.Height), new ArmadaData.Point2(810, 400), false, ArmadaData.Localization.Get(ArmadaData.LocString.MapSelection_GameType))
        {
            var cancel = new ButtonHint(Screen, Microsoft.Xna.Framework.Input.Buttons.B, ArmadaData.Localization.Get(ArmadaData.LocString.CANCEL), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, (b, gp) =>
            {
                Dismiss();
            });

            AddButtonHint(cancel);

            var selection = AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.Standard_Map), AudioManager.ButtonStyle.Main, (h) =>
            {
                // The generator dismisses itself after calling back, and this wrapper then
                // dismisses the type list, so both popups close.
                var worldGen = new ScreenWorldGen(manager, defaultSelected, defaultSeed, showMap, (d, s, b) =>
                {
                    callback(d, s, b);
                    Dismiss();
                });

                Manager.Push(worldGen);
            });

             // Editor maps are offered only when local maps are allowed and the active lobby is not an
             // online game.
             if (allowLocal && !Singleton<Network.LobbyManager>.Use.ActiveLobby.IsOnlineGame)
             {
                 var editor = AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.Editor_Map), AudioManager.ButtonStyle.Normal, (b) =>
                 {

                     var screen = new ScreenCustomWorldSelection(this.Manager, (d) =>
                     {
                         // A null result means nothing was picked; the list then stays open.
                         if (d != null)
                         {
                            callback(d, "", true);
                             Dismiss();
                         }
                     });

                    Manager.Push(screen);
                 });
             }

            var workshop = AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.Workshop_Map), AudioManager.ButtonStyle.Normal, (b) =>
            {


                // When the platform API is unavailable, the workshop browser is not opened and a
                // login prompt is pushed instead.
                if(PlatformManager.Use.APIOkay)
                {
                    var screen = new ScreenWorkshopSelection(this.Manager, (d) =>
                    {
                        if (d != null)
                        {
                    callback(d, "", true);
                            Dismiss();
                        }
                    });

                    Manager.Push(screen);
                }
                else
                {
                    string message = ArmadaData.Localization.Get(ArmadaData.LocString.MM_LogIntoSteamPrompt);
                    ScreenMessage<GUIShell> loginPrompt = new ScreenMessage<GUIShell>(Manager, message, PaneStyle.Confirm);
                    Manager.Push(loginPrompt);
                }
            });
        }
    }
}
