/*
 * Plays frame animations from a SpriteData sheet and submits the current frame for drawing through
 * several paths. Init binds the sheet, texture and owner and allocates the shadow buffers, so it
 * has to run before Update, GetShadowVerts or any draw method that reads _texture. PlayAnimation
 * and SetAngle choose the Animation record; Update counts FrameTimer down to step Frame, loop,
 * finish, and fire frame events on a GameplayEntity owner. The draw methods take the frame's
 * rectangle from SpriteData and send it to EntitySpriteBatcher (with a per-camera-team list
 * cache), SpriteRenderer, GraphicsManager or a caller's batch. Public XmlAttribute members carry
 * playback state through XML serialization, and Init rebuilds the resolved animation record from
 * them.
 */
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using static ArmadaData.SpriteData;
using static Armada.Graphics.EntitySpriteBatcher;

namespace Armada.Graphics
{
    /// <summary>
    /// Holds one sprite's playback position (animation name, frame, loop count, countdown timer,
    /// angle) plus the resolved Animation record and texture needed to draw it.
    /// </summary>
    public class AnimatedSprite : PooledResourceItem
    {
        /// <summary>
        /// Receives the Animation record that has just finished, which is not necessarily the one
        /// playing when the handler runs.
        /// </summary>
        public delegate void AnimationCompleteFunction(Animation animation);
        /// <summary>
        /// Raised from Update when a non-infinite animation runs out of loops, after Frame, Paused
        /// and Complete are set and after any switch to IdleAnimation has begun.
        /// </summary>
        public event AnimationCompleteFunction OnAnimationComplete;

        /// <summary>
        /// Not written to XML itself; DataName stands in for it so the sheet is saved by name and
        /// looked up again on load.
        /// </summary>
        [XmlIgnore()]
        public SpriteData SpriteData;

        /// <summary>
        /// The getter calls SpriteData.GetName, so SpriteData must be set before serializing; the
        /// setter replaces SpriteData with whatever DataSet.Active resolves for the name.
        /// </summary>
        [XmlAttribute("Data")]
        public virtual string DataName { get => SpriteData.GetName(); set => SpriteData = DataSet.Active.GetAnonData(value, true) as SpriteData; }

        /// <summary>
        /// Name of the current animation; PlayAnimation, SetAngle and Init look it up together with
        /// an angle to get the record that drives playback.
        /// </summary>
        [XmlAttribute()]
        public string Animation;
        /// <summary>
        /// Absolute frame index into the sheet, kept between the animation's StartFrame and
        /// EndFrame by PlayAnimation and Update.
        /// </summary>
        [XmlAttribute()]
        public int Frame;
        /// <summary>
        /// Counts completed passes of the current animation; compared against the animation's Loop
        /// value to decide when it finishes.
        /// </summary>
        [XmlAttribute()]
        public int LoopCounter;
        [XmlAttribute()]
        public bool Paused;
        /// <summary>
        /// Set once a finite animation runs out of loops; while it is true, PlayAnimation ignores
        /// the old animation's non-interrupt rule.
        /// </summary>
        [XmlAttribute()]
        public bool Complete;
        /// <summary>
        /// Selects which per-angle variant SpriteData.GetAnimation returns; the value 1 also
        /// mirrors drawing and the particle point, unless the sheet sets MustUseCorrectAngle.
        /// </summary>
        [XmlAttribute()]
        public int Angle;

        /// <summary>
        /// Raw fixed-point value of the frame countdown, kept public as a long so XmlSerializer can
        /// write it under the name FrameTimer.
        /// </summary>
        [XmlAttribute("FrameTimer")]
        public long _frameTimer;
        [XmlIgnore]
        public FInt FrameTimer { get => FInt.Create(_frameTimer); set => _frameTimer = value.RawValue; }

        /// <summary>
        /// Used instead of the animation's FrameTime when Update refills the timer, but only while
        /// OverrideFrameTime is true; PlayAnimation still starts the timer from the animation's own
        /// FrameTime.
        /// </summary>
        [XmlIgnore()]
        public FInt CustomFrameTime;
        [XmlIgnore()]
        public bool OverrideFrameTime;

        /// <summary>
        /// Private and so never serialized; Init, PlayAnimation and SetAngle resolve it from
        /// Animation and Angle, and playback is inert while it is null.
        /// </summary>
        private Animation _animationData;
        /// <summary>
        /// Texture cached by Init and used by the direct draw paths and GetUVs; the queued paths
        /// read SpriteData.Texture instead.
        /// </summary>
        private DataTexture _texture;

        /// <summary>
        /// Owner entity; frame events are only executed when it is a GameplayEntity.
        /// </summary>
        private DrawableEntity _parent;

        /// <summary>
        /// Four-corner buffers reused on every GetShadowVerts call, so callers receive the same
        /// arrays, overwritten on the next call.
        /// </summary>
        private Vector3[] _shadowVerts;
        private Vector2[] _shadowUVs;

        [XmlIgnore()]
        public FPoint ParticleAttachPoint { get; private set; }

        [XmlIgnore()]
        public string IdleAnimation = "idle";

        /// <summary>
        /// Switching to a different sheet clears the animation name, record and frame so nothing
        /// from the old sheet survives; with the same sheet (for example after XML loading) the
        /// saved Animation, Frame and Angle are kept and only the record is resolved again.
        /// </summary>
        public void Init(SpriteData data, int startAnimation = 0, DrawableEntity parent = null)
        {
            if (SpriteData != data)
            {
                Animation = "";
                _animationData = null;
                Frame = 0;
            }
            SpriteData = data;
            _texture = SpriteData.Texture;

            _parent = parent;

            // Only resolves when no record is held yet; after a sheet change this looks up the
            // empty name, and a null result leaves the sprite idle until PlayAnimation is called.
            if (Animation != null && _animationData == null)
            {
                _animationData = SpriteData.GetAnimation(Animation, Angle);
                if (_animationData != null)
                {
                    ParticleAttachPoint = World.SpritePixelToWorldSpace(_animationData.ParticleAttachPoint);
                }
            }

            _shadowVerts = new Vector3[4];
            _shadowUVs = new Vector2[4];
        }

        /// <summary>
        /// Compares by name only, so it stays true after the animation completes or pauses on its
        /// last frame.
        /// </summary>
        public bool IsAnimationPlaying(string a)
        {
            return a == Animation;
        }

        /// <summary>
        /// Starts the animation and jumps part way through it, where progress is a fraction of the
        /// span from StartFrame to EndFrame.
        /// </summary>
        public void PlayAnimationWithProgress(string a, FInt progress)
        {
            PlayAnimation(a);

            // If PlayAnimation refused the switch, this record is still the previous animation,
            // and the progress is applied to it.
            if (_animationData != null)
            {
                // Example: StartFrame 2, EndFrame 10, progress 0.3 gives toProgress 2.4, so Frame
                // becomes 4 and FrameTimer is 0.4 times FrameTime.
                FInt toProgress = (_animationData.EndFrame - _animationData.StartFrame) * progress;
                Frame = (int)toProgress + _animationData.StartFrame;

                FrameTimer = (toProgress % FIntConst.OneF) * _animationData.FrameTime;
            }
        }

        /// <summary>
        /// Restarts the current animation from its first frame with a zero timer, so the next
        /// Update with positive dt advances a frame at once; Complete and Paused are left as they
        /// are.
        /// </summary>
        public void ResetAnimation()
        {
            LoopCounter = 0;
            FrameTimer = 0;
            if (_animationData != null)
            {
                Frame = _animationData.StartFrame;
            }
        }

        /// <summary>
        /// Calling again with the name already playing does nothing, even with a different angle;
        /// use SetAngle to change direction.
        /// </summary>
        public void PlayAnimation(string a, int angle = 0)
        {
            if (a == Animation && _animationData != null)
            {
                return;
            }

            Animation anim = SpriteData.GetAnimation(a, angle);
            if (anim == null)
            {
                return;
            }

            // A running animation that cannot be interrupted and has not completed keeps playing
            // unless the new one has strictly higher priority; e.g. current priority 2 blocks a
            // new priority 2 but not a priority 3.
            if (_animationData != null && !_animationData.CanInterrupt && !Complete && anim.Priority <= _animationData.Priority)
            {
                return;
            }

            Complete = false;
            Paused = false;
            _animationData = anim;
            Animation = a;
            Frame = _animationData.StartFrame;
            LoopCounter = 0;
            ParticleAttachPoint = World.SpritePixelToWorldSpace(_animationData.ParticleAttachPoint);
            // The timer is filled with a whole frame's time, so the start frame is shown for its
            // full duration.
            FrameTimer = _animationData.FrameTime;
            // Runs after the fields are set, so when the angle changes the angle-specific record
            // is resolved for the new name and the particle point is recomputed with mirroring.
            SetAngle(angle);

            // Events scheduled on the start frame fire here, since Update only checks events after
            // it advances a frame.
            if (_parent is GameplayEntity)
            {
                foreach (EventData evt in _animationData.Events)
                {
                    if (evt.Time == Frame)
                    {
                        (_parent as GameplayEntity).ExecuteEvent(evt, FIntConst.OneF);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when the angle is unchanged; otherwise it swaps to that angle's record for
        /// the current name and restarts at its StartFrame if the record differs.
        /// </summary>
        public void SetAngle(int angle)
        {
            if (angle != Angle)
            {
                if (SpriteData != null)
                {
                    Animation animData = SpriteData.GetAnimation(Animation, angle);

                    if (animData != null && animData != _animationData)
                    {
                        _animationData = animData;
                        Frame = _animationData.StartFrame;
                    }
                }

                Angle = angle;
                if (_animationData != null)
                {
                    ParticleAttachPoint = World.SpritePixelToWorldSpace(_animationData.ParticleAttachPoint);
                    // At angle 1 the attach point is mirrored by negating X and Z, matching the
                    // horizontal flip used when drawing.
                    if (Angle == 1)
                    {
                        ParticleAttachPoint = new FPoint(-ParticleAttachPoint.X, ParticleAttachPoint.Y, -ParticleAttachPoint.Z);
                    }
                }
            }
        }

        /// <summary>
        /// Screen X and Z are used as the 2D x and y; e.g. a 16x24 frame at scale 2 drawn at (100,
        /// 200) with pivot X 8, Z 20 gives a 32x48 rectangle at (92, 180).
        /// </summary>
        public Rectangle GetDestinationRectangle(Vector3 screenPos, float scale, Point2 pivot)
        {
            Rectangle sourceRect = SpriteData.GetFrameRect(Frame);
            Vector2 destSize = new Vector2(sourceRect.Width, sourceRect.Height) * scale;
            Rectangle destRect = new Rectangle((int)screenPos.X, (int)screenPos.Z, (int)destSize.X, (int)destSize.Y);
            destRect.Offset(-pivot.X, -pivot.Z);
            return destRect;
        }

        /// <summary>
        /// Builds a four-vertex quad for the frame's shadow, skewed by the sun, plus matching UVs;
        /// vertices 0 and 2 form the top edge and 1 and 3 the bottom, and only X and Y are written.
        /// </summary>
        public void GetShadowVerts(Vector3 screenPos, Vector2 scale, float rotation, int flyingElevation, float timeOfDay, float sunAngle,
            out Vector3[] verts, out Vector2[] uvs, out Rectangle frameRect, out Vector2 pivot, out SpriteEffects effects, out bool flipVerts)
        {
            frameRect = SpriteData.GetFrameRect(Frame);
            Vector2 destSize = new Vector2(frameRect.Width, frameRect.Height) * scale;
            Rectangle destRect = new Rectangle((int)screenPos.X, (int)screenPos.Z, (int)destSize.X, (int)destSize.Y);
            pivot = SpriteData.Pivot.ToVector();

            // Shadow length factor: zero when timeOfDay is 0.5 (sin is 1), and growing without
            // bound as timeOfDay nears 0 or 1 where sin approaches 0.
            float tod = 1f / (float)Math.Sin(timeOfDay * Math.PI) - 1f;
            // sunAngle is measured in half turns since it is multiplied by pi; the direction is
            // scaled by the length factor.
            float sunX = (float)Math.Cos(sunAngle * Math.PI) * tod;
            float sunY = (float)Math.Sin(sunAngle * Math.PI) * tod;

            float sunXBottom = (pivot.Y - destRect.Height) * sunY;
            float sunXTop = destRect.Height * sunY;

            float sunYBottom = sunX * destRect.Height;
            float sunYTop = sunX * destRect.Height + destRect.Width;

            // The shadow's base sits on the frame's top edge, lowered by flyingElevation, and its
            // far edge is pushed by height times sunY.
            float bottomY = destRect.Top + flyingElevation;
            float topY = bottomY + sunXTop;
            float left = destRect.Left - pivot.X;

            effects = (Angle == 1 && SpriteData != null && !SpriteData.MustUseCorrectAngle) ? SpriteEffects.FlipHorizontally : SpriteEffects.None;
            // When mirrored, left and right X positions are swapped between vertex pairs so the
            // flipped image stays on the same quad, and the flipVerts test on sunY is inverted.
            if (effects == SpriteEffects.FlipHorizontally)
            {
                flipVerts = sunY >= 0;

                _shadowVerts[0].X = left + sunYTop;
                _shadowVerts[0].Y = topY;
                _shadowVerts[1].X = left + destRect.Width;
                _shadowVerts[1].Y = bottomY;
                _shadowVerts[2].X = left + sunYBottom;
                _shadowVerts[2].Y = topY;
                _shadowVerts[3].X = left;
                _shadowVerts[3].Y = bottomY;

            }
            else
            {
                flipVerts = sunY < 0;

                _shadowVerts[0].X = left + sunYBottom;
                _shadowVerts[0].Y = topY;
                _shadowVerts[1].X = left;
                _shadowVerts[1].Y = bottomY;
                _shadowVerts[2].X = left + sunYTop;
                _shadowVerts[2].Y = topY;
                _shadowVerts[3].X = left + destRect.Width;
                _shadowVerts[3].Y = bottomY;
            }

            // UVs are the frame rectangle divided by the sheet texture size, in the same corner
            // order as the vertices: top-left, bottom-left, top-right, bottom-right.
            _shadowUVs[0] = new Vector2((float)frameRect.Left / SpriteData.Texture.Get(true).Texture.Width, (float)frameRect.Top / SpriteData.Texture.Get(true).Texture.Height);
            _shadowUVs[1] = new Vector2(_shadowUVs[0].X, (float)frameRect.Bottom / SpriteData.Texture.Get(true).Texture.Height);
            _shadowUVs[2] = new Vector2((float)frameRect.Right / SpriteData.Texture.Get(true).Texture.Width, _shadowUVs[0].Y);
            _shadowUVs[3] = new Vector2(_shadowUVs[2].X, _shadowUVs[1].Y);

            verts = _shadowVerts;
            uvs = _shadowUVs;
        }

        /// <summary>
        /// Counts FrameTimer down by dt and advances one frame for each refill, so a large dt can
        /// step several frames; e.g. FrameTime 0.1, timer 0.05, dt 0.28 steps three frames and
        /// leaves 0.07.
        /// </summary>
        public void Update(FInt dt)
        {
            if (Paused)
            {
                return;
            }

            if (_animationData != null)
            {
                FInt prevFrameTimer = FrameTimer;
                FrameTimer -= dt;
                // A FrameTime of zero or less stops frame advancement, which also keeps this loop
                // from spinning forever.
                while (FrameTimer < 0 && _animationData.FrameTime > 0)
                {
                    if (OverrideFrameTime)
                    {
                        FrameTimer += CustomFrameTime;
                    }
                    else
                    {
                        FrameTimer += _animationData.FrameTime;
                    }

                    ++Frame;
                    if (Frame > _animationData.EndFrame)
                    {
                        LoopCounter++;

                        // Loop -1 repeats forever; otherwise it is the pass count, e.g. Loop 2
                        // restarts once and finishes at the end of the second pass, and 0 or 1
                        // finish after the first.
                        if (_animationData.Loop == -1 || LoopCounter < _animationData.Loop)
                        {
                            Frame = _animationData.StartFrame;
                        }
                        else
                        {
                            Frame = _animationData.EndFrame;
                            Paused = _animationData.PauseOnComplete;
                            // Complete is set before idle is requested so PlayAnimation's
                            // non-interrupt check does not block the switch.
                            Complete = true;

                            // Switching to idle replaces _animationData, so the finished animation
                            // is kept for the completion callback, and the event scan is skipped
                            // because PlayAnimation already fired the new start-frame events.
                            Animation finished = _animationData;
                            if (!_animationData.PauseOnComplete)
                            {
                                PlayAnimation(IdleAnimation);
                            }
                            OnAnimationComplete?.Invoke(finished);
                            if (_animationData != finished)
                            {
                                continue;
                            }
                        }
                    }

                    // Fires each event whose Time equals the frame just entered, including
                    // StartFrame after a loop restart.
                    if (_parent is GameplayEntity)
                    {
                        foreach (EventData evt in _animationData.Events)
                        {
                            if (evt.Time == Frame)
                            {
                                (_parent as GameplayEntity).ExecuteEvent(evt, FIntConst.OneF);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One slot per camera team, so cameraTeam must be 0 to 4; each slot keeps the list
        /// EntitySpriteBatcher returned and hands it back on the next call for that team.
        /// </summary>
        private List<DrawSprite>[] _cachedDrawSpriteListNormal = new List<DrawSprite>[5];
        private List<DrawSprite>[] _cachedDrawSpriteListShadow = new List<DrawSprite>[5];
        /// <summary>
        /// Nulls the normal-sprite slots so the next queued sprite per team passes no previous
        /// list; the shadow slots keep their lists.
        /// </summary>
        public void ClearCache()
        {
            for (int i = 0; i < 5; ++i)
            {
                _cachedDrawSpriteListNormal[i] = null;
            }
        }
        /// <summary>
        /// Sizes the current frame by scale at the screen X/Z position and queues it, with depth
        /// reduced by drawElevation and mirroring when Angle is 1 as elsewhere.
        /// </summary>
        public void QueueSprite(EntitySpriteBatcher.SpriteType spriteType, int cameraTeam, Vector3 screenPos, float drawElevation, Color color, Color tint, Vector2 scale, float depth, int pixelElevation, float rotation = 0, int flyingElevation = 0, bool drawReflection = true)
        {
            Rectangle sourceRect = SpriteData.GetFrameRect(Frame);
            Vector2 destSize = new Vector2(sourceRect.Width, sourceRect.Height) * scale;
            Rectangle destRect = new Rectangle((int)screenPos.X, (int)screenPos.Z, (int)destSize.X, (int)destSize.Y);
            _cachedDrawSpriteListNormal[cameraTeam] = EntitySpriteBatcher.Use.QueueSprite(spriteType, cameraTeam, SpriteData.Texture, SpriteData.TintMap, destRect, sourceRect, color, tint, rotation, SpriteData.Pivot.ToVector(), (Angle == 1 && SpriteData != null && !SpriteData.MustUseCorrectAngle) ? SpriteEffects.FlipHorizontally : SpriteEffects.None, depth - drawElevation, pixelElevation, flyingElevation, drawReflection, _cachedDrawSpriteListNormal[cameraTeam]);
        }
        /// <summary>
        /// Builds the same sprite as QueueSprite and passes the cached list along, but does not
        /// store whatever the batcher returns.
        /// </summary>
        public void QueueSpriteNoCache(EntitySpriteBatcher.SpriteType spriteType, int cameraTeam, Vector3 screenPos, float drawElevation, Color color, Color tint, Vector2 scale, float depth, int pixelElevation, float rotation = 0, int flyingElevation = 0, bool drawReflection = true)
        {
            Rectangle sourceRect = SpriteData.GetFrameRect(Frame);
            Vector2 destSize = new Vector2(sourceRect.Width, sourceRect.Height) * scale;
            Rectangle destRect = new Rectangle((int)screenPos.X, (int)screenPos.Z, (int)destSize.X, (int)destSize.Y);
            EntitySpriteBatcher.Use.QueueSprite(spriteType, cameraTeam, SpriteData.Texture, SpriteData.TintMap, destRect, sourceRect, color, tint, rotation, SpriteData.Pivot.ToVector(), (Angle == 1 && SpriteData != null && !SpriteData.MustUseCorrectAngle) ? SpriteEffects.FlipHorizontally : SpriteEffects.None, depth - drawElevation, pixelElevation, flyingElevation, drawReflection, _cachedDrawSpriteListNormal[cameraTeam]);
        }
        /// <summary>
        /// Uses caller-supplied destination and source rectangles instead of the current frame,
        /// while still taking texture, tint map and pivot from SpriteData.
        /// </summary>
        public void QueueSprite(EntitySpriteBatcher.SpriteType spriteType, int cameraTeam, Rectangle destRect, Rectangle frameRect, float drawElevation, Color color, Color tint, Vector2 scale, float depth, int pixelElevation, float rotation = 0, int flyingElevation = 0, bool drawReflection = true)
        {
            _cachedDrawSpriteListNormal[cameraTeam] = EntitySpriteBatcher.Use.QueueSprite(spriteType, cameraTeam, SpriteData.Texture, SpriteData.TintMap, destRect, frameRect, color, tint, rotation, SpriteData.Pivot.ToVector(), (Angle == 1 && SpriteData != null && !SpriteData.MustUseCorrectAngle) ? SpriteEffects.FlipHorizontally : SpriteEffects.None, depth - drawElevation, pixelElevation, flyingElevation, drawReflection, _cachedDrawSpriteListNormal[cameraTeam]);
        }
        /// <summary>
        /// Computes the sun-skewed shadow quad and queues it as vertex data, caching the returned
        /// list per camera team apart from normal sprites.
        /// </summary>
        public void QueueVertexBuffer(int cameraTeam, Vector3 screenPos, Vector2 scale, float rotation, int flyingElevation, float timeOfDay, float sunAngle)
        {
            Vector3[] verts;
            Vector2[] uvs;
            Rectangle frameRect;
            Vector2 pivot;
            SpriteEffects effects;
            bool flipVerts;
            GetShadowVerts(screenPos, scale, rotation, flyingElevation, timeOfDay, sunAngle, out verts, out uvs, out frameRect, out pivot, out effects, out flipVerts);

            _cachedDrawSpriteListShadow[cameraTeam] = EntitySpriteBatcher.Use.QueueVertexBuffer(SpriteData.Texture, cameraTeam, verts, uvs, frameRect, rotation, pivot, effects, flyingElevation, flipVerts, _cachedDrawSpriteListShadow[cameraTeam]);
        }
        /// <summary>
        /// Same as the first QueueSprite but draws with the given texture and tint map; frame
        /// rectangle and pivot still come from SpriteData.
        /// </summary>
        public void QueueSprite(EntitySpriteBatcher.SpriteType spriteType, int cameraTeam, DataTexture texture, DataTexture tintMap, Vector3 screenPos, float drawElevation, Color color, Color tint, Vector2 scale, float depth, int pixelElevation, float rotation = 0, int flyingElevation = 0, bool drawReflection = true)
        {
            Rectangle sourceRect = SpriteData.GetFrameRect(Frame);
            Vector2 destSize = new Vector2(sourceRect.Width, sourceRect.Height) * scale;
            Rectangle destRect = new Rectangle((int)screenPos.X, (int)screenPos.Z, (int)destSize.X, (int)destSize.Y);
            _cachedDrawSpriteListNormal[cameraTeam] = EntitySpriteBatcher.Use.QueueSprite(spriteType, cameraTeam, texture, tintMap, destRect, sourceRect, color, tint, rotation, SpriteData.Pivot.ToVector(), (Angle == 1 && SpriteData != null && !SpriteData.MustUseCorrectAngle) ? SpriteEffects.FlipHorizontally : SpriteEffects.None, depth - drawElevation, pixelElevation, flyingElevation, drawReflection, _cachedDrawSpriteListNormal[cameraTeam]);
        }
        /// <summary>
        /// Passes null for the previous list and discards the result, so it neither reads nor
        /// updates the per-team cache.
        /// </summary>
        public void QueueSpriteNoCache(EntitySpriteBatcher.SpriteType spriteType, int cameraTeam, DataTexture texture, DataTexture tintMap, Vector3 screenPos, float drawElevation, Color color, Color tint, Vector2 scale, float depth, int pixelElevation, float rotation = 0, int flyingElevation = 0, bool drawReflection = true)
        {
            Rectangle sourceRect = SpriteData.GetFrameRect(Frame);
            Vector2 destSize = new Vector2(sourceRect.Width, sourceRect.Height) * scale;
            Rectangle destRect = new Rectangle((int)screenPos.X, (int)screenPos.Z, (int)destSize.X, (int)destSize.Y);
            EntitySpriteBatcher.Use.QueueSprite(spriteType, cameraTeam, texture, tintMap, destRect, sourceRect, color, tint, rotation, SpriteData.Pivot.ToVector(), (Angle == 1 && SpriteData != null && !SpriteData.MustUseCorrectAngle) ? SpriteEffects.FlipHorizontally : SpriteEffects.None, depth - drawElevation, pixelElevation, flyingElevation, drawReflection, null);
        }

        /// <summary>
        /// Scale is expressed in tiles: e.g. a 64-pixel-wide frame with TileOffset.X of 32 spans
        /// one tile width before the caller's scale is applied.
        /// </summary>
        public void DrawFloorAligned(int spriteBatchIndex, Vector3 screenPos, float drawElevation, Color color, float scale, float depth)
        {
            Rectangle sourceRect = SpriteData.GetFrameRect(Frame);
            SpriteRenderer.Use.DrawFloorAligned(spriteBatchIndex, screenPos, drawElevation, new Vector2((float)sourceRect.Width / (World.TileOffset.X * 2), (float)sourceRect.Height / (World.TileOffset.Y * 2)) * scale, _texture.Get(true).Texture, color, depth - drawElevation, sourceRect);
        }

        /// <summary>
        /// Draws at once through SpriteRenderer with no rotation, using the texture cached by Init.
        /// </summary>
        public void Draw(int spriteBatchIndex, Vector3 screenPos, float drawElevation, Color color, Vector2 scale, float depth)
        {
            Rectangle sourceRect = SpriteData.GetFrameRect(Frame);
            Vector2 destSize = new Vector2(sourceRect.Width, sourceRect.Height) * scale;
            Rectangle destRect = new Rectangle((int)screenPos.X, (int)screenPos.Z, (int)destSize.X, (int)destSize.Y);
            SpriteRenderer.Use.Draw(spriteBatchIndex, _texture.Get(true).Texture, destRect, sourceRect, color, 0f, SpriteData.Pivot.ToVector(), (Angle == 1 && SpriteData != null && !SpriteData.MustUseCorrectAngle) ? SpriteEffects.FlipHorizontally : SpriteEffects.None, depth - drawElevation);
        }

        /// <summary>
        /// Takes the flip from the caller rather than deriving it from Angle.
        /// </summary>
        public void Draw(int spriteBatchIndex, Vector3 screenPos, float drawElevation, Color color, Vector2 scale, SpriteEffects flip, float depth)
        {
            Rectangle sourceRect = SpriteData.GetFrameRect(Frame);
            Vector2 destSize = new Vector2(sourceRect.Width, sourceRect.Height) * scale;
            Rectangle destRect = new Rectangle((int)screenPos.X, (int)screenPos.Z, (int)destSize.X, (int)destSize.Y);
            SpriteRenderer.Use.Draw(spriteBatchIndex, _texture.Get(true).Texture, destRect, sourceRect, color, 0f, SpriteData.Pivot.ToVector(), flip, 
                depth - drawElevation);
        }

        /// <summary>
        /// Uses integer screen coordinates directly, the caller's pivot and layer depth 0, drawing
        /// to GraphicsManager slot 0.
        /// </summary>
        public void DrawImmediate(Point screenPos, Color color, Vector2 scale, Vector2 pivot)
        {
            Rectangle sourceRect = SpriteData.GetFrameRect(Frame);
            Vector2 destSize = new Vector2(sourceRect.Width, sourceRect.Height) * scale;
            Rectangle destRect = new Rectangle(screenPos.X, screenPos.Y, (int)destSize.X, (int)destSize.Y);
            GraphicsManager.Draw(0, _texture.Get(true).Texture, destRect, sourceRect, color, 0f, pivot, (Angle == 1 && SpriteData != null && !SpriteData.MustUseCorrectAngle) ? SpriteEffects.FlipHorizontally : SpriteEffects.None, 0f);
        }
        public void DrawImmediate(GuardedSpriteBatch spriteBatch, Point screenPos, Color color, Vector2 scale, Vector2 pivot)
        {
            Rectangle sourceRect = SpriteData.GetFrameRect(Frame);
            Vector2 destSize = new Vector2(sourceRect.Width, sourceRect.Height) * scale;
            Rectangle destRect = new Rectangle(screenPos.X, screenPos.Y, (int)destSize.X, (int)destSize.Y);
            spriteBatch.Draw(_texture.Get(true).Texture, destRect, sourceRect, color, 0f, pivot, (Angle == 1 && SpriteData != null && !SpriteData.MustUseCorrectAngle) ? SpriteEffects.FlipHorizontally : SpriteEffects.None, 0f);
        }

        /// <summary>
        /// Returns the current frame's corners as texture coordinates from 0 to 1, based on the
        /// texture cached by Init.
        /// </summary>
        public void GetUVs(out Vector2 start, out Vector2 end)
        {
            Rectangle sourceRect = SpriteData.GetFrameRect(Frame);
            Texture2D texture = _texture.Get(true).Texture;

            start = new Vector2((float)sourceRect.X / texture.Width, (float)sourceRect.Y / texture.Height);
            end = new Vector2((float)sourceRect.Right / texture.Width, (float)sourceRect.Bottom / texture.Height);
        }
    }
}
