/*
 * Editor tool that spawns the selected particle system in the world when a mouse button is
 * released.
 */
using ArmadaData;
using Microsoft.Xna.Framework;

namespace Armada.GUI.Screens.Editor {
    public class ParticleBrushTool : EditorTool {
        public ParticleBrushTool() {
        }

        /// <summary>
        /// Places it at the controller's mouse world position, not worldPos, with continuous
        /// emission set by the controller.
        /// </summary>
        public override void OnMouseUp(FPoint worldPos, int button) {
            var data = _data as ParticleSystemData;
            _world.Particles.CreateSystem(data, _controller.MouseWorldPosition.ToVector3(), 0.0f, 0.0f, null, Vector3.Zero, null, true, _controller.ContinuousParticles);
        }
    }
}
