/*
 * Places short-lived ground marks in the world and draws them, using a pooled Decal object for
 * each mark. Init rolls the per-instance randomness: mirror flip, extra lifetime, and which
 * texture to use. After that, Update advances the timer and flags the decal for removal, and Draw
 * reads colour and scale from the data's KeyList at the current Timer/Lifetime point. A decal
 * shows either an animated sprite, which it creates in the world's sprite pool and releases in
 * Remove, or a static texture. Because instances are reused, Init must reset every field that a
 * previous use could have set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Armada.Graphics;
using ArmadaData;

namespace Armada
{
    /// <summary>
    /// Pooled decal. Instances are recycled, so everything a use depends on is set in Init rather
    /// than in the constructor.
    /// </summary>
    public class Decal : PooledResourceItem
    {
        public DecalData Data;
        private World _world;
        public FPoint WorldPosition;
        public Point2 GridPosition;
        public int Layer;
        /// <summary>
        /// Base size multiplier. It is multiplied by the key-framed scale in Draw.
        /// </summary>
        public FInt Scale = FInt.One;
        /// <summary>
        /// Seconds elapsed since Init. It only advances when the data's base Lifetime is positive.
        /// </summary>
        public FInt Timer;
        /// <summary>
        /// Per-instance lifetime, meaning the data's base Lifetime plus a random share of
        /// LifetimeVariance.
        /// </summary>
        public FInt Lifetime;
        
        [XmlIgnore]
        public DataTexture Texture;
        [XmlIgnore]
        public AnimatedSprite Sprite;

        /// <summary>
        /// Chosen at random in Init. It only mirrors the texture path in Draw.
        /// </summary>
        public bool Flip;

        NetRandom _random = new NetRandom();

        public Decal() { }
        /// <summary>
        /// Clears Texture and Sprite first, so a recycled decal does not keep the visual from its
        /// previous use. The grid position is cached once here, since nothing in this class moves
        /// the decal.
        /// </summary>
        public void Init(World world, DecalData data, FPoint worldPos)
        {
            Data = data;
            Timer = FInt.Zero;
            _world = world;
            Texture = null;
            Sprite = null;
            Lifetime = Data.Lifetime;
            WorldPosition = worldPos;
            GridPosition = _world.GetGridPosition(WorldPosition);
            Flip = _random.Next(0, 2) == 0;
            // Stretches the lifetime by a random fraction of the variance. Example: Lifetime 10
            // and LifetimeVariance 4 with a draw of 0.5 gives 12.
            Lifetime += (FInt)_random.NextDouble() * Data.LifetimeVariance;
            
            // A sprite in the data takes priority. Otherwise one of the data's textures is picked
            // at random.
            if (Data.Sprite != null)
            {
                Sprite = world.Sprites.Create();
                Sprite.Init(Data.Sprite, 0, null);
            }
            else
            {
                int index = _random.Next(0, Data.Textures.Count);
                Texture = Data.Textures[index];
            }
        }

        public void PostLoad()
        {
            if (Sprite != null)
            {
                // Gives the sprite a fixed draw elevation. Draw passes this value back into
                // Sprite.Draw.
                Sprite.SpriteData.DrawElevation = 0.002f;
            }
        }

        public override void Update(FInt dt)
        {
            base.Update(dt);
            if (Sprite != null)
            {
                Sprite.Update(dt);
            }
            // Tests the data's base Lifetime, not the randomized one. A base of zero or less makes
            // the decal permanent, and its Timer stays at 0, so the keys are always read at their
            // start.
            if (Data.Lifetime > 0)
            {
                Timer += dt;
                if (Timer >= Lifetime)
                {
                    // Only flags the decal. The pool acts on RemoveFlag.
                    RemoveFlag = true;
                }
            }
        }

        /// <summary>
        /// Flags the owned sprite as well, so the sprite created in Init does not outlive its
        /// decal.
        /// </summary>
        public override void Remove()
        {
            if (Sprite != null)
            {
                Sprite.RemoveFlag = true;
            }
        }

        public override void Draw(int spriteBatch, Team cameraTeam, bool flip, List<Rectangle> screenRects, Dictionary<int, List<Rectangle>> teamScreenRects)
        {
            base.Draw(spriteBatch, cameraTeam, flip, screenRects, teamScreenRects);

            FPoint pos = WorldPosition;
            Color c = Color.White;
            KeyList.Key first, second;
            // Finds the two keys around the current point in the lifetime. Scale and colour are
            // interpolated between them.
            Data.Keys.Get((float)Timer, (float)Lifetime, out first, out second);
            float scale = KeyList.GetScale((float)Timer, (float)Lifetime, first, second);

            Vector3 position = _world.GetWorldPixelPosition(pos);

            if (Sprite != null)
            {
                Vector2 cornerBottomRight = Vector2.One * (float)Scale * (float)scale;
                c = KeyList.GetColor((float)Timer, (float)Lifetime, first, second);

                float z = _world.GetWorldDepth(pos);
                // Raises depth slightly as the decal ages, so overlapping decals at one spot get
                // distinct depths.
                z += (float)Timer * 0.00001f;
                Sprite.Draw(spriteBatch, _world.GetWorldPixelPosition(pos), Sprite.SpriteData.DrawElevation, c, cornerBottomRight, z);
            }
            else if (Texture != null)
            {
                var texture = Texture.Get(true).Texture;
                if (texture != null)
                {
                    Vector2 cornerBottomRight = new Vector2(texture.Width, texture.Height) * (float)Scale * (float)scale;
                    // The screen box uses the pixel position's X and Z as its left and top. Its
                    // size is the texture size times Scale times the key scale.
                    Rectangle spriteBounds = new Rectangle((int)position.X, (int)position.Z, (int)cornerBottomRight.X, (int)cornerBottomRight.Y);

                    bool visible = true;
                    // With a camera team, that team's rectangle list is used. Otherwise the shared
                    // list is used.
                    var rects = cameraTeam != null ? teamScreenRects[cameraTeam.TeamIndex] : screenRects;
                    foreach (var r in rects)
                    {
                        if (r.Intersects(spriteBounds)) { visible = false; break; }
                    }
                    // Draws only when the box overlaps at least one rectangle in the list. If it
                    // overlaps none, the method returns without drawing.
                    if (visible)
                    {
                        return;
                    }
                    c = KeyList.GetColor((float)Timer, (float)Lifetime, first, second);

                    float z = _world.GetWorldDepth(pos);
                    z += (float)Timer * 0.00001f;
                    // Rotation 0 and an origin at the texture's centre. Flip mirrors the texture
                    // horizontally.
                    SpriteRenderer.Use.Draw(spriteBatch, texture, spriteBounds, new Rectangle(0, 0, texture.Width, texture.Height), c, 0,
                        new Vector2(texture.Width, texture.Height) / 2, Flip ? SpriteEffects.FlipHorizontally : SpriteEffects.None, z);
                }
            }
        }
    }
}
