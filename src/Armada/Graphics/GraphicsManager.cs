/*
 * Holds the graphics device, its back-buffer size, a list of sprite batches addressed by number,
 * and the shared effects, blurs and bloom that the renderers use. LoadContent calls UpdateDevice,
 * which sets Device and Resolution, then loads every effect and, on the first call only, creates
 * the blurs and Bloom. Batch creates batches on first use, and UpdateDevice drops them when it
 * sees a new device, so callers address batches only by number and never hold one. Begin, each
 * Draw call and End each look up their batch by number, so a pass uses the same number for all
 * three.
 */
using System.Collections.Generic;
using System.Text;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Armada.Graphics
{
    /// <summary>
    /// The game's drawing hub: a set of sprite batches chosen by index (batch 0 carries the UI and
    /// most world passes), the graphics device and its render targets, and the shared effects and
    /// blurs the renderers drive. The effects load from the content folder shaders/.
    /// </summary>
    public static class GraphicsManager
    {
        /// <summary>
        /// The shader every blur loads (see TiltShift).
        /// </summary>
        private const string BlurShaderName = "gaussianblur";

        /// <summary>
        /// The index is the batch number callers pass. Batch makes the entries for the current
        /// Device, and UpdateDevice disposes and removes them all together.
        /// </summary>
        private static readonly List<GuardedSpriteBatch> _spriteBatches = new List<GuardedSpriteBatch>();

        /// <summary>
        /// Set only by UpdateDevice and null until it first runs; Batch, GetTexelOffset and the
        /// render-target methods all read it.
        /// </summary>
        public static GraphicsDevice Device { get; private set; }

        /// <summary>
        /// The back buffer's size, width in X and height in Z.
        /// </summary>
        public static Point2 Resolution { get; private set; }

        #region Effects

        /// <summary>
        /// Every LoadContent call replaces each effect with a new load, so a reference kept from
        /// before a reload points at the earlier load.
        /// </summary>
        public static Effect ReflectionShaderSky { get; private set; }
        public static Effect ReflectionShaderEntities { get; private set; }
        public static Effect SunRayShader { get; private set; }
        public static Effect GameViewFogShader { get; private set; }
        public static Effect GameViewOutlineShader { get; private set; }
        public static Effect SplatterEffect { get; private set; }
        public static Effect CloudShader { get; private set; }
        public static Effect ShadowShader { get; private set; }
        public static Effect MaskEffect { get; private set; }
        public static Effect MapMaskEffect { get; private set; }
        public static Effect AlphaTestEffect { get; private set; }
        public static Effect HslOverlayShader { get; private set; }
        public static Effect LightingShader { get; private set; }
        public static Effect HueShiftShader { get; private set; }
        public static Effect TerritoryShader { get; private set; }
        public static Effect StandardDrawShader { get; private set; }

        /// <summary>
        /// Made once by the first LoadContent and kept across later calls; each is a separate
        /// TiltShift built from the same shader name.
        /// </summary>
        public static TiltShift ShadowBlur { get; private set; }
        public static TiltShift FogBlur { get; private set; }
        public static TiltShift TerrainBlur { get; private set; }
        public static TiltShift TerritoryBlur { get; private set; }
        public static TiltShift MinimapBlur { get; private set; }
        public static TiltShift GameViewTiltShift { get; private set; }

        /// <summary>
        /// Built around GameViewTiltShift, so Bloom and the game-view tilt shift share one blur
        /// object.
        /// </summary>
        public static Bloom Bloom { get; private set; }

        #endregion

        /// <summary>
        /// Runs on every GameWrapper.LoadContent. The blurs are made once and reload their own
        /// shader on GameWrapper.OnLoadContent.
        /// </summary>
        public static void LoadContent(GameWrapper game, ContentManager content, GraphicsDevice device)
        {
            // Runs first so that Device and Resolution match the device of this load before
            // anything below is made.
            UpdateDevice(device);

            ReflectionShaderSky = LoadEffect(content, "reflectionsky");
            ReflectionShaderEntities = LoadEffect(content, "reflectionentities");
            SunRayShader = LoadEffect(content, "sunrays");
            GameViewFogShader = LoadEffect(content, "gameviewfog");
            GameViewOutlineShader = LoadEffect(content, "gameviewoutline");
            SplatterEffect = LoadEffect(content, "splatter");
            CloudShader = LoadEffect(content, "clouds");
            ShadowShader = LoadEffect(content, "shadows");
            MaskEffect = LoadEffect(content, "mask");
            MapMaskEffect = LoadEffect(content, "mapmask");
            AlphaTestEffect = LoadEffect(content, "alphatest");
            HslOverlayShader = LoadEffect(content, "hsloverlay");
            LightingShader = LoadEffect(content, "lighting");
            HueShiftShader = LoadEffect(content, "hueshift");
            TerritoryShader = LoadEffect(content, "territory");
            StandardDrawShader = LoadEffect(content, "standarddraw");

            // ShadowBlur stands for the whole group: the blurs and Bloom are always made together,
            // so one null check tells whether the first load has happened.
            if (ShadowBlur == null)
            {
                ShadowBlur = new TiltShift(content, BlurShaderName);
                FogBlur = new TiltShift(content, BlurShaderName);
                TerrainBlur = new TiltShift(content, BlurShaderName);
                TerritoryBlur = new TiltShift(content, BlurShaderName);
                MinimapBlur = new TiltShift(content, BlurShaderName);
                GameViewTiltShift = new TiltShift(content, BlurShaderName);
                Bloom = new Bloom(GameViewTiltShift);
            }
            // Runs on every call, while Bloom itself is built only once, so Bloom gets the content
            // manager and device of each load.
            Bloom.LoadContent(content, device);
        }

        private static Effect LoadEffect(ContentManager content, string name)
        {
            // The name is read below the content root's shaders folder; for example, "lighting"
            // becomes "shaders/lighting".
            return Filesystem.LoadContent<Effect>(content, "shaders/" + name);
        }

        /// <summary>
        /// Takes the device and its back-buffer size after a reset or loss; batches made for
        /// another device are dropped and made again on first use.
        /// </summary>
        public static void UpdateDevice(GraphicsDevice device)
        {
            // A null device is ignored, and the previous Device, batches and Resolution stay as
            // they were.
            if (device == null)
                return;
            // The batches were made for the old device, so a new device disposes all of them and
            // empties the list; Batch then makes a fresh batch for each number on its next use.
            if (device != Device)
            {
                foreach (GuardedSpriteBatch batch in _spriteBatches)
                    batch.Dispose();
                _spriteBatches.Clear();
                Device = device;
            }
            // Read on every call, even for the same device, so a back-buffer resize is picked up.
            // Example: a 1920 by 1080 back buffer gives Resolution X 1920 and Z 1080.
            Resolution = new Point2(device.PresentationParameters.BackBufferWidth, device.PresentationParameters.BackBufferHeight);
        }

        /// <summary>
        /// Half a back-buffer texel where the device uses DirectX 9 pixel addressing, else zero;
        /// the shaders add it to their texture coordinates.
        /// </summary>
        public static Vector2 GetTexelOffset()
        {
            // Device must already be set. Example: with the offset in use at 1920 by 1080, the
            // result is about (0.00026, 0.00046), half a texel in each direction.
            if (!Device.UseHalfPixelOffset)
                return Vector2.Zero;
            return new Vector2(0.5f / Resolution.X, 0.5f / Resolution.Z);
        }

        private static GuardedSpriteBatch Batch(int spriteBatch)
        {
            // Creates every missing batch up to the index, each named after its slot. Example:
            // Batch(2) on an empty list makes GraphicsManager[0], [1] and [2] and returns the last
            // one. A negative index skips the loop, and the list indexer throws.
            while (_spriteBatches.Count <= spriteBatch)
                _spriteBatches.Add(new GuardedSpriteBatch(Device) { Name = "GraphicsManager[" + _spriteBatches.Count + "]" });
            return _spriteBatches[spriteBatch];
        }

        #region Render targets

        /// <summary>
        /// Forwards to the device; a null target selects the back buffer, as in XNA and MonoGame.
        /// </summary>
        public static void SetRenderTarget(RenderTarget2D renderTarget)
        {
            Device.SetRenderTarget(renderTarget);
        }

        /// <summary>
        /// No targets, as GetRenderTargets returns while drawing to the back buffer, binds the back
        /// buffer.
        /// </summary>
        public static void SetRenderTargets(params RenderTargetBinding[] renderTargets)
        {
            Device.SetRenderTargets(renderTargets);
        }

        /// <summary>
        /// Returns the device's current bindings, which a caller can keep and later pass back to
        /// SetRenderTargets to restore them.
        /// </summary>
        public static RenderTargetBinding[] GetRenderTargets()
        {
            return Device.GetRenderTargets();
        }

        /// <summary>
        /// Clears whatever is bound at the moment, so the render target has to be set first.
        /// </summary>
        public static void Clear(Color color)
        {
            Device.Clear(color);
        }

        public static void Clear(ClearOptions options, Color color, float depth, int stencil)
        {
            Device.Clear(options, color, depth, stencil);
        }

        #endregion

        #region Begin and End

        /// <summary>
        /// The general form: any batch number, every state optional, plus an effect and a
        /// transform. A call with only an int, or with no arguments, comes here, and with no
        /// arguments it begins batch 0.
        /// </summary>
        public static void Begin(int spriteBatch = 0, SpriteSortMode sortMode = SpriteSortMode.Deferred, BlendState blendState = null, SamplerState samplerState = null, DepthStencilState depthStencilState = null, RasterizerState rasterizerState = null, Effect effect = null, Matrix? matrix = null)
        {
            Batch(spriteBatch).Begin(sortMode, blendState, samplerState, depthStencilState, rasterizerState, effect, matrix);
        }

        /// <summary>
        /// Chosen over the form above when all seven arguments are given and no matrix, since C#
        /// prefers the overload that needs no defaults; it calls the batch's Begin without a
        /// transform.
        /// </summary>
        public static void Begin(int spriteBatch, SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect shader)
        {
            Batch(spriteBatch).Begin(sortMode, blendState, samplerState, depthStencilState, rasterizerState, shader);
        }

        /// <summary>
        /// Begins batch 0.
        /// </summary>
        public static void Begin(SpriteSortMode sortMode, BlendState blendState = null, SamplerState samplerState = null, DepthStencilState depthStencilState = null, RasterizerState rasterizerState = null, Effect effect = null, Matrix? matrix = null)
        {
            // A leading SpriteSortMode picks this form, since the enum does not convert implicitly
            // to the int batch number.
            Batch(0).Begin(sortMode, blendState, samplerState, depthStencilState, rasterizerState, effect, matrix);
        }

        public static void End(int spriteBatch = 0)
        {
            // Uses the number given to the matching Begin. A number that was never begun here gets
            // a new batch from Batch before End runs on it.
            Batch(spriteBatch).End();
        }

        #endregion

        #region Draw on batch 0

        /// <summary>
        /// Every overload in this region draws on batch 0, so batch 0 is the one the caller begins
        /// and ends around them, either by number or through the SpriteSortMode form.
        /// </summary>
        public static void Draw(Texture2D texture, Vector2 position, Color color)
        {
            Batch(0).Draw(texture, position, color);
        }

        public static void Draw(Texture2D texture, Rectangle destinationRectangle, Color color)
        {
            Batch(0).Draw(texture, destinationRectangle, color);
        }

        public static void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color)
        {
            Batch(0).Draw(texture, position, sourceRectangle, color);
        }

        public static void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color)
        {
            Batch(0).Draw(texture, destinationRectangle, sourceRectangle, color);
        }

        /// <summary>
        /// In the destination-rectangle form the texture is stretched to the rectangle and rotated
        /// about origin, which is given in source texels.
        /// </summary>
        public static void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, SpriteEffects effects = SpriteEffects.None, float layerDepth = 0f)
        {
            Batch(0).Draw(texture, destinationRectangle, sourceRectangle, color, rotation, origin, effects, layerDepth);
        }

        /// <summary>
        /// A float scale scales both axes alike; the next overload takes separate X and Y factors.
        /// </summary>
        public static void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects = SpriteEffects.None, float layerDepth = 0f)
        {
            Batch(0).Draw(texture, position, sourceRectangle, color, rotation, origin, scale, effects, layerDepth);
        }

        public static void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects = SpriteEffects.None, float layerDepth = 0f)
        {
            Batch(0).Draw(texture, position, sourceRectangle, color, rotation, origin, scale, effects, layerDepth);
        }

        /// <summary>
        /// There is no batch-0 StringBuilder overload with rotation and scale; the numbered forms
        /// below have one, so pass 0 there.
        /// </summary>
        public static void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color)
        {
            Batch(0).DrawString(spriteFont, text, position, color);
        }

        public static void DrawString(SpriteFont spriteFont, StringBuilder text, Vector2 position, Color color)
        {
            Batch(0).DrawString(spriteFont, text, position, color);
        }

        public static void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth)
        {
            Batch(0).DrawString(spriteFont, text, position, color, rotation, origin, scale, effects, layerDepth);
        }

        public static void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth)
        {
            Batch(0).DrawString(spriteFont, text, position, color, rotation, origin, scale, effects, layerDepth);
        }

        #endregion

        #region Draw on a chosen batch

        /// <summary>
        /// The same draws with the batch number first; a number beyond the batches made so far
        /// creates new ones through Batch.
        /// </summary>
        public static void Draw(int spriteBatch, Texture2D texture, Vector2 position, Color color)
        {
            Batch(spriteBatch).Draw(texture, position, color);
        }

        public static void Draw(int spriteBatch, Texture2D texture, Rectangle destinationRectangle, Color color)
        {
            Batch(spriteBatch).Draw(texture, destinationRectangle, color);
        }

        public static void Draw(int spriteBatch, Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color)
        {
            Batch(spriteBatch).Draw(texture, position, sourceRectangle, color);
        }

        public static void Draw(int spriteBatch, Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color)
        {
            Batch(spriteBatch).Draw(texture, destinationRectangle, sourceRectangle, color);
        }

        public static void Draw(int spriteBatch, Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, SpriteEffects effects = SpriteEffects.None, float layerDepth = 0f)
        {
            Batch(spriteBatch).Draw(texture, destinationRectangle, sourceRectangle, color, rotation, origin, effects, layerDepth);
        }

        public static void Draw(int spriteBatch, Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects = SpriteEffects.None, float layerDepth = 0f)
        {
            Batch(spriteBatch).Draw(texture, position, sourceRectangle, color, rotation, origin, scale, effects, layerDepth);
        }

        public static void Draw(int spriteBatch, Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects = SpriteEffects.None, float layerDepth = 0f)
        {
            Batch(spriteBatch).Draw(texture, position, sourceRectangle, color, rotation, origin, scale, effects, layerDepth);
        }

        /// <summary>
        /// The text overloads take a string or a StringBuilder, and scale as one float or per axis,
        /// in every combination.
        /// </summary>
        public static void DrawString(int spriteBatch, SpriteFont spriteFont, string text, Vector2 position, Color color)
        {
            Batch(spriteBatch).DrawString(spriteFont, text, position, color);
        }

        public static void DrawString(int spriteBatch, SpriteFont spriteFont, StringBuilder text, Vector2 position, Color color)
        {
            Batch(spriteBatch).DrawString(spriteFont, text, position, color);
        }

        public static void DrawString(int spriteBatch, SpriteFont spriteFont, string text, Vector2 position, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth)
        {
            Batch(spriteBatch).DrawString(spriteFont, text, position, color, rotation, origin, scale, effects, layerDepth);
        }

        public static void DrawString(int spriteBatch, SpriteFont spriteFont, string text, Vector2 position, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth)
        {
            Batch(spriteBatch).DrawString(spriteFont, text, position, color, rotation, origin, scale, effects, layerDepth);
        }

        public static void DrawString(int spriteBatch, SpriteFont spriteFont, StringBuilder text, Vector2 position, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth)
        {
            Batch(spriteBatch).DrawString(spriteFont, text, position, color, rotation, origin, scale, effects, layerDepth);
        }

        public static void DrawString(int spriteBatch, SpriteFont spriteFont, StringBuilder text, Vector2 position, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth)
        {
            Batch(spriteBatch).DrawString(spriteFont, text, position, color, rotation, origin, scale, effects, layerDepth);
        }

        #endregion
    }
}
