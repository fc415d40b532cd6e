/*
 * Runs write jobs whose status handler, set through Host.OnStatus, calls Retry, Skip or Stop on
 * the dispatcher while the job runs. It then checks what Exit does with a write left uncommitted.
 * Device.Values holds committed values, Device.Pending holds written but uncommitted ones, and
 * Sgcb("EditSG") back at 0 shows the edit released.
 */
using System.Collections.Generic;
using DRAVEVIO.PCM.PCMInterfaces.Tools.PST;
using Xunit;

namespace DispatcherTests
{
    // The host's status-event handler controls a running job; Exit after it.
    public class JobControlTests
    {
        private const string ARtg = "LD0.TCTR1.ARtg";
        private const string Op = "LD0.PTOC1.Op";

        private static KeyValuePair<ParameterJobStatus, int> Event(ParameterJobStatus status, int row)
        {
            return new KeyValuePair<ParameterJobStatus, int>(status, row);
        }

        // A write whose second row the device lacks, stopped there by the host.
        private static Host StoppedWrite(bool silent)
        {
            Host host = new Host(silent);
            host.OnStatus = (status, row) =>
            {
                if (status == ParameterJobStatus.AccessControlFailed)
                    host.Dispatcher.StopParameterJob();
            };
            // Write returns null because a stopped job raises no ready event.
            Assert.Null(host.Write(ARtg + "=800", "LD0.MISSING=5", Op + "=False"));
            return host;
        }

        [Fact]
        public void RetryTriesTheRowAgainWithoutCountingItTwice()
        {
            Host host = new Host();
            host.OnStatus = (status, row) =>
            {
                if (status != ParameterJobStatus.AccessControlFailed)
                    return;
                // The missing value is added before the retry, so the second attempt on row 0
                // succeeds.
                host.Device.Values["LD0.NEW"] = "0";
                host.Dispatcher.RetryParameterJob();
            };

            Assert.Equal(new[] { "LD0.NEW=5", ARtg + "=800" }, host.Write("LD0.NEW=5", ARtg + "=800"));

            Assert.Equal(ParameterJobStatus.End_Ok, host.ReadyStatus);
            // Row 0 reports AccessControlFailed once and then In_Progress once, so a retried row
            // is not counted twice.
            Assert.Equal(new[] { Event(ParameterJobStatus.AccessControlFailed, 0), Event(ParameterJobStatus.In_Progress, 0), Event(ParameterJobStatus.In_Progress, 1) }, host.StatusEvents);
        }

        [Fact]
        public void SkipLeavesTheFailedRowAndGoesOn()
        {
            Host host = new Host();
            host.OnStatus = (status, row) =>
            {
                if (status == ParameterJobStatus.AccessControlFailed)
                    host.Dispatcher.SkipParameterJob();
            };

            host.Write("LD0.MISSING=5", ARtg + "=800");

            // Skip lets row 1 be written, yet the job ends in End_Error because row 0 failed.
            Assert.Equal(ParameterJobStatus.End_Error, host.ReadyStatus);
            Assert.Equal("800", host.Device.Values[ARtg]);
        }

        [Fact]
        public void StopEndsTheJobWithNoReadyEventAndLeavesTheWriteUncommitted()
        {
            Host host = StoppedWrite(true);

            // The committed value stays 1000 while 800 waits as pending, and Op, after the stop,
            // never reached the device.
            Assert.Equal("1000", host.Device.Values[ARtg]);
            Assert.Equal("800", host.Device.Pending[ARtg]);
            Assert.False(host.Device.Pending.ContainsKey(Op));
        }

        [Fact]
        public void ExitInSilentModeStoresAStoppedWrite()
        {
            Host host = StoppedWrite(true);

            host.Dispatcher.Exit();

            // In silent mode Exit commits the pending 800 without a dialog and releases the edit
            // group.
            Assert.Equal("800", host.Device.Values[ARtg]);
            Assert.Equal(0, host.Sgcb("EditSG"));
        }

        [Fact]
        public void ExitInSilentModeThatCannotStoreThrowsAndEndsTheSession()
        {
            Host host = StoppedWrite(true);
            // Without CnfEdit the commit cannot happen, so Exit throws, but the reservation is
            // still released.
            host.Device.Values.Remove("LD0.LLN0.SGCB.CnfEdit");

            Assert.Throws<System.Exception>(() => host.Dispatcher.Exit());

            Assert.False(host.Device.Reserved);
        }

        [Fact]
        public void ExitAnsweredNoDropsAStoppedWrite()
        {
            Host host = StoppedWrite(false);

            // Outside silent mode Exit asks first; answering No discards the pending value and
            // keeps 1000.
            using (Host.Answer(System.Windows.Forms.DialogResult.No))
                host.Dispatcher.Exit();

            Assert.Equal("1000", host.Device.Values[ARtg]);
            Assert.Empty(host.Device.Pending);
            Assert.Equal(0, host.Sgcb("EditSG"));
        }

        [Fact]
        public void ExitAfterOnlyASessionReleasesTheReservation()
        {
            Host host = new Host();
            host.Dispatcher.BeginSession(host.World.Relay);
            host.Dispatcher.EndSession();

            // With nothing pending, Exit after a closed session still leaves EditSG at 0.
            host.Dispatcher.Exit();

            Assert.Equal(0, host.Sgcb("EditSG"));
        }
    }
}
