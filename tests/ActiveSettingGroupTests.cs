/*
 * Checks how the dispatcher finds the relay's active setting group, using three sources in turn.
 * First comes the IEDSelectedSG property stored on the relay's Dso, then the device read in a
 * session, then the data server's edited ActSG parameter. The answer is -1 when none of them gives
 * a value. It also checks that HasSettingGroups follows what the project marks on two of the
 * relay's children. Each test starts from a new Host.
 */
using DRAVEVIO.PCM.Communication;
using DRAVEVIO.PCM.Data;
using DRAVEVIO.PCM.PCMInterfaces.Data.ParameterDataServer;
using Example;
using Xunit;

namespace DispatcherTests
{
    // Tell the active setting group, and whether an object has setting groups.
    public class ActiveSettingGroupTests
    {
        [Fact]
        public void StoredGroupWinsOverTheRelay()
        {
            Host host = new Host();
            // The property table and its spec must exist before a value can be set in them.
            host.World.Relay.Dso.CreatePropertyTable("PD_IEDValue");
            host.World.Relay.Dso.CreatePropertySpec(new PropertySpec("IEDSelectedSG", typeof(string)), "PD_IEDValue");
            host.World.Relay.Dso.SetPropertyValue("IEDSelectedSG", "PD_IEDValue", "3");
            // The stored value is the string "3" and the device says 2, so the int 3 expected
            // below shows that the stored value comes first and is converted.
            host.Device.Values[HostWorld.ActSG] = 2;

            Assert.Equal(3, host.Dispatcher.GetActiveSettingGroup(host.World.Relay));
        }

        [Fact]
        public void RelaysGroupIsReadInASessionWhenNoneIsStored()
        {
            Host host = new Host();
            host.Device.Values[HostWorld.ActSG] = 2;

            // With no stored property, the group comes from the device, and the session is closed
            // again afterwards.
            Assert.Equal(2, host.Dispatcher.GetActiveSettingGroup(host.World.Relay));
            Assert.False(host.Device.Reserved);
            // EditSG back at 0 shows that the read released the edit group it opened.
            Assert.Equal(0, host.Sgcb("EditSG"));
        }

        [Fact]
        public void WithNoDeviceTheDataServersGroupAndElseMinusOne()
        {
            Host host = new Host();
            // With no device at the relay's address, only the data server's saved value of 4 is
            // left to answer.
            Device.Remove(HostWorld.RelayIP);
            IEditedParameter parameter = host.World.DataServer.GetEditedParameter(host.World.Relay, HostWorld.ActSG, true);
            parameter.SetValue(4);
            parameter.Save();
            Assert.Equal(4, host.Dispatcher.GetActiveSettingGroup(host.World.Relay));

            host = new Host();
            Device.Remove(HostWorld.RelayIP);
            // A new, empty DataServer in the kernel's tools leaves no source at all, so the answer
            // is -1.
            host.World.Kernel.Tools["ParameterDataServer"] = new DataServer();
            Assert.Equal(-1, host.Dispatcher.GetActiveSettingGroup(host.World.Relay));
        }

        [Fact]
        public void HasSettingGroupsAnswersWhatTheProjectMarks()
        {
            Host host = new Host();

            Assert.True(host.Dispatcher.HasSettingGroups(host.World.Relay.Children.Find(child => child.Caption == "PTOC1")));
            Assert.False(host.Dispatcher.HasSettingGroups(host.World.Relay.Children.Find(child => child.Caption == "TCTR1")));
        }
    }
}
