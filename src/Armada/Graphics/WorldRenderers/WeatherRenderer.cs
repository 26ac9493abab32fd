/*
 * Tracks a scrolling cloud offset and pushes cloud, shadow and lighting parameters from the held
 * weather into shader effects. UpdateCloudShader accumulates the offset on each call, so it must
 * be called every frame for the clouds to drift. Draw does nothing.
 */
using Armada.Graphics;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Armada.Graphics.WorldRenderers
{
    public class WeatherRenderer
    {
        private Weather _weather;

        /// <summary>
        /// Running offset in texture coordinates, shared by all three cloud layers.
        /// </summary>
        private Vector2 _cloudTextureOffset;

        public WeatherRenderer(Weather weather)
        {
            _weather = weather;
        }

        public void UpdateCloudShader(float elapsedTime, Effect shader)
        {
            // Velocity times TileOffset times elapsed time, divided by texture width, gives a
            // texture-space shift. For example, with velocity 2, TileOffset.X 32, elapsed 0.5 and
            // width 512, the shift is 0.0625. World Z drives texture Y.
            _cloudTextureOffset.X += (float)_weather.GetCloudVelocity().X * World.TileOffset.X * elapsedTime / _weather.Data.CloudTexture.Get(true).Texture.Width;
            _cloudTextureOffset.Y += (float)_weather.GetCloudVelocity().Z * World.TileOffset.Y * elapsedTime / _weather.Data.CloudTexture.Get(true).Texture.Height;
            shader.SetParameter("CloudOffset1", _cloudTextureOffset);
            // The other layers reuse the same offset at different speeds, each with its own
            // constant shift, so they drift apart.
            shader.SetParameter("CloudOffset2", _cloudTextureOffset * 0.55f + new Vector2(0.4f, 0.15f));
            shader.SetParameter("CloudOffset3", _cloudTextureOffset * 1.7f + new Vector2(0.1f, 0.65f));
        }

        public void UpdateShadowShader(Effect shader, Texture2D lightTex, Texture2D entityShadowTex)
        {
            shader.SetParameter("LightTexture", lightTex);
            shader.SetParameter("ShadowTexture", entityShadowTex);
            shader.SetParameter("ShadowColor", _weather.Data.LightingShadowColor.Get().ToVector4());
        }

        public void UpdateLightingShader(Effect shader, Texture2D lightTex)
        {
            shader.SetParameter("LightTexture", lightTex);
        }

        public void Draw(float elapsedTime)
        {
        }
    }
}
