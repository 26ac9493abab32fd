/*
 * Gathers the world's events in one place: each public field is an EventListener typed by the
 * payload its listeners receive, and the nested classes and struct define those payloads. Game
 * code raises and subscribes through these fields. Stop tears the hub down by using reflection to
 * clear every public field that implements IEventListener, then writes EventTracker's collected
 * stats to the console.
 */
using System;
using Microsoft.Xna.Framework;
using Armada.Utils;
using ArmadaData;
namespace Armada
{
    public class WorldEvents
    {
        /// <summary>
        /// Finds the listeners by reflecting over public fields, so a listener declared as a
        /// property or a non-public field would not be cleared. It also prints each EventTracker
        /// stat as its value followed by its key.
        /// </summary>
        public void Stop()
        {
            foreach (var prop in GetType().GetFields())
            {
                var eventListener = prop.GetValue(this) as IEventListener;
                if (eventListener != null)
                {
                    eventListener.ClearListeners();
                }
            }
            foreach (var stat in EventTracker.Stats)
            {
                Console.WriteLine(stat.Value + " " + stat.Key);
            }
        }
        public EventListener<Buildable> UnitDeath = new EventListener<Buildable>();
        public EventListener<BurrowType> Respawn = new EventListener<BurrowType>();
        /// <summary>
        /// A struct, so each listener gets its own copy of the scouted entity and team pair.
        /// </summary>
        public struct EventArgsEnemyScouted
        {
            public Buildable Scouted;
            public Team ByTeam;
        }
        public EventListener<EventArgsEnemyScouted> EnemyUnitScouted = new EventListener<EventArgsEnemyScouted>();
        public EventListener<EventArgsEnemyScouted> EnemyStructureDiscovered = new EventListener<EventArgsEnemyScouted>();
        public EventListener<Mineral> WindmillDiscovered = new EventListener<Mineral>();
        /// <summary>
        /// Alerts reuse the damage payload, so alert listeners receive the same fields as
        /// DamageEvents.
        /// </summary>
        public EventListener<EventArgsDamage> AlertEvent = new EventListener<EventArgsDamage>();
        public EventListener<EventArgs> ExplorationEvents = new EventListener<EventArgs>();
        public EventListener<EventArgs> FarmExhaustedEvent = new EventListener<EventArgs>();
        /// <summary>
        /// Carries the entity that fired the trigger and the trigger's name, which listeners can
        /// match against.
        /// </summary>
        public class EventArgsWorldTrigger : EventArgs
        {
            public GameplayEntity Source;
            public string TriggerName;
        }
        public EventListener<EventArgsWorldTrigger> WorldTriggerEvent = new EventListener<EventArgsWorldTrigger>();
        public EventListener<string> ScriptEvents = new EventListener<string>();
        public EventListener<Structure> BuildStructureEvents = new EventListener<Structure>();
        public EventListener<Structure> BuildCompleteEvents = new EventListener<Structure>();
        public EventListener<EventArgs> TerrainChangedEvents = new EventListener<EventArgs>();
        /// <summary>
        /// Payload for commander dialog lines. FloodPreventionTimeout is nullable, so a sender can
        /// leave it unset. FormatStrings holds values for the text's placeholders.
        /// </summary>
        public class EventArgsCommanderDialog : EventArgs
        {
            public Faction Faction;
            public LocString Text;
            public DialogType Type;
            public bool AllowRedundant;
            public float Time;
            public float TimePerCharacter;
            public float? FloodPreventionTimeout;
            public string[] FormatStrings;
        }
        public EventListener<EventArgsCommanderDialog> CommanderDialogEvent = new EventListener<EventArgsCommanderDialog>();
        public class EventArgsSignpost : EventArgs
        {
            public string Text;
            public Faction Faction;
        }
        public EventListener<EventArgsSignpost> HUDSignpostEvents = new EventListener<EventArgsSignpost>();
        /// <summary>
        /// Fields have defaults, so a sender only sets what differs. For example, a new instance
        /// follows its entity, lasts 1 second and allows redundant text.
        /// </summary>
        public class EventArgsHUDText : EventArgs
        {
            public Color Color = GUIManager.GameTextColor;
            public int Size = 1;
            public bool AllowRedundant = true;
            public float Time = 1f;
            public bool FollowEntity = true;
            public int PlayerIndex;
            public DrawableEntity Entity;
            public string Text;
            public bool UponRedundantRefreshTimer;
        }
        public EventListener<EventArgsHUDText> HUDTextEvents = new EventListener<EventArgsHUDText>();
        public class EventArgsDamage : EventArgs
        {
            public Buildable DamageTo;
            public GameplayEntity DamageFrom;
            public FInt Damage;
            public WeaponData.DamageType DamageType;
        }
        public EventListener<EventArgsDamage> DamageEvents = new EventListener<EventArgsDamage>();
        public EventListener<EventArgsDamage> HealEvents = new EventListener<EventArgsDamage>();
        public class EventArgsProduction : EventArgs
        {
            public Faction Faction;
            public int CardIndex;
        }
        public EventListener<EventArgsProduction> ProductionEvents = new EventListener<EventArgsProduction>();
        /// <summary>
        /// Payload for WeaponReadyEvent, pairing a faction with the structure data of its ready
        /// weapon.
        /// </summary>
        public class EventArgsWeaponReady : EventArgs
        {
            public Faction Faction;
            public StructureData Weapon;
        }

        public enum WorldMessageType
        {
            Developer,
            Error,
            Alert,
            Info,
            AI,
        }
        /// <summary>
        /// PlayerIndex defaults to -1 when the sender does not set it.
        /// </summary>
        public class EventArgsMessage : EventArgs
        {
            public string Text;
            public WorldMessageType MessageType;
            public int PlayerIndex = -1;
        }
        public EventListener<EventArgsMessage> MessageEvents = new EventListener<EventArgsMessage>();
        /// <summary>
        /// Same fields as EventArgsControllerRumble. They are separate types, so screen-shake
        /// listeners and rumble listeners are never given each other's events.
        /// </summary>
        public class EventArgsScreenShake : EventArgs
        {
            public FPoint WorldPosition;
            public float Attenuation;
            public float Time;
            public float Magnitude;
            public int PlayerIndex;
            public bool Additive;
        }
        public EventListener<EventArgsScreenShake> ScreenShakeEvents = new EventListener<EventArgsScreenShake>();

        public class EventArgsControllerRumble : EventArgs
        {
            public FPoint WorldPosition;
            public float Attenuation;
            public float Time;
            public float Magnitude;
            public int PlayerIndex;
            public bool Additive;
        }
        public EventListener<EventArgsControllerRumble> ControllerRumbleEvents = new EventListener<EventArgsControllerRumble>();

        /// <summary>
        /// Carries the session to enter together with the world and session seeds used for it.
        /// </summary>
        public class EventArgsEnterPortal : EventArgs
        {
            public SessionDescription Session;
            public string WorldSeed;
            public int SessionSeed;
        }
        public EventListener<EventArgsEnterPortal> EnterPortalEvent = new EventListener<EventArgsEnterPortal>();
        public EventListener<SessionDescription> MissionStartEvent = new EventListener<SessionDescription>();
        public class EventArgsFactionLost : EventArgs
        {
            public Faction Faction;
        }
        public EventListener<EventArgsFactionLost> FactionLostEvent = new EventListener<EventArgsFactionLost>();
        public EventListener<Buildable> RecruitEvent = new EventListener<Buildable>();
        public EventListener<FInt> HarvestEvent = new EventListener<FInt>();
        public EventListener<Player> SwitchPlayerFaction = new EventListener<Player>();
        /// <summary>
        /// OnComplete is an action stored with the fade. Direction and Time describe the fade
        /// itself.
        /// </summary>
        public class EventArgsFade : EventArgs
        {
            public int Direction;
            public float Time;
            public Action OnComplete;
        }
        public EventListener<EventArgsFade> FadeEvent = new EventListener<EventArgsFade>();
        public EventListener<EventArgsWeaponReady> WeaponReadyEvent = new EventListener<EventArgsWeaponReady>();
        public EventListener<Buildable> UnitProduced = new EventListener<Buildable>();
        public EventListener<Buildable> UnitSold = new EventListener<Buildable>();
    }
}
