// Stand-in for NuclearWinter's GameStateFadeTransition<T>: a game state that fades to black when left and from black when entered.
namespace NuclearWinter.GameFlow
{
    public abstract class GameStateFadeTransition<T> : GameState<T>, IFadeTransition where T : NuclearGame
    {
        protected GameStateFadeTransition( T _game )
            : base( _game )
        {
        }

        /// <summary>Seconds each fade lasts.</summary>
        public float FadeDuration
        {
            get { return 0.3f; }
        }
    }
}
