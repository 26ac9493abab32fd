/*
 * Base script for hub worlds. StartOnce switches off starvation, burrowing, building, selling,
 * levelling up and rallying. Stop stores faction 0's commander position in SaveData. Update
 * re-fires a pending failed mission as a mission start event once. The protected helpers remove
 * entity groups depending on an unlock key or an open/closed flag.
 */
using ArmadaData;
using System.Collections.Generic;
using static ArmadaDebug.DebugTools;

namespace Armada.Scripts
{
    public class HubScript : MissionScript
    {
        #region Public Interface

        /// <summary>
        /// Static, so a value set by any code persists across hub script instances until Update
        /// consumes and clears it.
        /// </summary>
        public static SessionDescription FailedMission;

        public override void Start(SessionDescription description)
        {
            base.Start(description);
        }

        public override void StartOnce(SessionDescription description)
        {
            base.StartOnce(description);

            World.Script.StarvationEnabled = false;
            World.Script.BurrowingAllowed = false;
            World.Script.BuildingAllowed = false;
            World.Script.SellingAllowed = false;
            World.Script.LevelUpAllowed = false;
            World.Script.RallyingAllowed = false;
        }

        public override void Stop()
        {
            base.Stop();
            // Factions[0] is read as the player's faction; a null commander skips the save.
            var commander = World.Factions[0].Commander;
            if (commander != null)
            {
                SaveData.SetCommanderPosition(commander.WorldPosition);
            }
        }

        public override void Update(FInt dt)
        {
            base.Update(dt);
            // Waits until match time reaches 0.5 before firing. Clearing the field right after
            // firing makes the event fire only once per assignment.
            if (FailedMission != null && _session.MatchTime >= 0.5)
            {
                World.Events.MissionStartEvent.FireEvent(this, FailedMission);
                FailedMission = null;
            }
        }

        #endregion

        #region Protected Interface

        /// <summary>
        /// A locked key removes every entity in the group; an unlocked key leaves the group
        /// untouched.
        /// </summary>
        protected void RemoveEntityGroupUnlessKeyIsUnlocked(SaveData.SaveDataKey key, string groupName)
        {
            var unlocked = SaveData.IsUnlocked(key);
            if (!unlocked)
            {
                var gameplayEntities = GetGroup(groupName);
                foreach (var gameplayEntity in gameplayEntities)
                {
                    gameplayEntity.Remove();
                }
            }
        }

        /// <summary>
        /// Entities are named by suffix. For "gate", isOpen true removes the "gate_closed" members
        /// and keeps "gate_open", and false does the reverse. A null or empty name does nothing.
        /// </summary>
        protected void SetDoorGroupOpenIfUnlocked(bool isOpen, string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
            {
                return;
            }
            var closedName = groupName + "_closed";
            var openName = groupName + "_open";
            var closeds = GetGroup(closedName);
            foreach (var closed in closeds)
            {
                if (isOpen)
                    closed.Remove();
            }
            var opens = GetGroup(openName);
            foreach (var open in opens)
            {
                if (!isOpen)
                    open.Remove();
            }
        }

        #endregion
    }
}
