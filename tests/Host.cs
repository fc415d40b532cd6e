using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using DRAVEVIO.PCM.Communication;
using DRAVEVIO.PCM.PCMInterfaces.Tools.PST;
using Example;
using Xunit;

// The tests share the stand-in devices and Windows Forms.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DispatcherTests
{
    /// <summary>
    /// Plays the host's part as the example does: the world of one relay and the real dispatcher,
    /// with the events that the dispatcher raises recorded.
    /// </summary>
    public class Host
    {
        public readonly HostWorld World = new HostWorld();
        public readonly IPCMParameterDispatcher_v13 Dispatcher = new ParameterDispatcher.ParameterDispatcher();
        public readonly List<KeyValuePair<ParameterJobStatus, int>> StatusEvents = new List<KeyValuePair<ParameterJobStatus, int>>();
        public ParameterJobStatus? ReadyStatus;
        public int SettingGroupChanges;
        // What the host's status-event handler does for a row: by default nothing.
        public Action<ParameterJobStatus, int> OnStatus = (status, row) => { };
        private PCMParameterDescription[] readyRows;

        public Host(bool silent = true)
        {
            Dispatcher.SilentMode = silent;
            Dispatcher.ParameterJobStatusEvent += (status, rows, count, totalCount) =>
            {
                StatusEvents.Add(new KeyValuePair<ParameterJobStatus, int>(status, count));
                OnStatus(status, count);
            };
            Dispatcher.ParameterJobReadyEvent += (status, rows) =>
            {
                ReadyStatus = status;
                readyRows = rows;
            };
            Dispatcher.SettingGroupChanged += () => SettingGroupChanges++;
        }

        public Device Device
        {
            get { return World.Device; }
        }

        public object Sgcb(string name)
        {
            return Device.Values["LD0.LLN0.SGCB." + name];
        }

        /// <summary>
        /// Runs a job as the host does: BeginSession, the job, EndSession after the ready event.
        /// A write takes "NAME=VALUE" rows, a read names; edited passes the data server's edited
        /// parameters. Returns the ready event's rows as "NAME=VALUE", or null when none came.
        /// </summary>
        public string[] Job(bool write, bool edited, params string[] rows)
        {
            PCMParameterDescription[] description = HostWorld.Rows(write, rows);
            ReadyStatus = null;
            readyRows = null;
            Dispatcher.BeginSession(World.Relay);
            if (write && edited)
                Dispatcher.StartParameterWriteJob(description, ParameterJobControl.Read_Write, World.EditedParameters(description));
            else if (write)
                Dispatcher.StartParameterWriteJob(description, ParameterJobControl.Read_Write);
            else if (edited)
                Dispatcher.StartParameterReadJob(description, ParameterJobControl.Read_Write, World.EditedParameters(description));
            else
                Dispatcher.StartParameterReadJob(description, ParameterJobControl.Read_Write);
            // A job of setting-group rows only ends on the dispatcher's own thread.
            Thread reader = ((ParameterDispatcher.ParameterDispatcher)Dispatcher).ReaderThread;
            if (reader != null)
                reader.Join();
            Dispatcher.EndSession();
            return readyRows == null ? null : Array.ConvertAll(readyRows, row => row.Name + "=" + row.Value);
        }

        public string[] Write(params string[] rows)
        {
            return Job(true, false, rows);
        }

        public string[] Read(params string[] names)
        {
            return Job(false, false, names);
        }

        /// <summary>
        /// Answers the dialogs that open on this thread, one after another, with the given results.
        /// </summary>
        public static System.Windows.Forms.Timer Answer(params DialogResult[] answers)
        {
            Queue<DialogResult> queue = new Queue<DialogResult>(answers);
            Form answered = null;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form.Modal && form != answered && queue.Count > 0)
                    {
                        answered = form;
                        form.DialogResult = queue.Dequeue();
                        break;
                    }
                }
            };
            timer.Start();
            return timer;
        }
    }
}
