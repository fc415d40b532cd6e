/*
 * Checks BeginSession and EndSession against the device at the relay's address. A session reserves
 * the device and sets EditSG to 1, and EndSession releases it. With no device at that address,
 * both calls return without throwing and change nothing.
 */
using DRAVEVIO.PCM.Communication;
using Example;
using Xunit;

namespace DispatcherTests
{
    // Open and close a session with the IED.
    public class SessionTests
    {
        [Fact]
        public void BeginSessionReservesTheRelayAndOpensEditGroupOneAndEndSessionEndsIt()
        {
            Host host = new Host();

            host.Dispatcher.BeginSession(host.World.Relay);
            Assert.True(host.Device.Reserved);
            Assert.Equal(1, host.Sgcb("EditSG"));

            host.Dispatcher.EndSession();
            Assert.False(host.Device.Reserved);
        }

        [Fact]
        public void BeginSessionWithNoDeviceAtTheAddressReservesNothingAndDoesNotThrow()
        {
            Host host = new Host();
            Device.Remove(HostWorld.RelayIP);

            host.Dispatcher.BeginSession(host.World.Relay);
            host.Dispatcher.EndSession();

            Assert.False(host.Device.Reserved);
            Assert.Equal(0, host.Sgcb("EditSG"));
        }
    }
}
