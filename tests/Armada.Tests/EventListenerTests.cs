/*
 * Checks EventListener's subscription rules. A ListenOnce handler is dropped after its first event
 * while Listen handlers stay. The same delegate added twice is called once per event and is
 * removed by one StopListening. WorldEvents.Stop removes handlers, so later events reach nobody.
 */
using Armada;
using Armada.Utils;
using Xunit;

namespace Armada.Tests
{
    public class EventListenerTests
    {
        [Fact]
        public void ListenOnceFiresOnceWhileListenKeepsFiring()
        {
            var channel = new EventListener<string>();
            int once = 0, always = 0;
            channel.ListenOnce((sender, e) => once++);
            channel.Listen((sender, e) => always++);

            channel.FireEvent(this, "a");
            channel.FireEvent(this, "b");

            Assert.Equal(1, once);
            Assert.Equal(2, always);
        }

        [Fact]
        public void ListeningTwiceFiresOnceAndOneStopEndsIt()
        {
            var channel = new EventListener<int>();
            int calls = 0;
            EventListener<int>.EventDel handler = (sender, e) => calls++;
            channel.Listen(handler);
            // The second Listen of the same delegate adds nothing; if it did, the first event
            // would count 2 and the assert would fail.
            channel.Listen(handler);

            channel.FireEvent(null, 1);
            channel.StopListening(handler);
            channel.FireEvent(null, 2);

            Assert.Equal(1, calls);
        }

        [Fact]
        public void WorldEventsStopClearsEveryChannel()
        {
            var events = new WorldEvents();
            int calls = 0;
            events.ScriptEvents.Listen((sender, e) => calls++);

            events.Stop();
            events.ScriptEvents.FireEvent(null, "trigger");

            Assert.Equal(0, calls);
        }
    }
}
