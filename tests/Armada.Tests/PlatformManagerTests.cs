/*
 * Checks two PlatformManager events on a GalaxyManager made with null. A service state change
 * raised by BeginServiceUsage is not delivered until LateUpdate, and arrives once even over two
 * LateUpdates. Setting and then clearing the active user reports the user's arrival and departure
 * in order.
 */
using System.Collections.Generic;
using Armada.Network;
using Microsoft.Xna.Framework;
using Xunit;

namespace Armada.Tests
{
    public class PlatformManagerTests
    {
        [Fact]
        public void ServiceStateChangeReachesListenerAtLateUpdate()
        {
            PlatformManager platform = new GalaxyManager(null);
            var changes = new List<ServiceStateChangedEventArgs>();
            platform.ServiceStateChange.Listen((sender, e) => changes.Add(e));

            platform.BeginServiceUsage();
            Assert.True(platform.ServiceInUse);
            Assert.Empty(changes);

            platform.LateUpdate();
            platform.LateUpdate();

            var change = Assert.Single(changes);
            Assert.Equal(ServiceState.NotInUse, change.Prev);
            Assert.Equal(ServiceState.Using, change.State);
        }

        [Fact]
        public void ClearingTheActiveUserReportsTheUserAsGone()
        {
            PlatformManager platform = new GalaxyManager(null);
            User user = platform.AquireLocalUser(PlayerIndex.One);
            var changes = new List<ActiveUserChangedEventArgs>();
            platform.ActiveUserChange.Listen((sender, e) => changes.Add(e));

            // SetActiveUser takes the user's OfflineHandle, the same key GetLocalUser finds
            // through NetPlayerId.Offline.
            platform.SetActiveUser(user.OfflineHandle, this);
            Assert.Same(user, platform.GetActiveUser());
            Assert.Same(user, platform.GetLocalUser(NetPlayerId.Offline(user.OfflineHandle)));

            platform.ClearActiveUser(null);

            // One change comes from SetActiveUser, then one from the clear, which reports the user
            // as Prev and null as the new user.
            Assert.Equal(2, changes.Count);
            Assert.Same(user, changes[1].Prev);
            Assert.Null(changes[1].User);
            Assert.Null(platform.GetActiveUser());
        }
    }
}
