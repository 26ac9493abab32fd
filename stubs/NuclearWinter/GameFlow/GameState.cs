// Stand-in for NuclearWinter's GameState<T>: a state of the game flow, driven by the game state manager.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace NuclearWinter.GameFlow
{
    public abstract class GameState<T> : IGameState where T : NuclearGame
    {
        public T Game { get; private set; }

        /// <summary>True between Start and the next switch away from the state.</summary>
        public bool Started { get; set; }

        public ContentManager Content
        {
            get { return Game.Content; }
        }

        protected GameState( T _game )
        {
            Game = _game;
        }

        /// <summary>Runs on a worker thread before Start, for slow loading.</summary>
        public virtual void StartWorkerThread()
        {
        }

        public virtual void Start()
        {
            Started = true;
        }

        /// <summary>Runs on the main thread once the state has started.</summary>
        public virtual void LoadContent()
        {
        }

        public virtual void Stop()
        {
        }

        public virtual void HandleInput( GameTime _time )
        {
        }

        public virtual void Update( GameTime _time )
        {
        }

        public virtual void UpdateSimulation( GameTime _time )
        {
        }

        public virtual void UpdateCameras( float _fElapsedTime )
        {
        }

        public virtual void PrepDrawWorld( float _fElapsedTime )
        {
        }

        public virtual void DrawWorld( float _fElapsedTime )
        {
        }

        public virtual void Draw( float _fElapsedTime )
        {
        }
    }
}
