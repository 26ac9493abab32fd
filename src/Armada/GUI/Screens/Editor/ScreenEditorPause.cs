using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using ArmadaData;
using static ArmadaData.Bindings;
using Glide;

namespace Armada.GUI.Screens.Editor
{
    public partial class ScreenEditorPause : ScreenButtonList<EditorView>
    {
        private Session _session;
        private EditorController _controller;

#if false // built from ScreenEditorPause.Workshop.cs
        public ScreenEditorPause(EditorView hud, EditorController controller, Session session) :
            base(hud, PaneStyle.Small, new Point2(0, 0), new Point2(350, 425), false, "")
        {
            _session = session;
            _controller = controller;
            Contents.AddButton(Localization.Get(LocString.PM_ResumeGame), AudioManager.ButtonStyle.Normal, ResumeGame);
            Contents.AddButton(Localization.Get(LocString.ED_SaveWorld), AudioManager.ButtonStyle.Normal, SaveWorld);
            Contents.AddButton(Localization.Get(LocString.PM_Quit), AudioManager.ButtonStyle.Main, QuitGame);
            // Setup Anchored Rect
            RemoveChild(Contents);
            AddChild(Contents);
            UpdateContentSize();
            // With Height 425 the target y is (int)137.7 + 50 = 187.
            Contents.AnimateToPos = new Point2(325, (int)(Height * 0.324) + 50);
            Contents.ReturnToPos = new Point2(325, Screen.Height + 200);
            Contents.AnchoredRect = AnchoredRect.CreateTopCentered(Screen.Height + 200, 300, Screen.Height);
        }
#endif

        public override Tween Show()
        {
            // The fade and quick hide applied here are undone by ShowFast in Dismiss.
            Manager.ShowFade();
            Manager.HideFast();
            return base.Show();
        }

        public override Tween Hide()
        {
            Manager.HideFade();
            return base.Hide();
        }

        private void ResumeGame(NuclearWinter.UI.Button origin)
        {
            Dismiss();
        }

        private void SaveWorld(NuclearWinter.UI.Button origin)
        {
            // The current file name without its extension pre-fills the entry.
            string defaultName = Path.GetFileNameWithoutExtension(_session.Description.Filename);
            // These sizes feed the entry pane's position below, e.g. on a 1920x1080 screen it
            // starts at (755, -684) and settles at (755, 198).
            Width = 411;
            Height = 684;
            Manager.Push(new ScreenTextEntry(Manager, Localization.Get(LocString.ED_ChooseWorldName,""), new Rectangle(Screen.Width / 2 - Width / 2, -Height, 411, 684),
                new Point2(Screen.Width / 2 - Width / 2, Screen.Height / 2 - Height / 2), OnSelectWorldName, null, PaneStyle.None, defaultName));
        }
        void OnSelectWorldName(string name)
        {
            // The comparison is case-sensitive, so only exactly "mod" becomes "mod-map".
            if (name.Equals("mod"))
            {
                name += "-map";
            }
            _controller.DoSave(name);
        }

#if false // built from ScreenEditorPause.Workshop.cs
        private void PublishToWorkshop(NuclearWinter.UI.Button origin)
        {
        }
#endif

        protected override void Dismiss()
        {
            // Only the topmost popup may close, so Escape or B pressed while the name entry is
            // open does not also dismiss this menu underneath it.
            if (Manager.TopMostPopup != this)
            {
                return;
            }
            base.Dismiss();
            Singleton<AudioManager>.Use.PlayCue("event:/ui/game_unpause");
            Manager.ShowFast();
        }

        private void QuitGame(NuclearWinter.UI.Button origin)
        {
            Manager.GameManager.GameStateMgr.SwitchState(Manager.GameManager.StateShell);
        }

        public override void HandleInput(float _fElapsedTime)
        {
            if (Screen.IsActive)
            {
                // You can close this menu with the pause button (Start/escape) or the B button by itself
                if (Singleton<GameInputManager>.Use.WasActionJustPressed(GameActions.Pause, (int)Screen.Game.PlayerInCharge.GetValueOrDefault())
                    || Screen.Game.InputMgr.WasButtonJustPressed(Buttons.B, Screen.Game.PlayerInCharge.GetValueOrDefault())
                    || Screen.Game.InputMgr.WasKeyJustPressed(Keys.Escape))
                {
                    Dismiss();
                }
            }
            // The base handler runs even when this screen is inactive.
            base.HandleInput(_fElapsedTime);
        }
    }
}
