/*
 * Runs the HOPPER hub. PostLoad loads the hopper missions with the campaign and testing worlds
 * when the first mission is missing. StartOnce spawns the commander, restores a saved position
 * only if it belongs to this hub and lies in its play area, opens door groups from HR keys plus
 * one QM key, and freezes non-commander actors. Start marks the hub active and plays faction
 * music. Update plays a one-time arrival line and sets the replay or warp hint.
 */
using ArmadaData;

namespace Armada.Scripts
{
    public class CampaignCommoners : HubScript
    {
        /// <summary>
        /// Seconds left before the arrival line. Once it drops to zero or below it stays there, so
        /// the line is spoken only once.
        /// </summary>
        private FInt _spawnDialogTimer = (FInt)1;

        public override bool UseCommanderVO
        {
            get
            {
                return false;
            }
        }
        public override bool ShowHud
        {
            get
            {
                return false;
            }
        }

        public override void PostLoad(Session session, World world)
        {
            base.PostLoad(session, world);

            // One lookup guards eleven loads. When the first mission world is already present,
            // none of them is repeated.
            if (SessionIO.GetWorldByFilename("worlds/missions/hopper_m01.xml") == null)
            {
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/hopper_m01.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/hopper_m02.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/hopper_m03.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/hopper_m04.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/hopper_m05.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/hopper_m06.xml"), GameRules.Usage.Game, false);

                SessionIO.Load(Filesystem.GetModFile("worlds/campaign/campaign_capitalists.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/campaign/campaign_commoners.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/campaign/campaign_military.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/campaign/campaign_clergy.xml"), GameRules.Usage.Game, false);

                SessionIO.Load(Filesystem.GetModFile("worlds/campaign/campaign_testing.xml"), GameRules.Usage.Game, false);
            }
        }

        public override void StartOnce(SessionDescription description) {
            base.StartOnce(description);

            FPoint worldPosition = SaveData.GetCommanderWorldPosition();
            Actor commander = SpawnCommander(0, true);
            // The HOPPER check keeps a position saved in another hub from being applied here. A
            // zero point or one outside the play area is also ignored.
            if (worldPosition != FPoint.Zero && SaveData.GetActiveHub() == SaveData.Hub.HOPPER && World.IsInPlayArea(World.GetGridPosition(worldPosition)))
            {
                commander.WorldPosition = worldPosition;
            }

            // open doors for unlocked missions
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.HR_m01_Complete), "market");
            // The food court needs both HR_m02 and HR_m03, while the bathroom door needs only
            // HR_m03. Finishing m03 before m02 therefore opens the bathroom but not the food
            // court.
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.HR_m02_Complete) && SaveData.IsUnlocked(SaveData.SaveDataKey.HR_m03_Complete), "foodcourt");
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.HR_m03_Complete), "bathroomdoor");
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.HR_m04_Complete), "cavern");
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.HR_m05_Complete), "kasha");
            // HR_m06, the last mission of this set, gates the warp_military group.
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.HR_m06_Complete), "warp_military");

            // warp_clergy depends on QM_m06, a key from the quartermaster missions, not on this
            // hub's own progress.
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.QM_m06_Complete), "warp_clergy");


            // freeze movement for certain entities
            foreach (Actor actor in World.EntityActors)
            {
                // Every actor whose data is not a commander is frozen.
                if (!actor.GetData().IsCommander)
                    actor.FreezeMovement = true;
            }
        }

        public override void Start(SessionDescription description) {
            base.Start(description);

            SaveData.SetActiveHub(SaveData.Hub.HOPPER);

            Singleton<MusicManager>.Use.PlayHub(description.Players[0].Faction.Data.Faction);
        }

        public override void Update(FInt dt) {
            base.Update(dt);

            // The countdown runs only in Game usage. With dt = 0.5, the value goes 1 → 0.5 → 0,
            // and the line plays on that second frame because the test is <= 0.
            if (_session.Rules.CurrentSessionUsage == GameRules.Usage.Game && _spawnDialogTimer > 0)
            {
                _spawnDialogTimer = _spawnDialogTimer - dt;
                if (_spawnDialogTimer <= 0)
                {
                    _playerArmy.Commander.VoiceOver.Speak(LocString.HR_VO_SpawnHub, DialogType.CommanderBarkFlavor, 3, null);
                    _playerArmy.Commander.VoiceOver.SuppressSpeech(true, true);
                }
            }
            // Reset every frame. A retry dialog wins over a warp dialog, and no hint shows while
            // the closest interactive's dialog is active.
            ButtonHintText = null;
            if (_playerArmy?.ClosestInteractive?.DialogComponent?.GetCurrentDialog()?.DialogType == DialogType.PersistentRetry && !_playerArmy.ClosestInteractive.DialogComponent.IsDialogActive)
            {
                ButtonHintAction = ArmadaData.Bindings.GameActions.BuildStructure;
                ButtonHintText = Localization.Get(ArmadaData.LocString.GameView_ReplayMissionHint, "");
            }
            else if (_playerArmy?.ClosestInteractive?.DialogComponent?.GetCurrentDialog()?.DialogType == DialogType.PersistentWarp && !_playerArmy.ClosestInteractive.DialogComponent.IsDialogActive)
            {
                ButtonHintAction = ArmadaData.Bindings.GameActions.BuildStructure;
                ButtonHintText = Localization.Get(ArmadaData.LocString.GameView_WarpHint, "");
            }
        }
    }
}
