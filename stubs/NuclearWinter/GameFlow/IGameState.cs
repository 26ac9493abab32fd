// Stand-in for NuclearWinter's IGameState: what the game state manager drives.
using Microsoft.Xna.Framework;

namespace NuclearWinter.GameFlow
{
    public interface IGameState
    {
        void StartWorkerThread();
        void Start();
        void LoadContent();
        void Stop();

        void HandleInput( GameTime _time );
        void Update( GameTime _time );
        void UpdateSimulation( GameTime _time );

        void UpdateCameras( float _fElapsedTime );
        void PrepDrawWorld( float _fElapsedTime );
        void DrawWorld( float _fElapsedTime );
        void Draw( float _fElapsedTime );
    }

    /// <summary>Marks states whose switches fade through black.</summary>
    internal interface IFadeTransition
    {
        float FadeDuration { get; }
    }
}
