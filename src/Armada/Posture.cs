/*
 * A per-entity posture state machine that cycles through Inactive, Entry, Active and Exit, where
 * Entry and Exit count down a timer taken from PostureData. PostLoad binds the permission check
 * and change callback for the posture type to the owning Buildable, or to an Actor for burrowing;
 * Update and Transition call IsAllowed, so PostLoad has to run first. Every state change goes
 * through SetState, which notifies the owner.
 */
using System;
using ArmadaData;
using Microsoft.Xna.Framework.Content;
using System.Xml.Serialization;


namespace Armada
{
	public class Posture
	{
		public delegate bool IsAllowedFunc();
		public delegate void OnPostureFunc( PostureState state );
		public PostureType Type;
		public PostureState State;
		public FInt Timer;
		[XmlIgnore]
		public IsAllowedFunc IsAllowed;
		public PostureData Data;

		private OnPostureFunc _onPostureChange;
		private Buildable _entity;

		public Posture() {}

		public Posture( Buildable parent, PostureType type, PostureData data )
		{
			Data = data;
			Type = type;

			// Starting active sets State directly, so the change callback does not fire here.
			if ( Data.StartsActive ) { State = PostureState.Active; }
		}

		public void PostLoad( Buildable parent )
		{
			_entity = parent;

			switch ( Type )
			{
			case PostureType.BURROW_HOME:
				IsAllowed = (_entity as Actor).CanBurrowHome;
				_onPostureChange = (_entity as Actor).OnWarpHome;
				break;
			case PostureType.CLOAK:
				IsAllowed = _entity.CanCloak;
				_onPostureChange = _entity.OnCloakChange;
				break;
			case PostureType.FLYING:
				IsAllowed = _entity.CanFly;
				_onPostureChange = _entity.OnFlyingChange;
				break;
			case PostureType.SIEGE:
				IsAllowed = _entity.CanSiege;
				_onPostureChange = _entity.OnSiegeChange;
				break;
			case PostureType.BURIED:
				IsAllowed = _entity.CanBeBuried;
				_onPostureChange = _entity.OnBuriedChange;
				break;
			}
		}

		public PostureData GetData()
		{
			return Data;
		}

		public void Update( FInt dt )
		{
			if ( Data == null ) { return; }

			// A posture that stops being allowed is pushed out as if turning off had been
			// requested, for example from Active into Exit.
			if ( State != PostureState.Inactive && IsAllowed() == false ) 
			{
				Transition( false );
			}

			if ( State == PostureState.Entry )
			{
				// With EntryTime 2 and dt 0.5 the posture becomes Active on the fourth update.
				Timer -= dt;
				if ( Timer <= 0 )
				{
					SetState( PostureState.Active, 0 );
				}
			}
			else if ( State == PostureState.Exit )
			{
				Timer -= dt;
				if ( Timer <= 0 )
				{
					SetState( PostureState.Inactive, 0 );
				}
			}
		}

		public void Transition( bool active )
		{
			if ( Data == null ) { return; }

			if ( active )
			{
				if ( !IsAllowed() ) { return; }
				// Turning on works from Inactive, or from Exit when exit interruption is allowed;
				// because && binds before ||, an interrupted exit jumps straight to Active with no
				// entry time.
				if ( State == PostureState.Inactive || ( Data.AllowExitInterrupt && State == PostureState.Exit ) )
				{
					if ( Data.EntryTime == 0 || Data.AllowExitInterrupt && State == PostureState.Exit )
					{
						SetState( PostureState.Active, 0 );
					}
					else
					{
						SetState( PostureState.Entry, Data.EntryTime );
					}
				}
			}
			else
			{
				if ( State == PostureState.Active || ( Data.AllowEntryInterrupt && State == PostureState.Entry ) )
				{
					// This mirrors entry: a zero ExitTime or an interrupted entry goes directly to
					// Inactive.
					if ( Data.ExitTime == FIntConst.Zero || Data.AllowEntryInterrupt && State == PostureState.Entry )
					{
						SetState( PostureState.Inactive, FIntConst.Zero );
					}
					else
					{
						SetState( PostureState.Exit, Data.ExitTime );
					}
				}
			}
		}

		public void SetState( PostureState state, FInt timer )
		{
			State = state;
			Timer = timer;
			if ( _onPostureChange != null ) { _onPostureChange( state ); }
		}
	}
}
