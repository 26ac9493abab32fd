using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;

namespace ArmadaData
{
    /// <summary>
    /// A sprite sheet ("sprites" data, or a Sprite element inside an entity): frames of
    /// FrameWidth x FrameHeight laid out row by row in the texture, and named animations that run
    /// over a span of those frames.
    /// </summary>
    public class SpriteData : BaseData
    {
        /// <summary>
        /// Frames StartFrame..EndFrame shown FrameTime seconds each. Loop -1 repeats forever, n
        /// repeats n times. Angle picks the variant for a facing; events fire on the frame that
        /// equals their Time.
        /// </summary>
        public class Animation
        {
            [XmlAttribute]
            public string Name;
            [XmlAttribute]
            public int Angle;
            [XmlAttribute]
            public int StartFrame;
            [XmlAttribute]
            public int EndFrame;
            [XmlAttribute("FrameTime")]
            public float _frameTime = 0.1f;
            [XmlIgnore]
            public FInt FrameTime { get { return _frameTime; } set { _frameTime = value; } }
            [XmlAttribute]
            public int Loop = -1;
            [XmlAttribute]
            public int Priority;
            [XmlAttribute]
            public bool PauseOnComplete;
            [XmlAttribute]
            public bool CanInterrupt = true;
            public Point2 ParticleAttachPoint;
            [XmlArrayItem("Event")]
            public DataList<EventData> Events = new DataList<EventData>();
        }

        public DataTexture Texture;
        public DataTexture TintMap;
        public DataTexture OverlayMap;
        public DataTexture MuzzleFlash;

        /// <summary>
        /// Zero takes the whole texture's size when the content loads.
        /// </summary>
        public int FrameWidth;
        public int FrameHeight;

        public Point2 Pivot;
        /// <summary>
        /// Set by the editor when a pivot is moved by hand; PivotManager saves those.
        /// </summary>
        [XmlIgnore]
        public Point2? PivotOverride;

        public float DrawElevation;
        public bool MustUseCorrectAngle;
        public bool IsDecal;
        /// <summary>
        /// None shows the sprite in every climate.
        /// </summary>
        public WeatherData.ClimateType Climate = WeatherData.ClimateType.None;
        /// <summary>
        /// Sprites sharing a group number are alternatives, one chosen at random; -1 is no group.
        /// </summary>
        public int SelectRandomGroup = -1;

        [XmlArrayItem("Animation")]
        public DataList<Animation> Animations = new DataList<Animation>();

        public static SpriteData GetData(string dataName)
        {
            return DataSet.Active.GetData<SpriteData>(dataName);
        }

        public override DataTexture GetTexture()
        {
            return Texture;
        }

        public bool HasAnimations()
        {
            return Animations.Count > 0;
        }

        /// <summary>
        /// The named animation for the angle, else the named animation for any angle, else null.
        /// </summary>
        public Animation GetAnimation(string name, int angle = 0)
        {
            Animation anyAngle = null;
            foreach (Animation animation in Animations)
            {
                if (animation.Name == name)
                {
                    if (animation.Angle == angle)
                    {
                        return animation;
                    }
                    anyAngle = anyAngle ?? animation;
                }
            }
            return anyAngle;
        }

        /// <summary>
        /// The source rectangle of a frame within the texture (or its atlas region).
        /// </summary>
        public Rectangle GetFrameRect(int frame)
        {
            RectTexture texture = Texture.Get();
            Rectangle region = texture == null ? new Rectangle(0, 0, FrameWidth, FrameHeight) : texture.SrcRect;
            int columns = FrameWidth > 0 ? region.Width / FrameWidth : 1;
            if (columns < 1)
            {
                columns = 1;
            }
            return new Rectangle(region.X + (frame % columns) * FrameWidth, region.Y + (frame / columns) * FrameHeight, FrameWidth, FrameHeight);
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);

            Texture.LoadContent();
            TintMap.LoadContent();
            OverlayMap.LoadContent();
            MuzzleFlash.LoadContent();

            RectTexture texture = Texture.Get();
            if (texture != null)
            {
                if (FrameWidth <= 0)
                {
                    FrameWidth = texture.SrcRect.Width;
                }
                if (FrameHeight <= 0)
                {
                    FrameHeight = texture.SrcRect.Height;
                }
            }
        }
    }
}
