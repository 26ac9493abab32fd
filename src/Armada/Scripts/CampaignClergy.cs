/*
 * Runs the ARCHIMEDES hub. PostLoad loads the archimedes missions plus the campaign and testing
 * worlds when the first mission is absent. StartOnce spawns and places the commander, applies door
 * groups from AM save keys, silences the throne-room moose until mission 3 is done, and freezes
 * non-commander actors. Start marks the hub active and plays music. Update plays one arrival line
 * about a second into a Game session and refreshes the replay or warp hint each frame.
 */
using ArmadaData;

namespace Armada.Scripts
{
    public class CampaignClergy : HubScript
    {
        /// <summary>
        /// Counts down from one second. The arrival line fires on the first frame the value reaches
        /// zero or below and is never replayed, because the countdown requires a positive value.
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

            // If this mission world is absent, six mission worlds, four campaign hubs and the
            // testing world are all loaded.
            if (SessionIO.GetWorldByFilename("worlds/missions/archimedes_m01.xml") == null)
            {
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/archimedes_m01.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/archimedes_m02.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/archimedes_m03.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/archimedes_m04.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/archimedes_m05.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/archimedes_m06.xml"), GameRules.Usage.Game, false);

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
            // All three tests must pass: a non-zero saved point, ARCHIMEDES as the stored active
            // hub, and a grid cell inside the play area. Otherwise SpawnCommander's placement
            // stands.
            if (worldPosition != FPoint.Zero && SaveData.GetActiveHub() == SaveData.Hub.ARCHIMEDES && World.IsInPlayArea(World.GetGridPosition(worldPosition)))
            {
                commander.WorldPosition = worldPosition;
            }

            // open doors for unlocked missions
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.AM_m01_Complete), "throneroom");
            // Throne room and feast share the m01 key, and bath and sleep room share m02. No door
            // group here is tied to m03.
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.AM_m01_Complete), "feast");
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.AM_m02_Complete), "bath");
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.AM_m02_Complete), "sleeproom");
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.AM_m04_Complete), "kitchen");
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.AM_m05_Complete), "crypt");

            // clear the moose guard's dialog if mission 3 hasn't been completed
            if (!SaveData.IsUnlocked(SaveData.SaveDataKey.AM_m03_Complete))
            {
                // Each moose in the group has its NPC dialog emptied. Null members and members
                // without a dialog component are skipped.
                var moose = GetGroup("throneroom_moose");
                foreach (GameplayEntity m in moose)
                {
                    if (m != null)
                        m.DialogComponent?.NPCDialog.Clear();
                }
            }

            // freeze movement for certain entities
            foreach (Actor actor in World.EntityActors)
            {
                // Applied to every actor whose data is not a commander, regardless of its group.
                if (!actor.GetData().IsCommander)
                    actor.FreezeMovement = true;
            }
        }

        public override void Start(SessionDescription description) {
            base.Start(description);
            SaveData.SetActiveHub(SaveData.Hub.ARCHIMEDES);
            Singleton<MusicManager>.Use.PlayHub(description.Players[0].Faction.Data.Faction);
        }

        public override void Update(FInt dt) {
            base.Update(dt);

            // With dt near 0.0167 (60 frames per second), the value crosses zero after about 60
            // frames. Outside Game usage the countdown never advances.
            if (_session.Rules.CurrentSessionUsage == GameRules.Usage.Game && _spawnDialogTimer > 0)
            {
                _spawnDialogTimer = _spawnDialogTimer - dt;
                if (_spawnDialogTimer <= 0)
                {
                    _playerArmy.Commander.VoiceOver.Speak(LocString.AM_VO_SpawnHub, DialogType.CommanderBarkFlavor, 3, null);
                    _playerArmy.Commander.VoiceOver.SuppressSpeech(true, true);
                }
            }
            // Only retry and warp dialogs produce a hint in this hub. With neither, the text stays
            // null for the frame.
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
