/*
 * Enumerates action kinds numbered consecutively from Invalid at 0, with no explicit values after
 * it. Because each number comes from the member's position, inserting or reordering a member
 * shifts the number of every member after it. That shift affects every place that stores these
 * numbers or compares them.
 */
using Microsoft.Xna.Framework.Input;


namespace ArmadaData
{
    public enum ActionType
    {
        Invalid = 0,
        NamedEvent,
        SetDialog,
        StartMission,
        WorldTrigger,
        SetValue,
        SetFaction,
        Damage,
        DamageInstant,
        Heal,
        Remove,
        Cast,
        FireBullet,
        FireCooldownBullet,
        DropBomb,
        ImpulseRandom,
        Impulse,
        ImpulseAttenuated,
        VerticalImpulse,
        GenerateMinerals,
        Wormhole,
        Die,
        TargetDie,
        FollowLeader,
        CreateDecal,
        CreateParticleSystem,
        RemoveAttachedParticles,
        PlaySound,
        PlayVocalSound,
        PlayVocalSoundWithBubble,
        PlaySingleVocalSound,
        PlayBattleVocalSound,
        PlayVictorySound,
        PlaySoundOff,
        StopPersistentSound,
        PlayPersistentSound,
        PlayAnimation,
        StatusEffect,
        ClearStatusEffect,
        ScreenShakeAdditive,
        ControllerRumbleAdditive,
        ScreenShake,
        ControllerRumble,
        Push,
        SpawnUnit,
        Garrison,
        Conceal,
        Taunt, 
        Burrow,
        Sell,
        PushAndHold,
        ResetHealTimer,
        HealPerSecond,
        HealPercentPerSecond,
        DamageOverTime,
        CreateDotEffect,
        UseWeapon,
        MoveToNextAvailableMineral,
        /// <summary>
        /// OnFrame here equals 58, while EventType.OnFrame equals 66, so a numeric cast between the
        /// two enums does not map one onto the other.
        /// </summary>
        OnFrame,
        SetThrustMultiplier,
        AddToDeck,
        AddObjective,
        CompleteObjective,
        SetProductionProgress,
        SpawnStructure,
        /// <summary>
        /// ResetTimer is the last member, at 65.
        /// </summary>
        ResetTimer
    }
}
