/*
 * Enumerates event kinds numbered consecutively from Invalid at 0, with NUM_EVENT_TYPES after the
 * last one. Because each number comes from the member's position, adding a member anywhere before
 * NUM_EVENT_TYPES raises NUM_EVENT_TYPES by one. Such an insertion also shifts the number of every
 * member after it.
 */
using Microsoft.Xna.Framework.Input;


namespace ArmadaData
{
    public enum EventType
    {
        Invalid = 0,
        OnNamedEvent,
        OnLoad,
        OnSpawn,
        OnStart,
        OnAnimationTrigger,
        OnDeath,
        OnFrozen,
        OnFrozenStart,
        OnFrozenDamage,
        OnFrozenStop,
        OnBurningStart,
        OnBurningStop,
        OnPoisonStart,
        OnMineOut,
        OnCollision,
        OnActorCollision,
        OnStructureCollision,
        OnTimer,
        OnCast,
        OnReload,
        OnActivate,
        OnFinishActivating,
        OnWarmedUp,
        OnCloakEnter,
        OnCloakExit,
        OnSiegeEnter,
        OnSiegeExit,
        OnFlyingEnter,
        OnFlyingExit,
        OnDamage,
        OnDamageEnvironment,
        OnDie,
        OnActivateContinuous,
        OnActivateInterval,
        OnWeaponStart,
        OnWeaponStop,
        OnStartProducing,
        OnStartProducingBlocked,
        OnProduce,
        OnRemovedFromQueue,
        OnBuildComplete,
        OnBuildStart,
        OnBuildNearlyComplete,
        OnHealTimer,
        OnFootstep,
        OnSkid,
        OnBattlecry,
        OnLand,
        OnLandHard,
        OnFidget,
        OnSalute,
        OnRicochet,
        OnSold,
        OnSellButtonPressed,
        OnRespawn,
        OnBurrowHome,
        OnBurrowHomeStart,
        OnBurrowHomeConfirmed,
        OnBurrowHomeStop,
        OnKill,
        OnHeal,
        OnEnterWater,
        OnExitWater,
        OnHealStart,
        OnHealStop,
        OnFrame,
        OnOrder,
        OnMove,

        /// <summary>
        /// Equals 69, one past OnMove at 68, so it equals the number of members before it.
        /// </summary>
        NUM_EVENT_TYPES
    }
}
