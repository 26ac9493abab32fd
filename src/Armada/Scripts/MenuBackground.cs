/*
 * Menu background script that moves the camera between fixed map positions, one per menu scene.
 * SetScene looks up the scene's position and either eases there with a left-or-right pan sound or
 * jumps there at once. PostLoad gives every faction the flag chosen in the active options.
 */
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using static ArmadaDebug.DebugTools;

namespace Armada.Scripts
{
    public class MenuBackground : StandardScript
    {
        /// <summary>
        /// Passed as the ease duration to SetBehaviorEase when SetScene eases.
        /// </summary>
        private float _cameraSceneMoveTime = 0.75f;

        /// <summary>
        /// Home and HomeNoJerome map to the same camera position in the table below.
        /// </summary>
        public enum Scene
        {
            Battle,
            Home,
            HomeNoJerome,
            UnitSelection,
            Farmland,
            Bunker,
            Commanders,
        }

        private class ScenePositionZoom
        {
            public FPoint Position;
            public FInt Zoom;
        }

        /// <summary>
        /// Every Scene value has an entry. The entries are shared class instances, so changes made
        /// through GetPositionZoom persist.
        /// </summary>
        private static Dictionary<Scene, ScenePositionZoom> ScenePositions = new Dictionary<Scene, ScenePositionZoom>
        {
            { Scene.Home, new ScenePositionZoom { Position = new FPoint(17f, 0, 31f), Zoom = 4f } },
            { Scene.HomeNoJerome, new ScenePositionZoom { Position = new FPoint(17f, 0, 31f), Zoom = 4f } },
            { Scene.Battle, new ScenePositionZoom { Position = new FPoint( 12f, 0, 35f), Zoom = 4f } },
            { Scene.Farmland, new ScenePositionZoom { Position = new FPoint( 26f, 0, 20f), Zoom = 4f } },
            { Scene.UnitSelection, new ScenePositionZoom{ Position = new FPoint( 8f, 0, 15.25f), Zoom = 4f } },
            { Scene.Bunker, new ScenePositionZoom{ Position = new FPoint( 24f, 0, 19f), Zoom = 4f } },
            { Scene.Commanders, new ScenePositionZoom{ Position = new FPoint( 32f, 0, 32f), Zoom = 5f } },
        };

        static ScenePositionZoom GetPositionZoom(Scene scene, Camera camera)
        {
            ScenePositionZoom positionZoom;
            if (!ScenePositions.TryGetValue(scene, out positionZoom))
            {
                // Raised for any Scene that has no entry in ScenePositions.
                throw new KeyNotFoundException("Couldn't find scene!");
            }
            // Writes the camera's current zoom into the shared table entry, replacing the stored 4
            // or 5 for all later lookups.
            positionZoom.Zoom = camera.Zoom;
            return positionZoom;
        }

        public void SetScene(Scene scene, Camera camera, bool ease)
        {
            var positionZoom = GetPositionZoom(scene, camera);
            if (ease)
            {
                // Chooses the pan sound from the X direction. Moving from Battle (X 12) to Home (X
                // 17) plays the left-to-right cue; equal X plays no sound.
                if (camera.WorldPosition.X < positionZoom.Position.X)
                {
                    Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_nav_camerapan_LR", 1f, 0f, 1f);
                }
                else if (camera.WorldPosition.X > positionZoom.Position.X)
                {
                    Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_nav_camerapan_RL", 1f, 0f, 1f);
                }
                // Eases to the scene position while keeping the camera's current zoom.
                camera.SetBehaviorEase(positionZoom.Position, camera.Zoom, _cameraSceneMoveTime, true);
            }
            else
            {
                // Jumps straight to the position with no sound.
                camera.SetViewOffset(positionZoom.Position);
            }
        }

        public override void PostLoad(Session session, World world)
        {
            base.PostLoad(session, world);
            foreach( var item in this.World.Factions )
            {
                // Factions is enumerated as key/value pairs, and each faction gets the flag from
                // the active options.
                item.Value.Flag = ArmadaData.OptionsData.Active.Other.ActiveFlag;
            }
        }
    }
}
