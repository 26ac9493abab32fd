/*
 * Defines one particle type: its texture or sprite, motion settings such as friction, bounce,
 * gravity and wind, its render type, and a key list. LoadContent loads the texture and sprite and
 * fills in a pivot when the XML gave none. It then converts the integer pivot into the Vector2
 * Pivot that is read after loading.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;

namespace ArmadaData
{
    public class ParticleData : BaseData
    {
        public enum ParticleRenderType
        {
            Default,
            Emissive,
            NoDepth,
            Water,
            /// <summary>
            /// Counts the render types listed before it, which is 4.
            /// </summary>
            NUM_PARTICLE_RENDER_TYPES
        }

        public DataTexture Texture;
        /// <summary>
        /// This sentinel means the XML gave no Pivot; _pivot is serialized under the element name
        /// "Pivot", while the Vector2 Pivot is ignored by the serializer and set only in
        /// LoadContent.
        /// </summary>
        private static Point2 InvalidPivot = new Point2(-10000, -10000);
        [XmlElement("Pivot")]
        public Point2 _pivot = InvalidPivot;
        [XmlIgnore]
        public Vector2 Pivot;
        public ParticleRenderType RenderType;
        public float Lifetime;
        public float LifetimeVariation;
        public float Friction;
        public float GroundFriction;
        public float Bounce;
        public float Gravity;
        public float GravityVariation;
        public float ScaleVariation;
        public float Wind;
        public float WindVariation;
        public bool AlignToForwardMovement;
        public bool CollideWithTerrain;
        public bool DieOnGround;
        public bool DrawNonVisible;
        public bool DrawReflection = true;
        public bool RandomMirror;
        public bool WrapScreen;
        public KeyList Keys;
        public SpriteData Sprite;
        public DataReference<ParticleSystemData> ParticleOnDeath;
        
        public static ParticleData GetData(string dataName)
        {
            return DataSet.Active.GetData<ParticleData>(dataName);
        }


        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);

            if (Texture != null)
                Texture.LoadContent();

            // With a sprite, _pivot is left as loaded. Without one, a missing pivot becomes the
            // center of the texture's source rectangle, using integer division: 64x32 gives
            // (32,16), and a width of 33 gives 16.
            if (Sprite != null)
                Sprite.LoadContent(content, graphicsDevice, name + "_sprite", set);
            else if(_pivot == InvalidPivot)
            {
                RectTexture rect = Texture.Get();
                _pivot = new Point2(rect.SrcRect.Width / 2, rect.SrcRect.Height / 2);
            }

            Keys.LoadContent();
            // This runs after the pivot has been chosen, so Pivot holds the computed center when
            // one was derived.
            Pivot = _pivot.ToVector();
        }
    }
}
