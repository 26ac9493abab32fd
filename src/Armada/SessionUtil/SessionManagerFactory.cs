/*
 * Builds a session manager of the requested kind, either a live game or a replay of recorded
 * history, and starts it before returning it. Each method forwards its arguments unchanged to that
 * manager's StartSession.
 */
using ArmadaData;
using ArmadaDebug;

namespace Armada.SessionUtil
{
    internal class SessionManagerFactory
    {
        public static SessionGameManager StartNewGameSession(GameWrapper game, Session session, PlayerGroup playerGroup, int randomSeed, uint inputDelay, bool ranked, GameRules.Usage usage, bool allowPause)
        {
            var sessionMgr = new SessionGameManager();

            DebugTools.Info("Session Game Manager created. Starting game session.");

            sessionMgr.StartSession(game, session, playerGroup, randomSeed, inputDelay, ranked, usage, allowPause);

            return sessionMgr;
        }

        public static SessionReplayManager StartNewReplaySession(GameWrapper game, EventHistory history, Session session, bool ranked)
        {
            var sessionMgr = new SessionReplayManager();

            DebugTools.Info("Session Replay Manager created. Starting replay session.");

            // The returned session is not kept here; callers reach it through the manager's
            // Session property.
            var sess = sessionMgr.StartSession(game, history, session, ranked);
            return sessionMgr;
        }
    }
}
