/*
 * Exercises the first verb from GetVerbs, a menu with four sub-verbs in which index i stands for
 * setting group i+1. Popup checks the project's current group. Clicking a group raises dialogs,
 * which Host.Answer replies to in order. The click then sets ActSG on the device, saves the data
 * server's edited ActSG parameter, stores IEDSelectedSG on the relay and raises
 * SettingGroupChanged. When the relay already runs the group, or is offline, only the project
 * changes.
 */
using System.Linq;
using System.Windows.Forms;
using DRAVEVIO.PCM.Communication;
using DRAVEVIO.PCM.Data;
using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.PCMInterfaces.Data.ParameterDataServer;
using Example;
using Xunit;

namespace DispatcherTests
{
    // Change the active setting group from the menu.
    public class SettingGroupMenuTests
    {
        [Fact]
        public void ClickedGroupBecomesTheRelaysActiveGroupAndIsSavedAndCommitted()
        {
            Host host = new Host();
            // Project group 2 makes the popup check the second sub-verb.
            SetProjectGroup(host, 2);
            host.World.Relay.Dso.CreatePropertyTable("PD_IEDValue");
            host.World.Relay.Dso.CreatePropertySpec(new PropertySpec("IEDSelectedSG", typeof(string)), "PD_IEDValue");
            PCMVerb menu = host.Dispatcher.GetVerbs(host.World.Relay)[0];

            menu.PerformPopup(host.World.Relay);
            Assert.Equal(new[] { false, true, false, false }, menu.PCMVerbs.Select(verb => verb.Checked));

            using (Host.Answer(DialogResult.Yes, DialogResult.OK))
                menu.PCMVerbs[2].PerformClick(host.World.Relay);

            Assert.Equal(3, host.Sgcb("ActSG"));
            Assert.Equal("3", ProjectGroup(host));
            Assert.Equal("3", host.World.Relay.Dso.GetPropertyValue("IEDSelectedSG", "PD_IEDValue"));
            // EditSG 0 and one SettingGroupChanged show that the change was committed and reported
            // once.
            Assert.Equal(0, host.Sgcb("EditSG"));
            Assert.Equal(1, host.SettingGroupChanges);
        }

        [Fact]
        public void PopupWithNoProjectGroupChecksNothing()
        {
            Host host = new Host();
            // An empty DataServer has no saved group, so the popup has nothing to check.
            host.World.Kernel.Tools["ParameterDataServer"] = new DataServer();
            PCMVerb menu = host.Dispatcher.GetVerbs(host.World.Relay)[0];

            menu.PerformPopup(host.World.Relay);

            Assert.DoesNotContain(menu.PCMVerbs, verb => verb.Checked);
        }

        [Fact]
        public void GroupTheRelayAlreadyRunsOnlyBringsTheProjectInLine()
        {
            Host host = new Host();
            host.Device.Values[HostWorld.ActSG] = 2;

            using (Host.Answer(DialogResult.Yes, DialogResult.OK))
                host.Dispatcher.GetVerbs(host.World.Relay)[0].PCMVerbs[1].PerformClick(host.World.Relay);

            Assert.Equal("2", ProjectGroup(host));
            Assert.Equal(2, host.Sgcb("ActSG"));
            Assert.Empty(host.Device.Pending);
        }

        [Fact]
        public void OfflineRelayChangesOnlyTheProjectAfterTheUserAgrees()
        {
            Host host = new Host();
            Device.Remove(HostWorld.RelayIP);

            using (Host.Answer(DialogResult.Yes, DialogResult.Yes, DialogResult.OK))
                host.Dispatcher.GetVerbs(host.World.Relay)[0].PCMVerbs[1].PerformClick(host.World.Relay);

            Assert.Equal("2", ProjectGroup(host));
            Assert.Equal(1, host.Sgcb("ActSG"));
            Assert.Equal(1, host.SettingGroupChanges);
        }

        private static object ProjectGroup(Host host)
        {
            return host.World.DataServer.GetEditedParameter(host.World.Relay, HostWorld.ActSG, true).GetValue();
        }

        private static void SetProjectGroup(Host host, object group)
        {
            var parameter = host.World.DataServer.GetEditedParameter(host.World.Relay, HostWorld.ActSG, true);
            parameter.SetValue(group);
            parameter.Save();
        }
    }
}
