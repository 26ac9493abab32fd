/*
 * Holds a world's live weather: a serialized reference to a weather definition, a working copy of
 * it in Data, wind and gust vectors, lightning timers and precipitation emitters. OnCreate or
 * deserialization sets WeatherData; PostLoad then binds the world, rebuilds Data, spawns
 * precipitation and seeds the wind angle and first lightning strike. PostLoad must run before
 * Update or InterpolateTo, because both use _world. Each Update advances wind, gusts, lightning
 * and a wrapped drift position, and while a transition is active it blends Data toward a target
 * through Lerp. The colour and velocity getters turn this state into values for rendering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ArmadaData;
using Armada.Graphics.WorldRenderers;
using Armada.Graphics;
using static Armada.AudioManager;

namespace Armada
{
    public class Weather
    {
        public const string DefaultWeather = "daytime";

        [XmlIgnore]
        public Armada.Graphics.WorldRenderers.WeatherRenderer Renderer;

        /// <summary>
        /// Written only through the Wind setter, which keeps WindSpeed and CurrentWindAngle in step
        /// with it.
        /// </summary>
        private FPoint _wind;
        /// <summary>
        /// Serialized under the element name "Data". OnCreate and PostLoad replace Data with a
        /// clone of this definition, and Lerp and InterpolateTo write only to Data.
        /// </summary>
        [XmlElement("Data")]
        public DataReference<WeatherData> WeatherData;
        [XmlIgnore]
        public WeatherData Data;

        /// <summary>
        /// Snapshots taken by InterpolateTo: the weather at the start of a transition and its
        /// target. Lerp blends between the two.
        /// </summary>
        [XmlIgnore]
        private WeatherData InterpolateFromWeather;
        [XmlIgnore]
        private WeatherData InterpolateToWeather;
        /// <summary>
        /// Length of the current transition. Zero means no transition has been started, and Update
        /// then skips blending.
        /// </summary>
        [XmlIgnore]
        private FInt InterpolationTime;
        /// <summary>
        /// Counts down from InterpolationTime to 0 and sets the blend factor.
        /// </summary>
        [XmlIgnore]
        private FInt InterpolationTimer;

        private World _world;
        private NetRandom _random = new NetRandom(GameUtils.NextRandomSeedInt());

        /// <summary>
        /// Base wind direction in radians, picked at random in PostLoad from the range 0 to 2π.
        /// </summary>
        public FInt WindAngle;
        /// <summary>
        /// The gust yaw, pitch and strength are random walks: each Update adds a random step scaled
        /// by dt and by the matching change speed in Data.
        /// </summary>
        private FInt _windGustYaw;
        private FInt _windGustPitch;
        private FInt _windGustStrength;
        /// <summary>
        /// The last gust vector. It is kept so that GetWaterVelocity can add it without
        /// recomputing.
        /// </summary>
        private FPoint _windGust;

        [XmlIgnore]
        public FPoint Wind
        {
            get { return _wind; }
            // Every assignment recomputes speed and heading. For example, wind (0, 0, 2) gives
            // WindSpeed 2 and CurrentWindAngle π/2.
            set
            {
                _wind = value;
                WindSpeed = value.Length();
                CurrentWindAngle = FInt.Atan2(_wind.Z, _wind.X);
            }
        }
        [XmlIgnore]
        public FInt WindSpeed { get; private set; }
        [XmlIgnore]
        public FInt CurrentWindAngle { get; private set; }
        /// <summary>
        /// A point that drifts with the wind each Update and is wrapped into the world's X/Z
        /// bounds.
        /// </summary>
        [XmlIgnore]
        public FPoint CurrentWindGustPosition { get; private set; }


        private List<ParticleEmitter> Precipitation = new List<ParticleEmitter>();

        /// <summary>
        /// _lightningTimer counts down to the next strike and _lightningDurationTimer to the end of
        /// the current flash. _lightningPower is the flicker phase fed to a cosine.
        /// _lightningDistance scales the flash brightness and the thunder strength.
        /// </summary>
        private float _lightningTimer;
        private float _lightningDurationTimer;
        private float _lightningPower;
        private float _lightningDistance;

        public Weather()
        {
            Renderer = new WeatherRenderer(this);
        }

        public void OnCreate(WeatherData data)
        {
            WeatherData = new DataReference<WeatherData>(data);
            Data = WeatherData.Data.Clone() as WeatherData;
        }

        public void PostLoad(World world)
        {
            _world = world;
            Data = WeatherData.Data.Clone() as WeatherData;

            // Create any precipitation
            if (Data.Precipitation.Data != null && Precipitation.Count == 0)
            {
                Precipitation = _world.Particles.CreateSystem(Data.Precipitation.Data, new Vector3(0, Data.PrecipitationHeight, 0), 0, 0, null, Vector3.Zero);
            }

            WindAngle = (float)(_random.NextDouble() * Math.PI * 2);

            if(Data.LightningTimeMax > 0)
            {
                // The first strike comes somewhere in the range 0 to LightningTimeMax. With
                // LightningTimeMax at 0, the timer stays at 0 and no strike fires.
                _lightningTimer = _random.NextSingle() * Data.LightningTimeMax;
            }
        }

        /// <summary>
        /// Takes the emitters out of the world's particle system when a world is bound. It also
        /// empties the list, so a later PostLoad will create precipitation again.
        /// </summary>
        public void Stop()
        {
            if (_world != null)
            {
                _world.Particles.RemoveEmitters(Precipitation);
            }
            Precipitation.Clear();
        }

        public void Update(FInt dt)
        {
            // Update wind
            Wind = new FPoint(FInt.Cos(WindAngle), 0, FInt.Sin(WindAngle)) * FInt.Create(Data.WindSpeed);
            _windGustYaw += ((_random.NextDouble() * 2) - 1) * dt * Data.WindGustDirectionChangeSpeed;
            _windGustPitch += ((_random.NextDouble() * 2) - 1) * dt * Data.WindGustDirectionChangeSpeed;
            _windGustStrength += ((_random.NextDouble() * 2) - 1) * dt * Data.WindGustStrengthChangeSpeed;
            // Yaw and pitch give a unit direction. Its length is |cos(strength)| ×
            // WindGustStrength, so the gust pulses between zero and full strength as strength
            // drifts. For example, strength π/2 gives no gust, and strength 0 or π gives full
            // strength.
            _windGust = new FPoint(FInt.Cos(_windGustYaw) * FInt.Cos(_windGustPitch), FInt.Sin(_windGustPitch), FInt.Sin(_windGustYaw) * FInt.Cos(_windGustPitch)) * FInt.Abs(FInt.Cos(_windGustStrength)) * Data.WindGustStrength;
            Wind += _windGust;

            // Lightning
            if(_lightningDurationTimer > 0 && dt > 0)
            {
                _lightningDurationTimer -= (float)dt;
                _lightningPower += _random.NextSingle() * Data.LightningFlickerSpeed;
            }
            _lightningTimer -= (float)dt;
            if(_lightningTimer <= 0 && Data.LightningTimeMax > 0)
            {
                _lightningPower = 0;
                _lightningDistance = _random.NextSingle();
                // Adding to the timer, instead of assigning it, keeps any overshoot below zero.
                // The next gap falls between LightningTimeMin and LightningTimeMax.
                _lightningTimer += _random.NextSingle() * (Data.LightningTimeMax - Data.LightningTimeMin) + Data.LightningTimeMin;
                _lightningDurationTimer = _random.NextSingle() * (Data.LightningDurationMax - Data.LightningDurationMin) + Data.LightningDurationMin;

                AudioInstance lightningAudio = Singleton<AudioManager>.Use.GetPersistentCue(null, "event:/sfx/ambience/thunder");
                if (lightningAudio != null)
                {
                    // For a distance in the range 0 to 1, this gives strength 3, 2 or 1. For
                    // example, 0.1 gives 3 − 0 = 3 and 0.7 gives 3 − 2 = 1, so near strikes sound
                    // stronger.
                    lightningAudio.Emitter.SetParameter("strength", 3 - (int)(_lightningDistance * 3f));
                    Singleton<AudioManager>.Use.PlayEmitter(lightningAudio);
                }
            }

            // Update position
            var position = CurrentWindGustPosition + Wind * dt;
            // A single add or subtract wraps the position, which only covers moves of less than
            // one world width per tick.
            if (position.X < 0)
                position.X += _world.Dimensions.X;
            else if (position.X > _world.Dimensions.X)
                position.X -= _world.Dimensions.X;
            if (position.Z < 0)
                position.Z += _world.Dimensions.Z;
            else if (position.Z > _world.Dimensions.Z)
                position.Z -= _world.Dimensions.Z;
            CurrentWindGustPosition = position;

            // Interpolate
            if (InterpolationTime > 0)
            {
                InterpolationTimer = FInt.Max(0, InterpolationTimer - dt);
                Lerp(1 - (float)(InterpolationTimer / InterpolationTime));
                // Lerp changes the bloom fields, so the renderer's bloom is refreshed after each
                // blend.
                _world.Renderer.UpdateBloom();
            }
        }

        public FPoint GetCloudVelocity()
        {
            // The direction is the base WindAngle negated and turned by π/4, and does not follow
            // the gust. The length is WindSpeed, gust included, scaled by CloudAirFriction.
            return Data.CloudAirFriction * new FPoint(FInt.Cos(-WindAngle + FIntConst.PI / 4), 0, FInt.Sin(-WindAngle + FIntConst.PI / 4)) * (float)WindSpeed;
        }

        public Vector2 GetWaterVelocity()
        {
            // With no wind, this returns early so the normalization below never divides by a zero
            // length.
            if (WindSpeed == 0)
                return Vector2.Zero;
            Vector2 velocity = new Vector2((float)FInt.Cos(-WindAngle + FIntConst.PI / 4), (float)FInt.Sin(-WindAngle + FIntConst.PI / 4)) * (float)WindSpeed + new Vector2((float)_windGust.X, (float)_windGust.Z);
            float mag = velocity.Length();
            velocity /= mag;
            // Speeds above 1 are compressed by a square root, and speeds of 1 or less stay linear.
            // For example, a length of 4 gives 2 before WaterAirFriction is applied.
            if (mag > 1)
                mag = (float)Math.Sqrt(mag);
            return Data.WaterAirFriction * velocity * mag;
        }

        public Color GetSunColor()
        {
            Color color = Data.LightingSunColor.Get();
            if (_lightningDurationTimer > 0 && Data.LightningColor != null)
            {
                Vector4 c1 = color.ToVector4();
                // The flash weight 0.5 − cos(power)/2 runs from 0 to 1 and is scaled by 1 −
                // distance². For example, power π and distance 0.5 give 1 × 0.75 = 0.75 of
                // LightningColor.
                Vector4 c2 = Data.LightningColor.Get().ToVector4() * (0.5f - (float)Math.Cos(_lightningPower) / 2f) * (1f - _lightningDistance * _lightningDistance);
                // A screen blend, 1 − (1 − a)(1 − b), which can only brighten each channel and
                // stays within 0 to 1 for inputs in that range.
                var combinedColor = new Vector4(
                                    1 - (1 - c1.X) * (1 - c2.X),
                                    1 - (1 - c1.Y) * (1 - c2.Y),
                                    1 - (1 - c1.Z) * (1 - c2.Z),
                                    1 - (1 - c1.W) * (1 - c2.W));
                color = new Color(combinedColor);
            }
            return color;
        }

        public Color GetCloudShadowColor()
        {
            // Cloud shadow is the sun colour moved toward the shadow colour by CloudOpacity. The
            // same lightning flash is then screen-blended on top, as in GetSunColor.
            Color color = Color.Lerp(Data.LightingSunColor.Get(), Data.LightingShadowColor.Get(), Data.CloudOpacity);
            if (_lightningDurationTimer > 0 && Data.LightningColor != null)
            {
                Vector4 c1 = color.ToVector4();
                Vector4 c2 = Data.LightningColor.Get().ToVector4() * (0.5f - (float)Math.Cos(_lightningPower) / 2f) * (1f - _lightningDistance * _lightningDistance);
                var combinedColor = new Vector4(
                                    1 - (1 - c1.X) * (1 - c2.X),
                                    1 - (1 - c1.Y) * (1 - c2.Y),
                                    1 - (1 - c1.Z) * (1 - c2.Z),
                                    1 - (1 - c1.W) * (1 - c2.W));
                color = new Color(combinedColor);
            }
            return color;
        }

        /// <summary>
        /// Starts a timed transition from the current Data to a copy of the given data. It needs
        /// PostLoad to have run, because it uses _world. If time is 0, Update never blends, so only
        /// the precipitation, lightning timer and AmbientAudio change.
        /// </summary>
        public void InterpolateTo(WeatherData data, FInt time)
        {
            InterpolateFromWeather = Data.Clone() as WeatherData;
            InterpolateToWeather = data.Clone() as WeatherData;
            InterpolationTime = InterpolationTimer = time;

            // Update precipitation
            // They don't interpolate so we need to remove the old stuff
            foreach (ParticleEmitter emitter in Precipitation)
                emitter.RemoveFlag = true;
            Precipitation.Clear();

            // Create any new precipitation
            if (data.Precipitation.Data != null)
            {
                // The new system is placed at the current Data's PrecipitationHeight.
                Precipitation = _world.Particles.CreateSystem(data.Precipitation.Data, new Vector3(0, Data.PrecipitationHeight, 0), 0, 0, null, Vector3.Zero);
            }

            // The lightning timer is reseeded only when the target has lightning. Otherwise the
            // old countdown keeps running against the blended LightningTimeMax.
            if (data.LightningTimeMax > 0)
            {
                _lightningTimer = _random.NextSingle() * data.LightningTimeMax;
            }

            // Ambient audio switches at once instead of blending, and the world's ambience is told
            // to pick it up.
            Data.AmbientAudio = InterpolateToWeather.AmbientAudio;
            _world.Ambience.UpdateWeather();
        }

        /// <summary>
        /// Sets each listed field to from + t × (to − from), so t = 0 gives the start weather and t
        /// = 1 gives the target. CloudHeight and ShadowBlurRange are truncated by the int cast: for
        /// example, heights 100 and 150 at t = 0.33 give 116. Fields not listed here keep whatever
        /// Data already held.
        /// </summary>
        private void Lerp(float t)
        {
            Data.BloomBaseIntensity = t * (InterpolateToWeather.BloomBaseIntensity - InterpolateFromWeather.BloomBaseIntensity) + InterpolateFromWeather.BloomBaseIntensity;
            Data.BloomBaseSaturation = t * (InterpolateToWeather.BloomBaseSaturation - InterpolateFromWeather.BloomBaseSaturation) + InterpolateFromWeather.BloomBaseSaturation;
            Data.BloomBlurAmount = t * (InterpolateToWeather.BloomBlurAmount - InterpolateFromWeather.BloomBlurAmount) + InterpolateFromWeather.BloomBlurAmount;
            Data.BloomIntensity = t * (InterpolateToWeather.BloomIntensity - InterpolateFromWeather.BloomIntensity) + InterpolateFromWeather.BloomIntensity;
            Data.BloomSaturation = t * (InterpolateToWeather.BloomSaturation - InterpolateFromWeather.BloomSaturation) + InterpolateFromWeather.BloomSaturation;
            Data.BloomThreshold = t * (InterpolateToWeather.BloomThreshold - InterpolateFromWeather.BloomThreshold) + InterpolateFromWeather.BloomThreshold;
            Data.BottomScreenReflectionAlpha = t * (InterpolateToWeather.BottomScreenReflectionAlpha - InterpolateFromWeather.BottomScreenReflectionAlpha) + InterpolateFromWeather.BottomScreenReflectionAlpha;
            Data.TopScreenReflectionAlpha = t * (InterpolateToWeather.TopScreenReflectionAlpha - InterpolateFromWeather.TopScreenReflectionAlpha) + InterpolateFromWeather.TopScreenReflectionAlpha;
            Data.BumpMapScaling = t * (InterpolateToWeather.BumpMapScaling - InterpolateFromWeather.BumpMapScaling) + InterpolateFromWeather.BumpMapScaling;
            Data.CloudAirFriction = t * (InterpolateToWeather.CloudAirFriction - InterpolateFromWeather.CloudAirFriction) + InterpolateFromWeather.CloudAirFriction;
            Data.CloudEdge = t * (InterpolateToWeather.CloudEdge - InterpolateFromWeather.CloudEdge) + InterpolateFromWeather.CloudEdge;
            Data.CloudOpacity = t * (InterpolateToWeather.CloudOpacity - InterpolateFromWeather.CloudOpacity) + InterpolateFromWeather.CloudOpacity;
            Data.CloudThreshold = t * (InterpolateToWeather.CloudThreshold - InterpolateFromWeather.CloudThreshold) + InterpolateFromWeather.CloudThreshold;
            Data.CloudReflectionOpacity = t * (InterpolateToWeather.CloudReflectionOpacity - InterpolateFromWeather.CloudReflectionOpacity) + InterpolateFromWeather.CloudReflectionOpacity;
            Data.CloudHeight = (int)(t * (InterpolateToWeather.CloudHeight - InterpolateFromWeather.CloudHeight) + InterpolateFromWeather.CloudHeight);
            Data.LightningDurationMax = t * (InterpolateToWeather.LightningDurationMax - InterpolateFromWeather.LightningDurationMax) + InterpolateFromWeather.LightningDurationMax;
            Data.LightningDurationMin = t * (InterpolateToWeather.LightningDurationMin - InterpolateFromWeather.LightningDurationMin) + InterpolateFromWeather.LightningDurationMin;
            Data.LightningFlickerSpeed = t * (InterpolateToWeather.LightningFlickerSpeed - InterpolateFromWeather.LightningFlickerSpeed) + InterpolateFromWeather.LightningFlickerSpeed;
            Data.LightningTimeMax = t * (InterpolateToWeather.LightningTimeMax - InterpolateFromWeather.LightningTimeMax) + InterpolateFromWeather.LightningTimeMax;
            Data.LightningTimeMin = t * (InterpolateToWeather.LightningTimeMin - InterpolateFromWeather.LightningTimeMin) + InterpolateFromWeather.LightningTimeMin;
            Data.ReflectionOpacity = t * (InterpolateToWeather.ReflectionOpacity - InterpolateFromWeather.ReflectionOpacity) + InterpolateFromWeather.ReflectionOpacity;
            Data.ReflectionOpacityAppliedToEntities = t * (InterpolateToWeather.ReflectionOpacityAppliedToEntities - InterpolateFromWeather.ReflectionOpacityAppliedToEntities) + InterpolateFromWeather.ReflectionOpacityAppliedToEntities;
            Data.WindSpeed = t * (InterpolateToWeather.WindSpeed - InterpolateFromWeather.WindSpeed) + InterpolateFromWeather.WindSpeed;
            Data.WindGustStrength = t * (InterpolateToWeather.WindGustStrength - InterpolateFromWeather.WindGustStrength) + InterpolateFromWeather.WindGustStrength;
            Data.WindGustDirectionChangeSpeed = t * (InterpolateToWeather.WindGustDirectionChangeSpeed - InterpolateFromWeather.WindGustDirectionChangeSpeed) + InterpolateFromWeather.WindGustDirectionChangeSpeed;
            Data.WindGustStrengthChangeSpeed = t * (InterpolateToWeather.WindGustStrengthChangeSpeed - InterpolateFromWeather.WindGustStrengthChangeSpeed) + InterpolateFromWeather.WindGustStrengthChangeSpeed;
            Data.WaterAirFriction = t * (InterpolateToWeather.WaterAirFriction - InterpolateFromWeather.WaterAirFriction) + InterpolateFromWeather.WaterAirFriction;
            Data.WaveHeight = t * (InterpolateToWeather.WaveHeight - InterpolateFromWeather.WaveHeight) + InterpolateFromWeather.WaveHeight;
            Data.WaveHeightAppliedToEntities = t * (InterpolateToWeather.WaveHeightAppliedToEntities - InterpolateFromWeather.WaveHeightAppliedToEntities) + InterpolateFromWeather.WaveHeightAppliedToEntities;
            Data.SunPosition = t * (InterpolateToWeather.SunPosition - InterpolateFromWeather.SunPosition) + InterpolateFromWeather.SunPosition;
            Data.TimeOfDay = t * (InterpolateToWeather.TimeOfDay - InterpolateFromWeather.TimeOfDay) + InterpolateFromWeather.TimeOfDay;
            Data.ShadowBlurRange = (int)(t * (InterpolateToWeather.ShadowBlurRange - InterpolateFromWeather.ShadowBlurRange) + InterpolateFromWeather.ShadowBlurRange);
            Data.ShadowBlurAmount = t * (InterpolateToWeather.ShadowBlurAmount - InterpolateFromWeather.ShadowBlurAmount) + InterpolateFromWeather.ShadowBlurAmount;
            Data.SunRayFadeLength = t * (InterpolateToWeather.SunRayFadeLength - InterpolateFromWeather.SunRayFadeLength) + InterpolateFromWeather.SunRayFadeLength;
            Data.SunRayDistantPlaneOffset = t * (InterpolateToWeather.SunRayDistantPlaneOffset - InterpolateFromWeather.SunRayDistantPlaneOffset) + InterpolateFromWeather.SunRayDistantPlaneOffset;
            Data.ReflectionCloudColor = RGBAColor.Lerp(InterpolateFromWeather.ReflectionCloudColor, InterpolateToWeather.ReflectionCloudColor, t);
            Data.LightingShadowColor = RGBAColor.Lerp(InterpolateFromWeather.LightingShadowColor, InterpolateToWeather.LightingShadowColor, t);
            Data.LightingSunColor = RGBAColor.Lerp(InterpolateFromWeather.LightingSunColor, InterpolateToWeather.LightingSunColor, t);
            Data.RefractionColor = RGBAColor.Lerp(InterpolateFromWeather.RefractionColor, InterpolateToWeather.RefractionColor, t);
            Data.SunRayColor = RGBAColor.Lerp(InterpolateFromWeather.SunRayColor, InterpolateToWeather.SunRayColor, t);
            // Textures cannot be blended, so they switch to the target on the first blend step.
            Data.CloudTexture = InterpolateToWeather.CloudTexture;
            Data.SkyTexture = InterpolateToWeather.SkyTexture;
        }
    }
}
