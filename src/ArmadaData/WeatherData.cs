/*
 * Weather settings read from data, covering clouds, climate, terrain color passes, lighting,
 * reflection, sun, shadows, wind, bloom, lightning, water and precipitation. Fields missing from
 * the data keep the defaults written beside them. LoadContent loads the noise texture of each
 * terrain color pass, and LoadPostContent then clamps the time of day.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;
using ArmadaData;

namespace ArmadaData
{
    public class WeatherData : EntityData
    {
        //Environment Settings
        public int CloudHeight = 35;

        //Climate Settings
        public string AmbientAudio;
        public ClimateType Climate;
        public DataTexture CloudTexture;
        public float CloudThreshold = 0.55f;
        public float CloudEdge = 0.05f;
        public float CloudOpacity = 1f;
        //Terrain Overlay
        [XmlArrayItem("Pass")]
        public DataList<TerrainColorShift> TerrainColorShifts = new DataList<TerrainColorShift>();
        //Lighting
        public RGBAColor LightingShadowColor;
        public RGBAColor LightingSunColor;
        public float OverlayHueShift;
        public float OverlayIntensity = 0.35f;
        public float OverlayLightness = 0.35f;
        //Reflection
        public DataTexture SkyTexture;
        public RGBAColor ReflectionCloudColor;
        public float ReflectionOpacity = 0.1f;
        public float ReflectionOpacityAppliedToEntities = 0.1f;
        //Refraction
        public RGBAColor RefractionColor;
        //Sun
        public RGBAColor SunRayColor;
        public float SunPosition;
        public float SunRayFadeLength = 0.5f;
        public float SunRayDistantPlaneOffset = 0.2f;
        //Time Effect
        public float TimeOfDay;
        //Shadows
        public int ShadowBlurRange;
        public float ShadowBlurAmount;
        //Wind
        public float WindSpeed = 0.25f;
        public float WindGustStrength = 50f;
        public float WindGustDirectionChangeSpeed = 25f;
        public float WindGustStrengthChangeSpeed = 200f;
        public float CloudAirFriction = .1f;
        public float WaterAirFriction = .04f;
        public float CloudReflectionOpacity = .75f;
        //Bloom
        public float BloomThreshold;
        public float BloomBlurAmount;
        public float BloomIntensity;
        public float BloomBaseIntensity;
        public float BloomSaturation;
        public float BloomBaseSaturation;
        //Lightning
        public float LightningTimeMax;
        public float LightningTimeMin;
        public float LightningDurationMin;
        public float LightningDurationMax;
        public float LightningFlickerSpeed = 1.5f;
        public RGBAColor LightningColor;

        //Water
        public float BumpMapScaling = 50f;
        public float WaveHeight = .25f;
        public float WaveHeightAppliedToEntities = .045f;
        public float BottomScreenReflectionAlpha = .25f;
        public float TopScreenReflectionAlpha = .75f;

        //Particle Effects
        public DataReference<ParticleSystemData> Precipitation = new DataReference<ParticleSystemData>();
        public FInt PrecipitationHeight = 10;

        public static WeatherData GetData(string dataName)
        {
            return DataSet.Active.GetData<WeatherData>(dataName);
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);

            // Each pass's NoiseTexture is loaded, and the pass is moved in order into a new
            // DataList that replaces TerrainColorShifts. The loop dereferences NoiseTexture on
            // every pass, so each pass needs one set.
            DataList<TerrainColorShift> newPasses = new DataList<TerrainColorShift>();
            foreach (TerrainColorShift tex in TerrainColorShifts)
            {
                tex.NoiseTexture.LoadContent();
                newPasses.Add(tex);
            }

            TerrainColorShifts = newPasses;
        }

        public override void LoadPostContent(ContentManager content)
        {
            // Keeps TimeOfDay within 0.1 to 0.9 after loading: 0 becomes 0.1, 0.95 becomes 0.9,
            // and 0.5 stays. The field's default of 0 therefore ends up as 0.1. The base method is
            // not called.
            TimeOfDay = MathHelper.Clamp(TimeOfDay, 0.1f, 0.9f);
        }

        /// <summary>
        /// One color pass over the terrain. When omitted, Saturation and Value default to 1 and the
        /// other numbers to 0.
        /// </summary>
        public class TerrainColorShift : IDataHash
        {
            public float Power;
            public float Threshold;
            public RGBAColor Color;
            public float HueShift;
            public float Saturation = 1;
            public float Value = 1;
            public DataTexture NoiseTexture;

            /// <summary>
            /// The hash is computed by DataHashUtils from this instance.
            /// </summary>
            public int GetDataHash()
            {
                return DataHashUtils.GetDataHash(this);
            }
        }

        public enum ClimateType { Autumn, Snowy, Desert, None }
    }
}
