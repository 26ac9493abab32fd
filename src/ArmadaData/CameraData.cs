/*
 * Holds camera settings: orientation, distance, projection, billboard mode, target offset,
 * smoothing, scroll and zoom speeds and the zoom limit. Cameras are marked as neither simulated
 * nor grid entities. LoadPostContent is overridden with an empty body, so the entity base
 * post-load step is skipped for cameras.
 */
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ArmadaData
{
    public class CameraData : EntityData
    {
        public FInt Yaw;
        public FInt Angle;
        public FInt Distance;
        public bool Orthographic;
        public bool CameraFacingBillboards;
        public FInt TargetOffsetSpeed;
        public FInt MaxTargetOffset;
        /// <summary>
        /// 0 by default; scroll speed 60, zoom speed 20 and max zoom 1.0 are likewise only defaults
        /// that XML can override.
        /// </summary>
        public FInt Smoothing = 0;
        public FInt ScrollSpeed = 60;
        public FInt ZoomSpeed = 20;
        public FInt MaxZoom = 1.0f;

        public override bool IsSimulatedObject()
        {
            return false;
        }

        public static CameraData GetData(string dataName)
        {
            return DataSet.Active.GetData<CameraData>(dataName);
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);
        }

        public override void LoadPostContent(ContentManager content)
        {
            
        }

        public override bool IsGridEntity()
        {
            return false;
        }
    }
}
