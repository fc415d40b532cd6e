/*
 * Runs write and read jobs through Host, whose rows are "NAME=VALUE" strings. A "_SG_n" suffix
 * names a parameter in setting group n. Results keep the caller's row order even though
 * setting-group rows are served group by group. EditSG returns to 0 after each job. The tests also
 * cover how a read of the active group is stored on the relay and reported.
 */
using System.Collections.Generic;
using System.Linq;
using DRAVEVIO.PCM.PCMInterfaces.Tools.PST;
using Example;
using Xunit;

namespace DispatcherTests
{
    // Write parameters to the IED and read them back.
    public class ReadWriteTests
    {
        private const string Op = "LD0.PTOC1.Op";
        private const string ARtg = "LD0.TCTR1.ARtg";
        private const string StrVal = "LD0.PTOC1.StrVal";
        private const string Delay = "LD0.PTOC1.OpDlTmms";

        [Fact]
        public void WriteStoresPlainRowsAndEachSettingGroupRowInItsGroup()
        {
            Host host = new Host();
            // The rows mix groups 2 and 1 with a plain row, out of group order. They come back in
            // this same order, with one status event per row, four in all.
            string[] rows = { StrVal + "_SG_2=170", ARtg + "=800", Delay + "_SG_1=45", StrVal + "_SG_1=160" };

            Assert.Equal(rows, host.Write(rows));

            Assert.Equal(ParameterJobStatus.End_Ok, host.ReadyStatus);
            Assert.Equal(4, host.StatusEvents.Count);
            Assert.Equal("800", host.Device.Values[ARtg]);
            Assert.Equal("170", host.Device.Values[StrVal + "_SG_2"]);
            Assert.Equal("160", host.Device.Values[StrVal + "_SG_1"]);
            Assert.Equal("45", host.Device.Values[Delay + "_SG_1"]);
            Assert.Equal(0, host.Sgcb("EditSG"));
        }

        [Fact]
        public void ReadReturnsTheCallersOrderWithSettingGroupRowsFromTheirGroupAndReleasesTheEdit()
        {
            Host host = new Host();
            // Groups 2 and 3 get their own values; SG_1, ARtg and Op keep the values the device
            // starts with, 150, 1000 and True.
            host.Device.Values[StrVal + "_SG_2"] = "170";
            host.Device.Values[StrVal + "_SG_3"] = "180";

            string[] rows = host.Read(StrVal + "_SG_3", ARtg, StrVal + "_SG_2", Op, StrVal + "_SG_1");

            Assert.Equal(new[] { StrVal + "_SG_3=180", ARtg + "=1000", StrVal + "_SG_2=170", Op + "=True", StrVal + "_SG_1=150" }, rows);
            Assert.Equal(ParameterJobStatus.End_Ok, host.ReadyStatus);
            Assert.Equal(0, host.Sgcb("EditSG"));
        }

        [Fact]
        public void JobOfSettingGroupRowsOnlyEndsWithTheReadyEventAndTheCommit()
        {
            Host host = new Host();

            // A job made only of setting-group rows ends on ReaderThread, which Host.Job joins
            // before EndSession, so the value is committed by the time Write returns.
            Assert.Equal(new[] { StrVal + "_SG_4=190" }, host.Write(StrVal + "_SG_4=190"));

            Assert.Equal("190", host.Device.Values[StrVal + "_SG_4"]);
        }

        [Fact]
        public void EditedParameterOverloadsReturnTwoChoiceBooleansAsDigits()
        {
            Host host = new Host();

            // With edited parameters passed, the two-choice Op comes back as 0 for False and 1 for
            // True, while ARtg stays "800".
            Assert.Equal(new[] { Op + "=0", ARtg + "=800" }, host.Job(true, true, Op + "=False", ARtg + "=800"));
            host.Device.Values[Op] = "True";
            Assert.Equal(new[] { Op + "=1", ARtg + "=800" }, host.Job(false, true, Op, ARtg));
        }

        [Fact]
        public void ActiveGroupInAReadIsStoredAndRaisesSettingGroupChangedOnlyWhenItDiffers()
        {
            Host host = new Host();
            host.Device.Values[HostWorld.ActSG] = 2;

            // The first read stores "2" with no earlier stored value and raises no
            // SettingGroupChanged.
            host.Read(HostWorld.ActSG);
            Assert.Equal("2", host.World.Relay.Dso.GetPropertyValue("IEDSelectedSG", "PD_IEDValue"));
            Assert.Equal(0, host.SettingGroupChanges);

            host.Device.Values[HostWorld.ActSG] = 3;
            // Only this read, whose 3 differs from the stored "2", raises the event, once.
            host.Read(HostWorld.ActSG);
            Assert.Equal("3", host.World.Relay.Dso.GetPropertyValue("IEDSelectedSG", "PD_IEDValue"));
            Assert.Equal(1, host.SettingGroupChanges);
        }

        [Fact]
        public void SettingGroupRowTheDeviceLacksEndsInSGChangeFailedWithTheCallersRows()
        {
            Host host = new Host();
            host.Device.Values.Remove(Delay);

            // With the base Delay removed, the SG_2 row fails. The ready rows are still the
            // caller's two rows, the failed one with an empty value.
            Assert.Equal(new[] { Delay + "_SG_2=", ARtg + "=1000" }, host.Read(Delay + "_SG_2", ARtg));

            Assert.Equal(ParameterJobStatus.SGChangeFailed, host.ReadyStatus);
            Assert.Equal(0, host.Sgcb("EditSG"));
        }

        [Fact]
        public void StatusEventOfAFailedRowNamesTheCallersRow()
        {
            Host host = new Host();
            host.Write(StrVal + "_SG_2=170", ARtg + "=800", "LD0.MISSING=1");
            // LD0.MISSING is the caller's third row, so its failure is reported as row 2, although
            // the setting-group row is handled apart.
            Assert.Equal(new[] { 2 }, FailedRows(host));

            // A name given twice: each failure names its own row.
            host = new Host();
            // The duplicate name fails at rows 1 and 2, each reported with its own position.
            host.Write(ARtg + "=800", "LD0.MISSING=1", "LD0.MISSING=2");
            Assert.Equal(new[] { 1, 2 }, FailedRows(host));
        }

        private static int[] FailedRows(Host host)
        {
            return host.StatusEvents.Where(e => e.Key == ParameterJobStatus.AccessControlFailed).Select(e => e.Value).ToArray();
        }
    }
}
