/*
 * Each tick arms the entity's first weapon, moves it onto its faction commander's position and
 * fires at the commander; needs at least one weapon and an existing commander.
 */
using ArmadaData;

namespace Armada.Behaviors
{
    public class FireOnCommander : Behavior
    {
        public override bool Evaluate(World w)
        {
            return true;
        }

        public override void Execute(FInt dt)
        {
            Weapon.Set(Me.Weapons[0]);
            Me.WorldPosition = Me.Faction.Commander.WorldPosition;
            UseWeapon(Me.Faction.Commander);
        }
    }
}
