/*
 * Hub script for the campaign warp zone. PostLoad registers the campaign mission and campaign
 * worlds with SessionIO. StartOnce spawns a commander whose speech is suppressed, and the
 * overrides turn off commander voice-over and the HUD. Stop is empty, so the base hub behaviour of
 * saving the commander position does not run here.
 */
using ArmadaData;
using static ArmadaDebug.DebugTools;

namespace Armada.Scripts
{
    public class CampaignWarpZone : HubScript
    {
        /// <summary>
        /// Mod-relative world paths, loaded in this order by PostLoad.
        /// </summary>
        private static readonly string[] CampaignWorldFiles =
        {
            "worlds/missions/bellafide_m01.xml",
            "worlds/missions/bellafide_m02.xml",
            "worlds/missions/bellafide_m03.xml",
            "worlds/missions/bellafide_m04.xml",
            "worlds/missions/bellafide_m05.xml",
            "worlds/missions/bellafide_m06.xml",
            "worlds/missions/hopper_m01.xml",
            "worlds/missions/hopper_m02.xml",
            "worlds/missions/hopper_m03.xml",
            "worlds/missions/hopper_m04.xml",
            "worlds/missions/hopper_m05.xml",
            "worlds/missions/hopper_m06.xml",
            "worlds/missions/quartermaster_m01.xml",
            "worlds/missions/quartermaster_m02.xml",
            "worlds/missions/quartermaster_m03.xml",
            "worlds/missions/quartermaster_m04.xml",
            "worlds/missions/quartermaster_m05.xml",
            "worlds/missions/quartermaster_m06.xml",
            "worlds/missions/archimedes_m01.xml",
            "worlds/missions/archimedes_m02.xml",
            "worlds/missions/archimedes_m03.xml",
            "worlds/missions/archimedes_m04.xml",
            "worlds/missions/archimedes_m05.xml",
            "worlds/missions/archimedes_m06.xml",
            "worlds/campaign/campaign_capitalists.xml",
            "worlds/campaign/campaign_commoners.xml",
            "worlds/campaign/campaign_military.xml",
            "worlds/campaign/campaign_clergy.xml",
            "worlds/campaign/campaign_testing.xml",
        };

        #region Public Interface

        public override bool UseCommanderVO { get { return false; } }
        public override bool ShowHud { get { return false; } }

        public override void PostLoad(Session session, World world)
        {
            base.PostLoad(session, world);
            // Only this one file is checked. If it is already registered, none of the list is
            // loaded, so a partly loaded set is not completed here.
            if (SessionIO.GetWorldByFilename("worlds/missions/hopper_m01.xml") == null)
            {
                foreach (var worldFile in CampaignWorldFiles)
                {
                    // Each path is resolved through the mod filesystem before loading, with Game
                    // usage.
                    SessionIO.Load(ArmadaData.Filesystem.GetModFile(worldFile), GameRules.Usage.Game, false);
                }
            }
        }

        public override void StartOnce(SessionDescription description)
        {
            base.StartOnce(description);
            // Faction index 0 is the same faction HubScript.Stop reads the commander from.
            var commander = SpawnCommander(0, true);
            commander.VoiceOver.SuppressSpeech(true, true);
        }

        /// <summary>
        /// Does not call base.Stop, so HubScript's saving of the commander position is skipped for
        /// this zone.
        /// </summary>
        public override void Stop()
        {
        }

        #endregion

        #region Protected Interface

        /// <summary>
        /// Only forwards to the base handler; no warp-zone-specific events are handled.
        /// </summary>
        protected override void HandleScriptEvent(object sender, string eventName)
        {
            base.HandleScriptEvent(sender, eventName);
        }

        #endregion
    }
}
