/*
 * Names seven editor tools, numbered from Paintbrush at 0 to ParticleBrush at 6.
 */
using ArmadaData;

namespace Armada.GUI.Screens.Editor
{
    public enum ToolType
    {
        Paintbrush = 0,
        EntityBrush,
        Elevation,
        Terraform,
        Marquee,
        EntitySelect,
        ParticleBrush
    }
}
