using System.Runtime.InteropServices;
using Armada;

namespace ArmadaData
{
    /// <summary>
    /// One player's input for one simulation frame, as it travels inside the network messages: a
    /// blittable, packed struct. The actions are bits, the position is the raw fixed-point X and
    /// Z of the cursor, BuildStructure is the deck index of the chosen card and SellEntity the id
    /// of the structure to sell. It lives in the game assembly (namespace ArmadaData, as its users
    /// name it) because it reads the World, the Faction and ShortVector2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Input
    {
        /// <summary>
        /// Each value is a bit index in Actions.
        /// </summary>
        public enum ActionType
        {
            eNone,
            eBuildStructure,
            eSellStructure,
            eRallyGroup1,
            eRallyGroup2,
            eWarpHome,
            eWarpHomeLeft,
            eWarpHomeRight,
            eSurrender
        }

        public ushort Actions;
        public byte BuildStructure;
        public int SellEntity;
        public int PositionX;
        public int PositionZ;
        public ShortVector2 DesiredThrust;

        public bool GetAction(ActionType action)
        {
            return (Actions & (1 << (int)action)) != 0;
        }

        public void SetAction(ActionType action, bool value = true)
        {
            if (value)
            {
                Actions |= (ushort)(1 << (int)action);
            }
            else
            {
                Actions &= (ushort)~(1 << (int)action);
            }
        }

        /// <summary>
        /// The cursor position on the ground plane (Y is zero).
        /// </summary>
        public FPoint GetPosition(World world)
        {
            return new FPoint(FInt.Create((long)PositionX), FIntConst.Zero, FInt.Create((long)PositionZ));
        }

        /// <summary>
        /// Stores the ground-plane position, held inside the world's bounds.
        /// </summary>
        public void SetPosition(FPoint position, World world)
        {
            PositionX = (int)FInt.Clamp(position.X, FIntConst.Zero, world.Dimensions.X).RawValue;
            PositionZ = (int)FInt.Clamp(position.Z, FIntConst.Zero, world.Dimensions.Z).RawValue;
        }

        /// <summary>
        /// The tile the faction's army would build the chosen card on.
        /// </summary>
        public Point2 GetBuildPosition(Faction faction)
        {
            return faction.Army.GetBuildPosition(GetPosition(null), faction.Deck.GetCard(BuildStructure));
        }
    }
}
