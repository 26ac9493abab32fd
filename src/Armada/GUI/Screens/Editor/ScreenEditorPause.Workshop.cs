#region

using Armada.Graphics;
using Armada.Network;
using ArmadaData;
using static ArmadaData.Bindings;
using ArmadaData.Entities;
using static ArmadaData.Entities.WorldGenData;
using Glide;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using Steamworks;
using System;
using System.Collections.Generic;
using System.IO;

#endregion

namespace Armada.GUI.Screens.Editor
{
    /// <summary>
    /// Pause menu over the map editor. Publishing goes through Steam UGC, and OnPublished is fired
    /// exactly once per attempt, on success or failure, so the "publishing" message can close.
    /// </summary>
    public partial class ScreenEditorPause : ScreenButtonList<EditorView>
    {
#if false // built from ScreenEditorPause.cs
        Session _session;
        private EditorController _controller;
#endif
        private SteamAPICall_t _createItemCall;
        private CallResult<CreateItemResult_t> _createItemCallback;
        private SteamAPICall_t _updateItemCall;
        private CallResult<SubmitItemUpdateResult_t> _updateItemCallback;
        private Utils.EventListener<EventArgsNetwork> OnPublished = new Utils.EventListener<EventArgsNetwork>();

        /// <summary>
        /// constructor
        /// </summary>
        public ScreenEditorPause(EditorView hud, EditorController controller, Session session) :
            base(hud, PaneStyle.Small, new Point2(0, 0), new Point2(350, 425), false, "")
        {
            _session = session;
            _controller = controller;

            Contents.AddButton(Localization.Get(LocString.PM_ResumeGame), AudioManager.ButtonStyle.Normal, ResumeGame);
            Contents.AddButton(Localization.Get(LocString.ED_SaveWorld), AudioManager.ButtonStyle.Normal, SaveWorld);
            Contents.AddButton(_session.PublishedId != 0 ? Localization.Get(ArmadaData.LocString.UpdatePublishedMap) : Localization.Get(ArmadaData.LocString.PublishToWorkshop), AudioManager.ButtonStyle.Normal, PublishToWorkshop);
            Contents.AddButton(Localization.Get(LocString.PM_Quit), AudioManager.ButtonStyle.Main, QuitGame);

            // Removing and re-adding Contents puts the button list last among the children.
            RemoveChild(Contents);
            AddChild(Contents);
            UpdateContentSize();

            Contents.AnimateToPos = new Point2(325, ((int)(Height * .324)) + 50);
            Contents.ReturnToPos = new Point2(325, Screen.Height + 200);
            Contents.AnchoredRect = AnchoredRect.CreateTopCentered(Screen.Height + 200, 300, Screen.Height);
        }

#if false // built from ScreenEditorPause.cs
        public override Tween Show()
        {
            // This fades the editor behind the menu and hides its HUD quickly. Hide and Dismiss
            // undo this.
            Manager.ShowFade();
            Manager.HideFast();
            return base.Show();
        }

        public override Tween Hide()
        {
            Manager.HideFade();
            return base.Hide();
        }

        private void ResumeGame(Button origin)
        {
            Dismiss();
        }

        private void SaveWorld(Button origin)
        {
            var currentName = Path.GetFileNameWithoutExtension(_session.Description.Filename);

            Width = 411;
            Height = 684;
            Manager.Push(new ScreenTextEntry(Manager, Localization.Get(LocString.ED_ChooseWorldName), new Rectangle((Screen.Width / 2) - (Width / 2), -Height, 411, 684), new Point2(Screen.Width / 2 - this.Width / 2, Screen.Height / 2 - this.Height / 2), OnSelectWorldName, null, PaneStyle.None, currentName));
        }

        private void OnSelectWorldName(string name)
        {
            // The exact name "mod" is saved as "mod-map". The comparison is case-sensitive, so
            // "Mod" is left unchanged.
            if (name.Equals("mod"))
                name += "-map";
            _controller.DoSave(name);
        }
#endif

        private void PublishToWorkshop(Button origin)
        {
            // Publishing needs the platform API to be available and the map to have been saved,
            // because the upload uses the saved file name.
            if (!PlatformManager.Use.APIOkay)
            {
                ScreenMessage<EditorView> errorMessage = new ScreenMessage<EditorView>(Manager,
                    Localization.Get(ArmadaData.LocString.Login_to_publish),
                    PaneStyle.Error,
                    () => { });
                Manager.Push(errorMessage);
                return;
            }

            if (string.IsNullOrEmpty(_session.Description.Filename))
            {
                ScreenMessage<EditorView> errorMessage = new ScreenMessage<EditorView>(Manager,
                    Localization.Get(ArmadaData.LocString.Save_to_publish),
                    PaneStyle.Error,
                    () => { });
                Manager.Push(errorMessage);
                return;
            }

            // Dismiss runs before the working message is pushed. Dismiss returns early unless this
            // pane is the topmost popup, so reversing the order would leave the pause menu open
            // behind it.
            Dismiss();
            var working = new ScreenMessageEvent<EditorView, EventArgsNetwork>(Manager, Localization.Get(ArmadaData.LocString.Publishing), false, OnPublished, (s, a) => { }, () => { });

            var publishedId = new PublishedFileId_t(_session.PublishedId);
            // A nonzero PublishedId means this map was already published. That item is updated in
            // place instead of creating a second workshop entry.
            if (_session.PublishedId != PublishedFileId_t.Invalid.m_PublishedFileId) //update existing
            {
                UpdateItem(publishedId, _session);
                return;
            }

            //steam workshop
            _createItemCallback = CallResult<CreateItemResult_t>.Create(delegate (CreateItemResult_t r, bool failure)
            {
                if (failure)
                {
                    OnPublished.FireEvent(this, new EventArgsNetwork());
                    return;
                }
                UpdateItem(r.m_nPublishedFileId, _session);
            });
            _createItemCallback.Set(_createItemCall = SteamUGC.CreateItem(_appId, EWorkshopFileType.k_EWorkshopFileTypeCommunity));
        }

        AppId_t _appId { get { return new AppId_t(0u /* Steam app id */); } }

        private void UpdateItem(PublishedFileId_t id, Session session)
        {
            string rootDir = Path.Combine(FilesystemManager.CurrentFileystem.GetLocalSavePath(), "workshop");
            string dir = Path.Combine(rootDir, Path.GetFileNameWithoutExtension(session.Description.Filename));
            // The new id is stored before saving. The copy in "worlds" then remembers it, and the
            // menu offers an update next time.
            session.PublishedId = id.m_PublishedFileId;
            // The session is written twice: once into a per-map folder under workshop, which is
            // uploaded as item content, and once into the normal worlds save.
            SessionIO.SaveSession(session, dir, null);
            SessionIO.SaveSession(session, "worlds", session.Description.Filename);
            // The preview image sits beside the content folder, not inside it. For "island.map"
            // the folder is workshop/island and the preview is workshop/island.png.
            string minimapFileName = Path.GetFileNameWithoutExtension(session.Description.Filename) + ".png";
            Manager.SaveMinimap(rootDir, minimapFileName);

            // Each setter result is ANDed in, so one failed setter skips the submit and the code
            // goes straight to firing OnPublished.
            bool bSuccess = true;
            UGCUpdateHandle_t updateHandle = SteamUGC.StartItemUpdate(_appId, id);
            // If the map has no display name, the file name is used as the title.
            bSuccess &= SteamUGC.SetItemTitle(updateHandle, string.IsNullOrEmpty(session.Description.Name) ? session.Description.Filename : session.Description.Name);
            List<String> tags = new List<string>();
            tags.Add("map");
            // Only the listed team setups get a player-count tag. Any other setup is published
            // with just "map".
            switch (session.Description.TeamConfig)
            {
                case WorldGenData.TeamConfig.FFA_2P:
                    tags.Add("2_player");
                    break;
                case WorldGenData.TeamConfig.FFA_3P:
                    tags.Add("3_player");
                    break;
                case WorldGenData.TeamConfig.FFA_4P:
                    tags.Add("4_player");
                    break;
                case WorldGenData.TeamConfig.Team_2v1:
                    tags.Add("2v1");
                    break;
                case WorldGenData.TeamConfig.Team_2v2:
                    tags.Add("2v2");
                    break;
                case WorldGenData.TeamConfig.Team_3v1:
                    tags.Add("3v1");
                    break;
            }
            bSuccess &= SteamUGC.SetItemTags(updateHandle, tags);
            bSuccess &= SteamUGC.SetItemDescription(updateHandle, session.Description.Description);
            bSuccess &= SteamUGC.SetItemContent(updateHandle, dir);
            bSuccess &= SteamUGC.SetItemPreview(updateHandle, Path.Combine(rootDir, minimapFileName));
            bSuccess &= SteamUGC.SetItemVisibility(updateHandle, ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPublic);

            if (bSuccess)
            {
                // The result of the submit is not checked. Success and failure both just fire
                // OnPublished.
                _updateItemCallback = CallResult<SubmitItemUpdateResult_t>.Create(delegate (SubmitItemUpdateResult_t r, bool failure)
                {
                    OnPublished.FireEvent(this, new EventArgsNetwork());
                });
                _updateItemCallback.Set(_updateItemCall = SteamUGC.SubmitItemUpdate(updateHandle, ""));
            }
            else
            {
                OnPublished.FireEvent(this, new EventArgsNetwork());
            }
        }

#if false // built from ScreenEditorPause.cs
        protected override void Dismiss()
        {
            // The pause menu only closes when it is the topmost popup. This stops Escape or B from
            // closing it while the name-entry or error screen is showing.
            if (Manager.TopMostPopup != this)
                return;
            base.Dismiss();
            Singleton<AudioManager>.Use.PlayCue("event:/ui/game_unpause", 1f, 0f, 1f);
            // This restores what Show hid with HideFast.
            Manager.ShowFast();
        }

        private void QuitGame(Button origin)
        {
            Manager.GameManager.GameStateMgr.SwitchState(Manager.GameManager.StateShell);
        }

        public override void HandleInput(float _fElapsedTime)
        {
            if (Screen.IsActive)
            {
                // The pause action, the B button or Escape all close the menu the same way Resume
                // does.
                var actionPause = Singleton<GameInputManager>.Use.WasActionJustPressed(GameActions.Pause, (int)Screen.Game.PlayerInCharge.GetValueOrDefault());
                var cancel = Screen.Game.InputMgr.WasButtonJustPressed(Buttons.B, Screen.Game.PlayerInCharge.GetValueOrDefault());
                var esc = Screen.Game.InputMgr.WasKeyJustPressed(Keys.Escape, false);

                if (actionPause || cancel || esc)
                {
                    Dismiss();
                }
            }
            base.HandleInput(_fElapsedTime);
        }
#endif
    }
}
