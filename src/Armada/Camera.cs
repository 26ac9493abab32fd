/*
 * A gameplay entity whose position is the point the view looks at. ViewOffset holds the view
 * center without shake, clamped to the world's play area, and each Update adds the current shake
 * vector to it to get WorldPosition. Update first snapshots last frame's rectangle, position and
 * zoom, then runs the active behavior (idle, scroll by velocity, follow a target with look-ahead,
 * or ease along a cosine curve), decays shake and rumble, and rebuilds the on-screen world
 * rectangle. Zoom divides the viewport into world pixels, and SetViewportSize resets the standard
 * zoom from the window size, so it must run before the screen conversions give sensible results.
 */
using System;
using System.Linq;
using ArmadaData;
using Armada.Graphics;
using Armada.Graphics.EntityRenderers;

namespace Armada
{
	/// <summary>
	/// The in-game view point. There is only one of these in client mode.
	/// </summary>
	public class Camera : GameplayEntity
	{
		/// <summary>
		/// One frame at 60 frames per second.
		/// </summary>
		public static FInt StandardFrameTime = FInt.Create( 0.01666667 );

		private static Entity.ActionRouter _actions = new Entity.ActionRouter();

		/// <summary>
		/// Selects which routine UpdateBehavior runs each frame; Idle leaves the view where it is.
		/// </summary>
		public enum CameraBehavior
		{
			Idle,
			Follow,
			Scroll,
			Ease
		}

		/// <summary>
		/// View center before shake; WorldPosition is this plus the shake vector.
		/// </summary>
		private FPoint ViewOffset;
		private Point2 ViewCenter;
		private Microsoft.Xna.Framework.Point _viewport;
		private CameraBehavior _curBehavior = Camera.CameraBehavior.Idle;
		/// <summary>
		/// Followed entity, and the one EaseStop returns to after an ease.
		/// </summary>
		private DrawableEntity _target;
		/// <summary>
		/// Look-ahead added to the target position while following, built up along the target's
		/// heading.
		/// </summary>
		private FPoint _targetOffset;

		/// <summary>
		/// Start point, elapsed time and duration of the current ease; UpdateFollowSlow reads them
		/// too.
		/// </summary>
		private FPoint _easingStart;
		private FInt _easingTime;
		private FInt _easingTotalTime;

		/// <summary>
		/// Zoom at the start of an ease, and the zoom that scroll, follow and ease move toward.
		/// </summary>
		private FInt _startZoom;
		private FInt _destZoom;
		/// <summary>
		/// When set, a finished ease hands over to follow or idle; otherwise the camera keeps
		/// holding the eased view.
		/// </summary>
		private bool _stopOnFinish;

		/// <summary>
		/// Some planets (like the ice planet) slice their world textures in 
		/// half for cosmetic purposes. In MP games, each player's camera 
		/// instances are different which causes this ice planet issue - the 
		/// fog is rendered with the first camera to render, and the next 
		/// camera's visibility matrix gets to make use of that and then displays 
		/// it's content over that same fog texture instead of continuing to 
		/// rasterize new content. With "shared fog" - each player's cameras 
		/// render into the global world visibility matrix.
		/// 
		/// This cheat breaks down when units are differently visible to different players
		/// - some players could see hidden subs and not other players - giving the 
		/// first player to put something to visible status an unfair advantage.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public bool SharedFog = false;

		[System.Xml.Serialization.XmlIgnore]
		public bool IgnoreFog = false;

		/// <summary>
		/// Where the view is heading (the ease destination, or target plus look-ahead), and the
		/// smoothed point that follow has reached.
		/// </summary>
		private FPoint _destViewOffset;
		private FPoint _curViewOffset;
		[System.Xml.Serialization.XmlIgnore]
		public FPoint ViewVelocity = FPoint.Zero;
		[System.Xml.Serialization.XmlIgnore]
		public FInt ZoomVelocity = FInt.Zero;
		[System.Xml.Serialization.XmlIgnore]
		public Microsoft.Xna.Framework.Point ViewSize
		{
			// Viewport in world pixels at the current zoom, with 40 pixels taken off the height:
			// 1280x720 at zoom 4 gives 320x170.
			get
			{
				float zoom = (float)Zoom;
				return new Microsoft.Xna.Framework.Point( (int)( _viewport.X / zoom ), (int)( ( _viewport.Y - 40 ) / zoom ) );
			}
		}

		private float _shakeTimeRemaining = 0;
		private float _shakeTime = 0;
		private float _shakeMagnitude = 0;
		private Microsoft.Xna.Framework.Vector2 _shakeVector;

		private float _rumbleTimeRemaining = 0;
		private float _rumbleTime = 0;
		private float _rumbleMagnitude = 0;

	    [System.Xml.Serialization.XmlIgnore]
        public FInt Zoom { get; private set; }
		private float _pogScale = 1.0f;

		private Microsoft.Xna.Framework.Rectangle ScreenWorldRect = new Microsoft.Xna.Framework.Rectangle();

		private Microsoft.Xna.Framework.Vector3 facing;

		[System.Xml.Serialization.XmlIgnore]
		public Microsoft.Xna.Framework.Rectangle ScreenWorldRectLastFrame = new Microsoft.Xna.Framework.Rectangle();
		[System.Xml.Serialization.XmlIgnore]
		public FPoint WorldPositionLastFrame= new FPoint();
		[System.Xml.Serialization.XmlIgnore]
		public FInt ZoomLastFrame = 0;

		[System.Xml.Serialization.XmlIgnore]
        public bool Active = false; //active in sp or in mp only if this is his client

		public float PogScale { get { return _pogScale; } }
		/// <summary>
		/// facing is a horizontal unit vector, so Forward is its reverse and Up and Right are
		/// swizzles of it.
		/// </summary>
		public Microsoft.Xna.Framework.Vector3 Forward { get { return -facing; } }
		public Microsoft.Xna.Framework.Vector3 Up { get { return new Microsoft.Xna.Framework.Vector3( -facing.X, facing.Y, -facing.Z ); } }
		public Microsoft.Xna.Framework.Vector3 Right { get { return new Microsoft.Xna.Framework.Vector3( -facing.Z, facing.Y, facing.X ); } }

		[System.Xml.Serialization.XmlIgnore]
		public FInt FrameTime = StandardFrameTime;

		[System.Xml.Serialization.XmlIgnore]
		public FInt StandardZoom = (FInt)4.0;

		/// <summary>
		/// Field initializers have already set StandardZoom to 4, so the target and current zoom
		/// both start there.
		/// </summary>
		public Camera()
		{
			_destZoom = StandardZoom;
			Zoom = _destZoom;
		}

		public CameraData GetData()
		{
			return _data as CameraData;
		}

		public override Entity.ActionRouter Actions
		{
			get { return _actions; }
		}

		public static void InitClass()
		{
			InitClass( _actions );
		}

		public void OnCreate( World world, CameraData data, bool shakeEnabled )
		{
			_world = world;
			_data = data;

			// Yaw and pitch come from data in degrees and are turned into radians. The pitch only
			// scales the horizontal parts, and because Y is then zeroed and the vector normalized,
			// distance and zoom drop out of the result.
			var yaw = (float)( data.Yaw / (FInt)180.0 * (FInt)(Math.PI) );
			facing = (float)data.Distance * new Microsoft.Xna.Framework.Vector3
					 (
					 (float)( FInt.Cos( (FInt)yaw ) * FInt.Cos( data.Angle * FIntConst.PI / (FInt)180.0 ) ),
					 (float)( FInt.Sin( data.Angle * FIntConst.PI / (FInt)180.0 ) ),
					 (float)( FInt.Sin( (FInt)yaw ) * FInt.Cos( data.Angle * FIntConst.PI / (FInt)180.0 ) )
					 ) / (float)Zoom;
			//adjust y because we're looking "horizontally" only 
			facing.Y = 0.0f;
			facing.Normalize();

			PostLoad();

			// A camera created after the world has started is started at once.
			if( World.IsStarted )
			{
				Start();
			}
		}

		public Microsoft.Xna.Framework.Vector3 GetScreenPosition( FPoint pos )
		{
			// Measures in world pixels relative to last frame's camera position, scales X and Z by
			// zoom and shifts them to the viewport center; the Y difference passes through
			// unscaled.
			var diff = _world.GetWorldPixelPosition(pos) - _world.GetWorldPixelPosition(WorldPositionLastFrame);

			var positionInWorld = new Microsoft.Xna.Framework.Vector3((float) ((FInt)diff.X*Zoom) + ViewCenter.X, diff.Y, (float) ((FInt)diff.Z*Zoom) + ViewCenter.Z);

			return positionInWorld;
		}

		public Microsoft.Xna.Framework.Rectangle GetScreenWorldRect()
        {
            return ScreenWorldRect;
        }
		
	    /// <summary>
	    /// @Deprecated - you really just want to use GetScreenWorldRect().
	    /// </summary>
		public Microsoft.Xna.Framework.Rectangle GetScreenWorldRectStandardZoomLastFrame()
		{
			// Rectangle centered on last frame's camera pixel position, sized to the viewport at
			// standard zoom rather than the current zoom, plus one pixel.
			Microsoft.Xna.Framework.Vector3 position = _world.GetWorldPixelPosition( WorldPositionLastFrame );
			float standardZoom = (float)StandardZoom;
            Point2 relativePosition = new Point2((int)((FInt)(position.X - (int)position.X) * ZoomLastFrame), (int)((position.Z - (int)position.Z) * standardZoom));
			return new Microsoft.Xna.Framework.Rectangle(
				(int)position.X - (int)( _viewport.X / ( standardZoom * 2.0f ) ),
				(int)position.Z - (int)( _viewport.Y / ( standardZoom * 2.0f ) ),
                (int)(_viewport.X / (standardZoom)) + 1,
                (int)(_viewport.Y / (standardZoom)) + 1);
        }

		public float GetScreenDepth( float y )
		{
			// Maps a screen y to depth: 0 gives 0.5, half the viewport height gives 0.1, and minus
			// half gives 0.9.
			return ( 0.5f - y / _viewport.Y ) * 0.8f + 0.1f;
		}

		public FPoint ScreenToWorldPosition( Microsoft.Xna.Framework.Point screenPos )
		{
			// The screen point is unzoomed, taken relative to the view center and measured in tile
			// widths and heights. The sums and differences of the two then undo the isometric
			// diamond, so the viewport center maps to ViewOffset at height 0.
			float square_x = (float)( screenPos.X / Zoom - ViewSize.X / 2 ) / ( World.TileOffset.X * 2 );
			float square_y = (float)( screenPos.Y / Zoom - ViewSize.Y / 2 ) / ( World.TileOffset.Y * 2 );

			FPoint worldOffset = FPoint.Create(
				(FInt)( square_x + square_y ) + ViewOffset.X,
				(FInt)0,
				(FInt)( square_y - square_x ) + ViewOffset.Z
			);
			return worldOffset;
		}

		public FPoint ScreenToWorldPositionWithElevation( Microsoft.Xna.Framework.Point screenPos )
		{
			FPoint result = new FPoint();

			// Tries heights from 10 down to 0, each raising the screen point 6 pixels per level,
			// and returns the first cell whose terrain is at least that high, so the topmost
			// surface under the cursor wins. If none matches, the height-0 cell is used with its
			// terrain elevation, or a zero point when it is off the grid.
			for ( int elevation = 10; elevation >= 0; elevation-- )
			{
				float square_x = (float)( screenPos.X / Zoom - ViewSize.X / 2 ) / ( World.TileOffset.X * 2 );
                float square_y = (float)(screenPos.Y / Zoom - ViewSize.Y / 2 + elevation * 6) / (World.TileOffset.Y * 2);

				result = FPoint.Create(
					(FInt)( square_x + square_y ) + ViewOffset.X,
                    (FInt)elevation,
					(FInt)( square_y - square_x ) + ViewOffset.Z
				);

				if ( _world.GetGridPositionIsValid( new ArmadaData.Point2( result ) )
 && _world.GetElevation( new ArmadaData.Point2( result ) ) >= elevation )
				{
					return result;
				}
			}
			if ( _world.GetGridPositionIsValid( new ArmadaData.Point2( result ) ) )
			{
				return new FPoint( result.X, ( FInt )_world.GetElevation( new ArmadaData.Point2( result ) ), result.Z );
			}
			return new FPoint();
		}

		public CameraBehavior GetCurBehavior()
		{
			return _curBehavior;
		}

		public DrawableEntity GetCurTarget()
		{
			return _target;
		}

		public bool IsShaking()
		{
			return ( _shakeTimeRemaining > 0 );
		}

		public bool CanViewTeam( int team )
		{
			// A camera with team index -1 can view every team.
			if( TeamIndex == -1 ) { return true; }
			return ( team == TeamIndex );
		}

		public float GetPogFadeAlpha()
		{
			// Pog fade is 0 while easing or idle. Otherwise it rises linearly from 0 at half the
			// standard zoom to 1 at three quarters of it, so with standard zoom 4 a zoom of 2.5
			// gives 0.5.
			if( _curBehavior == CameraBehavior.Ease
				|| _curBehavior == CameraBehavior.Idle ) { return 0; }
			float max = (float)StandardZoom * 0.75f;
			float min = (float)StandardZoom * 0.5f;

			float alpha = Microsoft.Xna.Framework.MathHelper.Clamp( (float)( Zoom - (FInt)min ) / ( max - min ), 0.0f, 1.0f );
			return alpha;
		}

        public bool IsDialogVisible( GameplayEntity entity, Dialog dialog )
        {
            // A dialog qualifies when the camera views all teams, the dialog has no faction or
            // belongs to this player, or it is communal. It must also overlap the screen with a
            // 400x200 box whose top edge is 200 pixels above the entity.
            if (TeamIndex == -1 || dialog.Faction == -1
                || PlayerIndex == dialog.Faction
                || dialog.DialogType == DialogType.MessageCommunal)
            {
                Microsoft.Xna.Framework.Vector3 pos = World.GetWorldPixelPosition(entity.DrawPosition);
                Microsoft.Xna.Framework.Rectangle rect = new Microsoft.Xna.Framework.Rectangle((int)pos.X - 200, (int)pos.Z - 200, 400, 200);
                if (GetScreenWorldRect().Intersects(rect))
                {
                    return true;
                }
            }
            return false;
        }

		public void SetViewOffset( FPoint o )
		{
			// Clamped into the play area, then applied to both the view center and WorldPosition,
			// with no shake offset.
			o.X = FInt.Clamp( o.X, World.PlayArea.X, World.PlayArea.Right );
			o.Z = FInt.Clamp( o.Z, World.PlayArea.Y, World.PlayArea.Bottom );

			WorldPosition = ViewOffset = o;
		}

		/// <summary>
		/// additive mode blends existing shake with new shake - use for 
		/// explosions and things that just don't make a screen shake 
		/// entirely go away
		/// </summary>
		public void Shake( float time, float magnitude, bool additive )
		{
			if (!OptionsData.Active.Other.ScreenShake) return; //if player disabled this, respect that.

			// Overlapping shakes merge. In additive mode the new magnitude is added to the unspent
			// share of the old one: a magnitude 4 shake half spent plus a new 2 gives 2 + 0.5*4 =
			// 4, and the duration becomes the longer of the two. Otherwise a longer shake restarts
			// the timer with the larger of the new magnitude and the decayed old one, and a
			// shorter shake only raises the magnitude.
			if ( _shakeTimeRemaining > 0 )
			{
				if( additive )
				{
					_shakeMagnitude = magnitude + ( _shakeTimeRemaining / _shakeTime ) * _shakeMagnitude;
					_shakeTime = Math.Max( _shakeTime, time );
					_shakeTimeRemaining = Math.Max( _shakeTimeRemaining, time );
				}
				else
				{
					if ( time > _shakeTimeRemaining )
					{
						_shakeMagnitude = Math.Max( magnitude, _shakeMagnitude * _shakeTimeRemaining / _shakeTime );
						_shakeTime = time;
						_shakeTimeRemaining = time;
					}
					else
					{
						_shakeMagnitude = Math.Max( magnitude, _shakeMagnitude );
					}
				}
			}
			else
			{
				_shakeMagnitude = magnitude;
				_shakeTime = time;
				_shakeTimeRemaining = Math.Max( _shakeTimeRemaining, time );
			}
		}

		public void Rumble( float time, float mag, bool additive )
		{
			// A rumble with zero magnitude or zero time is ignored.
			if ( mag == 0 || time == 0 ) { return; }

			if ( _rumbleTimeRemaining > 0 )
			{
				if ( additive )
				{
					_rumbleMagnitude = mag + ( _rumbleTimeRemaining / _rumbleTime ) * _rumbleMagnitude;
				}
				else
				{
					_rumbleMagnitude = Math.Max( mag, _rumbleMagnitude );
				}
			}
			else
			{
				_rumbleMagnitude = mag;
			}

			// In either mode, total and remaining time both grow to the longer of the old and new
			// rumble.
			_rumbleTime = Math.Max( _rumbleTime, time );
			_rumbleTimeRemaining = Math.Max( _rumbleTimeRemaining, time );
		}

		public void SetZoom( FInt z )
		{
			// Sets only the target zoom; Scroll and Follow step Zoom toward it at ZoomSpeed.
			_destZoom = z;
		}

		public void IncrementZoom( FInt z, FInt min, FInt max )
		{
			_destZoom = FInt.Clamp( _destZoom + z, min, max );
		}

		public void SetPogScale( float pogScale )
		{
			_pogScale = pogScale;
		}

		public void SetStandardZoom( FInt z )
		{
			// Snaps current and target zoom to the new standard, so no zoom transition plays.
			StandardZoom = z;
			Zoom = StandardZoom;
			_destZoom = StandardZoom;
		}

		public void SetTarget( DrawableEntity e )
		{
			// A new target starts with no look-ahead offset.
			if ( _target != e ) { _targetOffset = FPoint.Zero; }
			_target = e;
		}

		public void SetBehaviorScroll()
		{
			_curBehavior = CameraBehavior.Scroll;
			_target = null;
		}

		public void SetBehaviorFollow( DrawableEntity target )
		{
			// When Follow begins from another behavior, the smoothed point starts at the current
			// view center so the camera glides from where it is.
			if ( _curBehavior != CameraBehavior.Follow )
			{
				Zoom = Zoom;
				_curViewOffset = ViewOffset;
			}
			_targetOffset = FPoint.Zero;
			_curBehavior = CameraBehavior.Follow;
			SetTarget( target );
		}

		public void SetBehaviorEase( DrawableEntity target, FInt zoom, FInt time, bool stopOnFinish )
		{
			// A null target leaves the current behavior unchanged; otherwise the target is
			// recorded so a finished ease can return to following it.
			if ( target == null ) { return; }
			SetTarget( target );
			SetBehaviorEase( target.DrawPosition, zoom, time, stopOnFinish );
		}

		public void SetBehaviorEase( FPoint dest, FInt zoom, FInt time, bool stopOnFinish )
		{
			// A repeat request for the same destination and stop mode while already easing is
			// ignored, so calling this every frame does not restart the timer.
			if ( dest == _destViewOffset && _curBehavior == CameraBehavior.Ease && _stopOnFinish == stopOnFinish ) { return; }
			_curBehavior = CameraBehavior.Ease;
			_destViewOffset = dest;
			// Starts from WorldPosition, which includes any shake from the last update.
			_easingStart = WorldPosition;
            _easingTime = (FInt) 0;
			_easingTotalTime = time;
			_destZoom = (FInt)(float)zoom;
			_startZoom = Zoom;
			_stopOnFinish = stopOnFinish;
		}

		public void SetViewportSize( int width, int height )
		{
			_viewport = new Microsoft.Xna.Framework.Point( width, height );

			SetStandardZoom( GetZoomBasedOnViewport() );
		}

		public FInt GetZoomBasedOnViewport()
		{
			FInt newZoom = StandardZoom;

			// Whole-number zoom from how many 360x280 blocks fit the viewport, taking the smaller
			// axis and at least 1: 1280x720 gives min(round(3.56), round(2.57)) = 3.
			int zoomMultiplier = (int) Math.Min( Math.Max(1, Math.Round( _viewport.X / 360.0f )), Math.Max(1, Math.Round( _viewport.Y / 280.0f )));

			return (FInt)zoomMultiplier;
		}

		public override void Update(FInt dt)
		{
            // Last-frame values must be captured before anything moves, because GetScreenPosition
            // and the last-frame rectangle read them.
            ScreenWorldRectLastFrame = ScreenWorldRect;
			WorldPositionLastFrame = WorldPosition;
			ZoomLastFrame = Zoom;
			base.Update(dt);

			ViewCenter = new Point2(_viewport.X / 2, _viewport.Y / 2);

			UpdateBehavior( dt );
			UpdateShake( dt );
			UpdateRumble( dt );

			// Clamping happens before the shake offset is added, so shake can push WorldPosition
			// slightly past the play area.
			ConstrainWorldPosition();

			WorldPosition = ViewOffset + new FPoint( (FInt)_shakeVector.X, (FInt)0, (FInt)_shakeVector.Y );

            Microsoft.Xna.Framework.Vector3 pos = _world.GetWorldPixelPosition(WorldPosition);
			float zoom = (float)Zoom;
			// Screen rectangle in world pixels around the shaken position, padded by 7 pixels on
			// each side.
			ScreenWorldRect = new Microsoft.Xna.Framework.Rectangle( (int)pos.X - (int)( _viewport.X / ( zoom * 2.0f ) ) - 7,
				(int)pos.Z - (int)( _viewport.Y / ( zoom * 2.0f ) ) - 7,
                (int)(_viewport.X / (zoom)) + 15,
                (int)(_viewport.Y / (zoom)) + 15);	// add fudge factor to make sure that stuff is ALREADY being rendered as it comes into view
                                                                                // this is probably quirks with our projection (lines are slanted etc..) because this works fine when zoomed way way out
		}

		public void UpdateFromVizInputs( Input input )
		{
			// Only Buildable targets are checked. A burrowed one makes the camera ease in to zoom
			// 2 over 0.125 seconds and hold there, and once it leaves burrow a holding ease is
			// ended.
			var actor = _target as Buildable;
			if (actor != null)
			{
				//if actor is burrowed, tighten up our view a bit.  Snap the view to a closer zoom when we burrow
				if (actor.IsPostureActiveOrExiting(PostureType.BURROW_HOME))
				{
					SetBehaviorEase(actor.DrawPosition, (FInt)2, (FInt)0.125, false);
				}
				else
				{
					if (_curBehavior == CameraBehavior.Ease && _stopOnFinish == false)
					{
						EaseStop();
					}
				}
			}
		}

		public void UpdateBehavior( FInt dt )
		{
			if ( _curBehavior == CameraBehavior.Idle ) { return; }
			else if ( _curBehavior == CameraBehavior.Follow ) { UpdateFollow( dt ); }
			else if ( _curBehavior == CameraBehavior.Scroll ) { UpdateScroll( dt ); }
			else if ( _curBehavior == CameraBehavior.Ease ) { UpdateEase( dt ); }
		}

		public void UpdateScroll( FInt dt )
		{
			// ViewVelocity is multiplied by dt, so it is a rate per second.
			FPoint scrollMove = ViewVelocity * dt;
			ViewOffset += scrollMove;

			FInt ZoomMaxOut = (FInt)4.0;

			// ZoomVelocity drives the target zoom between the data's MaxZoom as the lower bound
			// and 4 as the upper. Pushing past a limit clamps the target and stops the velocity in
			// that direction.
			if ( ZoomVelocity != FInt.Zero )
			{
				_destZoom = Zoom + ZoomVelocity * dt;

				if ( _destZoom < GetData().MaxZoom )
				{
					_destZoom = GetData().MaxZoom;
					if ( ZoomVelocity < 0 ) { ZoomVelocity = FInt.Zero; }
				}
				else if ( _destZoom > ZoomMaxOut )
				{
					_destZoom = ZoomMaxOut;
					if ( ZoomVelocity > 0 ) { ZoomVelocity = FInt.Zero; }
				}
			}

			// Zoom moves toward the target at ZoomSpeed per second and snaps when within one step:
			// zoom 3 heading for 4 at speed 2 with dt 0.1 becomes 3.2.
			if ( Zoom != _destZoom )
			{
				FInt deltaZoom = _destZoom - Zoom;
				if ( FInt.Abs( deltaZoom ) <= ( GetData().ZoomSpeed * dt ) )
				{
					Zoom = _destZoom;
					return;
				}
				deltaZoom = FInt.Sign( deltaZoom ) * GetData().ZoomSpeed * dt;
				Zoom += deltaZoom;
			}
		}

		public void UpdateEase( FInt dt )
		{
			_easingTime += dt;

			// At or past the end the view snaps to the destination. Without stopOnFinish it stays
			// in Ease and reapplies the destination every frame.
			if ( _easingTime >= _easingTotalTime )
			{
				Zoom = _destZoom;
				ViewOffset = _destViewOffset;
				if ( _stopOnFinish ) { EaseStop(); }
			}
			else
			{
				FPoint deltaDest = _destViewOffset - _easingStart;
				FInt timePercent = _easingTime / _easingTotalTime;
				// The cosine ease (1 - cos(pi t)) / 2 gives 0 at the start, 0.5 at the midpoint
				// and 1 at the end, so motion starts and stops slowly; zoom uses the same factor.
				FInt camTimePercent = ( -FInt.Cos( timePercent * FIntConst.PI ) + 1 ) / 2;
				FPoint newPosition = _easingStart + deltaDest * camTimePercent;

				ViewOffset = newPosition;
				Zoom = (FInt)(float)( ( _destZoom - _startZoom ) * camTimePercent + _startZoom );
			}
		}

		private void EaseStop()
		{
			if ( _target != null ) { SetBehaviorFollow( _target ); }
			else { _curBehavior = CameraBehavior.Idle; }
		}

		/// <summary>
		/// Same cosine ease as UpdateEase, but when done it only holds the destination and never
		/// changes behavior.
		/// </summary>
		public void UpdateFollowSlow( FInt dt )
		{
			_easingTime += dt;

			if ( _easingTime >= _easingTotalTime )
			{
				Zoom = _destZoom;
				ViewOffset = _destViewOffset;
				return;
			}

			FPoint deltaDest = _destViewOffset - _easingStart;
			FInt timePercent = _easingTime / _easingTotalTime;
			FInt camTimePercent = ( -FInt.Cos( timePercent * (FInt)Math.PI ) + 1 ) / 2;
			FPoint newPosition = _easingStart + deltaDest * camTimePercent;

			ViewOffset = newPosition;
			Zoom = (FInt)(float)( ( _destZoom - _startZoom ) * camTimePercent + _startZoom );
		}        

		public void UpdateFollow( FInt dt )
		{
			//target changed, need smoothly transition to the new target
			if ( _target != null )
			{
				FPoint targetLocation = _target.DrawPosition;
				// For Actors the renderer, cast to ActorRenderer, gives an updated draw position.
				if ( _target is Actor )
				{
					targetLocation = ( _target.Renderer as ActorRenderer ).GetUpdatedDrawPosition( dt );
				}

				// A live faction commander gets its target zoom set to 2 while it has the flying
				// vision effect. When it can move, its look-ahead follows the thrust from its
				// input controller; other targets look ahead along their velocity.
				bool isCommander = _target is GameplayEntity &&
									( _target as GameplayEntity ).Faction != null &&
									_target == ( _target as GameplayEntity ).Faction.Commander &&
									( _target as GameplayEntity ).Alive;
				if ( isCommander && ( _target as Actor ).Effects.HasEffect( DataSet.Active.FlyingVision ) )
				{
					SetZoom( (FInt) 2 );
				}

				FPoint targetDirection;
				if ( isCommander && ( _target as Actor ).CanMove() )
				{
					Input input = ( _target as GameplayEntity ).Faction.FactionInputController.GetCurrentFrameInput_VIZ_ONLY();
					targetDirection = input.DesiredThrust.ToVector();
				}
				else
				{
					targetDirection = _target.Velocity;
				}
				targetDirection.NormalizeXZ();

				//the cursor is found by multiplying the target direction by the target offset and adding that value to the target pos
				_targetOffset += targetDirection * dt * GetData().TargetOffsetSpeed;
				// Look-ahead grows along the heading at TargetOffsetSpeed and is capped at
				// MaxTargetOffset length, keeping its direction.
				if ( _targetOffset.LengthXZ() > GetData().MaxTargetOffset )
				{
					_targetOffset.NormalizeXZ();
					_targetOffset *= GetData().MaxTargetOffset;
				}

				_destViewOffset = targetLocation + _targetOffset;
			}

			//move the cursor along the viewoffset
			FPoint delta = _destViewOffset - _curViewOffset;
			FPoint move = delta * GetData().ScrollSpeed * dt;
			if ( move.LengthXZ() >= delta.LengthXZ() )
			{
				_curViewOffset = _destViewOffset;
			}
			else
			{
				_curViewOffset += move;
			}
			// Height is copied straight from the destination, not smoothed.
			_curViewOffset.Y = _destViewOffset.Y;
			ViewOffset = _curViewOffset;

			FInt ZoomMaxOut = 4;

			// Same zoom handling as UpdateScroll.
			if ( ZoomVelocity != FInt.Zero )
			{
				_destZoom = Zoom + ZoomVelocity * dt;

				if ( _destZoom < GetData().MaxZoom )
				{
					_destZoom = GetData().MaxZoom;
					if ( ZoomVelocity < 0 ) { ZoomVelocity = FInt.Zero; }
				}
				else if ( _destZoom > ZoomMaxOut )
				{
					_destZoom = ZoomMaxOut;
					if ( ZoomVelocity > 0 ) { ZoomVelocity = FInt.Zero; }
				}
			}
			if ( Zoom != _destZoom )
			{
				FInt deltaZoom = _destZoom - Zoom;
				if ( FInt.Abs( deltaZoom ) <= ( GetData().ZoomSpeed * dt ) )
				{
					Zoom = _destZoom;
					return;
				}
				deltaZoom = FInt.Sign( deltaZoom ) * GetData().ZoomSpeed * dt;
				Zoom += deltaZoom;
			}
		}

		/// <summary>
		/// One random source shared by every camera, used for shake direction.
		/// </summary>
		private static NetRandom _random = new NetRandom();
		private void UpdateShake( FInt dt )
		{
			// Shake advances only with time left, positive magnitude and positive dt. Its vector
			// scales with the remaining share of time, so the frame where time reaches 0 leaves a
			// zero vector.
			if ( ( _shakeTimeRemaining > 0 ) && ( _shakeMagnitude > 0 ) && ( dt > 0 ) )
			{
				_shakeTimeRemaining = Math.Max( 0.0f, _shakeTimeRemaining - (float) dt );

				double randShake = _random.NextDouble() * Math.PI * 2.0;
				_shakeVector = _shakeMagnitude * _shakeTimeRemaining / _shakeTime *
					new Microsoft.Xna.Framework.Vector2(
						(float)Math.Cos( randShake ) / World.TileOffset.X,
						(float)Math.Sin( randShake ) / 6f);
			}
		}

		private void UpdateRumble( FInt dt )
		{
			// Once time runs out both fields return to 0, which GetRumble reads as no rumble.
			_rumbleTimeRemaining -= (float) dt;
			if ( _rumbleTimeRemaining < 0 )
			{
				_rumbleTime = 0;
				_rumbleTimeRemaining = 0;
			}
		}

		public float GetRumble()
		{
			// Rumble fades linearly from its magnitude to 0 over its time; a total time of zero
			// returns 0 instead of dividing by it.
			if ( _rumbleTime == 0 ) { return 0; }
			return ArmadaData.Utils.Lerp( 0.0f, _rumbleMagnitude, _rumbleTimeRemaining / _rumbleTime );
		}

		private void ConstrainWorldPosition()
		{
			// ViewOffset is a field, so its components can be clamped in place.
			ViewOffset.X = FInt.Clamp( ViewOffset.X, _world.PlayArea.X, _world.PlayArea.Right );
			ViewOffset.Z = FInt.Clamp( ViewOffset.Z, _world.PlayArea.Y, _world.PlayArea.Bottom );
		}
	}
}
