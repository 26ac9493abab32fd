/*
 * Holds the new and previous MatchProgress of a change, together with an Action delegate to pass
 * along.
 */
#region

using      Armada.Utils;

#endregion

namespace Armada.Network
{
    public class EventMatchStateChangedArgs {
        public MatchProgress MatchProgress;
        public MatchProgress PreviousMatchProgress;

        public System.Action ControllerAction;
    }
}
