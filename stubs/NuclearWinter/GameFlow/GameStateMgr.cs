// Stand-in for NuclearWinter's GameStateMgr<T>: switches game states (worker-thread loading, fades) and drives the current one.
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace NuclearWinter.GameFlow
{
    public class GameStateMgr<T> where T : NuclearGame
    {
        enum Phase
        {
            Idle,
            FadeOut,
            Loading,
            FadeIn
        }

        readonly T mGame;
        readonly ConcurrentQueue<Action> mMainThreadActions = new ConcurrentQueue<Action>();

        Phase mPhase = Phase.Idle;
        IGameState mNextState;
        IGameState mPendingState;
        Task mLoadTask;
        float mfCover;

        /// <summary>The running state, or the one being loaded while a switch is under way.</summary>
        public IGameState CurrentState { get; private set; }

        public GameStateMgr( T _game )
        {
            mGame = _game;
        }

        //----------------------------------------------------------------------
        /// <summary>Leaves the current state (after a fade when it fades) and starts the new one:
        /// StartWorkerThread on a worker thread, then Start and LoadContent on the main thread.</summary>
        public void SwitchState( IGameState _state )
        {
            if( mPhase == Phase.Loading )
            {
                // Switched again while loading: the newest wish is applied once the load ends.
                mPendingState = _state;
                return;
            }

            mNextState = _state;
            if( CurrentState is IFadeTransition && mPhase != Phase.FadeOut )
            {
                mPhase = Phase.FadeOut;
            }
            else if( mPhase != Phase.FadeOut )
            {
                BeginLoading();
            }
        }

        /// <summary>Runs an action on the main thread at the start of the next update; safe from any thread.</summary>
        public void QueueActionToMainThread( Action _action )
        {
            mMainThreadActions.Enqueue( _action );
        }

        void BeginLoading()
        {
            if( CurrentState != null )
            {
                CurrentState.Stop();
            }

            IGameState next = mNextState;
            mNextState = null;
            CurrentState = next;
            if( next == null )
            {
                mPhase = Phase.Idle;
                return;
            }

            if( next is IFadeTransition ) mfCover = 1f;
            mPhase = Phase.Loading;
            mLoadTask = Task.Run( () => next.StartWorkerThread() );
        }

        void FinishLoading()
        {
            Task task = mLoadTask;
            mLoadTask = null;
            if( task.IsFaulted )
            {
                ExceptionDispatchInfo.Capture( task.Exception.InnerException ?? task.Exception ).Throw();
            }

            CurrentState.Start();
            if( mPendingState != null )
            {
                // The state asked for another while starting, as after a failed setup: it is left
                // at once, without loading its content.
                mNextState = mPendingState;
                mPendingState = null;
                BeginLoading();
                return;
            }
            CurrentState.LoadContent();
            mPhase = ( CurrentState is IFadeTransition ) ? Phase.FadeIn : Phase.Idle;

            if( mPendingState != null )
            {
                IGameState pending = mPendingState;
                mPendingState = null;
                SwitchState( pending );
            }
        }

        bool IsRunning
        {
            get { return CurrentState != null && mPhase != Phase.Loading; }
        }

        static float Seconds( GameTime _time )
        {
            return (float)_time.ElapsedGameTime.TotalSeconds;
        }

        //----------------------------------------------------------------------
        public void HandleInput( GameTime _time )
        {
            // No input while a switch is under way.
            if( IsRunning && mPhase == Phase.Idle )
            {
                CurrentState.HandleInput( _time );
            }
        }

        public void Update( GameTime _time )
        {
            Action action;
            while( mMainThreadActions.TryDequeue( out action ) )
            {
                action();
            }

            float fElapsed = Seconds( _time );
            float fDuration = ( CurrentState as IFadeTransition )?.FadeDuration ?? 0f;
            switch( mPhase )
            {
                case Phase.FadeOut:
                    mfCover = fDuration > 0f ? Math.Min( 1f, mfCover + fElapsed / fDuration ) : 1f;
                    if( mfCover >= 1f ) BeginLoading();
                    break;
                case Phase.Loading:
                    if( mLoadTask != null && mLoadTask.IsCompleted ) FinishLoading();
                    break;
                case Phase.FadeIn:
                    mfCover = fDuration > 0f ? Math.Max( 0f, mfCover - fElapsed / fDuration ) : 0f;
                    if( mfCover <= 0f ) mPhase = Phase.Idle;
                    break;
            }

            if( IsRunning )
            {
                CurrentState.Update( _time );
            }
        }

        public void UpdateSimulation( GameTime _time )
        {
            if( IsRunning ) CurrentState.UpdateSimulation( _time );
        }

        public void UpdateCameras( float _fElapsedTime )
        {
            if( IsRunning ) CurrentState.UpdateCameras( _fElapsedTime );
        }

        public void PrepDrawWorld( GameTime _time )
        {
            if( IsRunning ) CurrentState.PrepDrawWorld( Seconds( _time ) );
        }

        public void DrawWorld( GameTime _time )
        {
            if( IsRunning ) CurrentState.DrawWorld( Seconds( _time ) );
        }

        /// <summary>Draws the state, then the black cover of a fade or a load.</summary>
        public void Draw( GameTime _time )
        {
            if( IsRunning ) CurrentState.Draw( Seconds( _time ) );

            float fCover = ( mPhase == Phase.Idle ) ? 0f : mfCover;
            if( fCover > 0f )
            {
                mGame.Begin( SpriteSortMode.Deferred, BlendState.AlphaBlend );
                mGame.Draw( mGame.WhitePixel, mGame.GraphicsDevice.Viewport.Bounds, Color.Black * fCover );
                mGame.End();
            }
        }
    }
}
