/*
 * Drives one hub level. On load it makes sure the mission and campaign worlds are present. On
 * first start it spawns the commander, may restore a saved position, applies door and warp groups
 * from save keys and freezes the other actors. Start records this hub as the active one and plays
 * hub music for the first player's faction. Each frame Update counts down to a single arrival
 * voice line, then clears the button hint and sets it from the first case that matches, so the
 * hint follows whichever interactive is currently closest.
 */
using ArmadaData;

namespace Armada.Scripts
{
    public class CampaignCapitalists : HubScript
    {
        /// <summary>
        /// Seconds until the arrival line. It counts down from 1 in Update. Once it is at or below
        /// zero the &gt; 0 test stops the countdown, so the line plays once per script instance.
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

            // Only the first mission world is looked up. If it is missing, all eleven worlds (six
            // missions, four campaign hubs and the testing world) are loaded together, so a later
            // PostLoad finds it and skips the whole block.
            if (SessionIO.GetWorldByFilename(Filesystem.GetModFile("worlds/missions/bellafide_m01.xml")) == null)
            {
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/bellafide_m01.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/bellafide_m02.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/bellafide_m03.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/bellafide_m04.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/bellafide_m05.xml"), GameRules.Usage.Game, false);
                SessionIO.Load(Filesystem.GetModFile("worlds/missions/bellafide_m06.xml"), GameRules.Usage.Game, false);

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
            // A saved point is reused only if it is non-zero, was stored while BELLAFIDE was the
            // active hub, and maps to a grid cell in this world's play area. A point saved in
            // another hub is ignored, and the commander keeps its spawn position.
            if (worldPosition != FPoint.Zero && SaveData.GetActiveHub() == SaveData.Hub.BELLAFIDE && World.IsInPlayArea(World.GetGridPosition(worldPosition)))
            {
                commander.WorldPosition = worldPosition;
            }

            // open doors for unlocked missions
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.BF_m02_Complete), "officedoor");
            // The distillery and boar groups share the m03 key, and the bathroom and food storage
            // groups share m04, so each of those missions unlocks two groups at once.
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.BF_m03_Complete), "distillerydoor");
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.BF_m03_Complete), "boar");
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.BF_m04_Complete), "bathroomdoor");
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.BF_m04_Complete), "foodstorage");
            SetDoorGroupOpenIfUnlocked(SaveData.IsUnlocked(SaveData.SaveDataKey.BF_m05_Complete), "weaponscache");

            // Each warp group is paired with the sixth-mission key of a different campaign, so
            // which warps remain depends on progress in the QM, BF and HR mission sets.
            RemoveEntityGroupUnlessKeyIsUnlocked(SaveData.SaveDataKey.QM_m06_Complete, "warp_clergy");
            RemoveEntityGroupUnlessKeyIsUnlocked(SaveData.SaveDataKey.BF_m06_Complete, "warp_commoners");
            RemoveEntityGroupUnlessKeyIsUnlocked(SaveData.SaveDataKey.HR_m06_Complete, "warp_military");

            // freeze movement for certain entities
            foreach (Actor actor in World.EntityActors)
            {
                // Only actors whose data marks them as commanders are skipped, so every other
                // actor in the world is frozen in place.
                if (!actor.GetData().IsCommander)
                    actor.FreezeMovement = true;
            }
        }

        public override void Start(SessionDescription description) {
            base.Start(description);

            SaveData.SetActiveHub(SaveData.Hub.BELLAFIDE);

            Singleton<MusicManager>.Use.PlayHub(description.Players[0].Faction.Data.Faction);
        }

        protected override void HandleScriptEvent(object sender, string eventName) {
            base.HandleScriptEvent(sender, eventName);

        }

        public override void Update(FInt dt) {
            base.Update(dt);

            // Runs only in Game usage. Example with dt = 0.4: the timer goes 1 → 0.6 → 0.2 → -0.2,
            // so the line plays on the third frame and never repeats.
            if (_session.Rules.CurrentSessionUsage == GameRules.Usage.Game && _spawnDialogTimer > 0)
            {
                _spawnDialogTimer = _spawnDialogTimer - dt;
                if (_spawnDialogTimer <= 0)
                {
                    _playerArmy.Commander.VoiceOver.Speak(LocString.BF_VO_SpawnHub, DialogType.CommanderBarkFlavor, 3, null);
                    _playerArmy.Commander.VoiceOver.SuppressSpeech(true, true);
                }
            }
            // Cleared each frame so a hint disappears once nothing qualifies. A retry dialog takes
            // precedence over a warp dialog, and neither shows while the interactive's dialog is
            // already running.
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
            else if (!SaveData.IsUnlocked(SaveData.SaveDataKey.BF_m02_Complete))
            {
                // Reached only before BF_m02 is complete and when no persistent dialog matched.
                // The action is set even if the text below stays null, for example while a dialog
                // is active.
                ButtonHintAction = ArmadaData.Bindings.GameActions.BuildStructure;

                if (_playerArmy.ClosestInteractive != null && !_playerArmy.ClosestInteractive.DialogComponent.IsDialogActive)
                {
                    // Actors get the Talk hint; any other interactive gets Inspect.
                    if (_playerArmy?.ClosestInteractive is Actor)
                    {
                        ButtonHintText = Localization.Get(ArmadaData.LocString.GameView_Talk, "");
                    }
                    else if (_playerArmy?.ClosestInteractive != null)
                    {
                        ButtonHintText = Localization.Get(ArmadaData.LocString.GameView_Inspect, "");
                    }
                }
            }
        }
    }
}
