// Stand-in of the host's communication layer: it talks to the stand-in Device at the object's "IP"
// property instead of a relay on the network. Not the real communication wrapper.
using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.PCMInterfaces.Communication;
using DRAVEVIO.PCM.PCMInterfaces.Tools.PST;

namespace DRAVEVIO.PCM.Communication
{
    public class PCMCommunicationWrapper
    {
        // Read when an event is raised, so a handler swapped during a job gets the next event.
        public PCMParameterJobReadyEvent PCMParameterJobReadyEventHandler;
        public PCMParameterJobStatusEvent PCMParameterJobStatusEventHandler;

        private Device device;
        private bool stop;
        private bool retry;

        // The device answers at once, so the retry and timeout settings change nothing here.
        public int RetryCount { get; set; }
        public int RetryDelay { get; set; }
        public int Timeout { get; set; }

        public bool IsOnline
        {
            get { return device != null; }
        }

        public static PCMIEDStatus GetIEDStatusInstance(IPCMNavigatorStructureObject nso)
        {
            return new PCMIEDStatus(nso);
        }

        public string GetSelectedIPAddress(IPCMNavigatorStructureObject nso)
        {
            return IPAddressOf(nso);
        }

        internal static string IPAddressOf(IPCMNavigatorStructureObject nso)
        {
            return nso != null && nso.Dso.HasProperty("IP") ? (string)nso.Dso.GetPropertyValue("IP") : null;
        }

        public PCMReservationInfo BeginSession(IPCMNavigatorStructureObject nso, string server, string tool, string user)
        {
            EndSession();
            device = Device.At(GetSelectedIPAddress(nso));
            if (device != null)
                device.Reserved = true;
            return new PCMReservationInfo { Status = device != null ? ReservationStatus.Reserved : ReservationStatus.NotReserved };
        }

        public void EndSession()
        {
            if (device != null)
                device.Reserved = false;
            device = null;
        }

        public void StartParameterWriteJob(PCMParameterDescription[] description, ParameterJobControl jobControl)
        {
            Run(description, true);
        }

        public void StartParameterReadJob(PCMParameterDescription[] description, ParameterJobControl jobControl)
        {
            Run(description, false);
        }

        public void StopParameterJob()
        {
            stop = true;
        }

        /// <summary>
        /// The failed row is left as it is and the job goes on, as it does when the handler does nothing.
        /// </summary>
        public void SkipParameterJob()
        {
        }

        public void RetryParameterJob()
        {
            retry = true;
        }

        /// <summary>
        /// Runs the job before returning: a status event per row (In_Progress when done, else the
        /// failure), during which the handler may retry the row or stop the job, then the ready event.
        /// </summary>
        private void Run(PCMParameterDescription[] rows, bool write)
        {
            bool allOk = true;
            stop = false;
            for (int i = 0; i < rows.Length && !stop; i++)
            {
                do
                {
                    retry = false;
                    string functionalConstraint = ((IEC61850ParameterDescription)rows[i]).FunctionalConstrait;
                    object value = rows[i].Value;
                    if (device == null)
                        rows[i].Status = ParameterJobStatus.AccessControlFailed;
                    else if (write)
                        rows[i].Status = device.Write(rows[i].Name, functionalConstraint, value);
                    else
                        rows[i].Status = device.Read(rows[i].Name, functionalConstraint, out value);
                    rows[i].Value = value;
                    ParameterJobStatus status = rows[i].Status == ParameterJobStatus.End_Ok ? ParameterJobStatus.In_Progress : rows[i].Status;
                    if (PCMParameterJobStatusEventHandler != null)
                        PCMParameterJobStatusEventHandler(status, rows, i, rows.Length);
                }
                while (retry && !stop);
                allOk &= rows[i].Status == ParameterJobStatus.End_Ok;
            }
            if (!stop && PCMParameterJobReadyEventHandler != null)
                PCMParameterJobReadyEventHandler(allOk ? ParameterJobStatus.End_Ok : ParameterJobStatus.End_Error, rows);
        }
    }

    public class PCMIEDStatus
    {
        private readonly IPCMNavigatorStructureObject nso;

        public PCMIEDStatus(IPCMNavigatorStructureObject nso)
        {
            this.nso = nso;
        }

        public string StatusText
        {
            get { return GetStatus().ToString(); }
        }

        public IEDStatus GetStatus()
        {
            return Device.At(PCMCommunicationWrapper.IPAddressOf(nso)) != null ? IEDStatus.Online : IEDStatus.Offline;
        }
    }

    public class CommunicationHelper
    {
        /// <summary>
        /// True when a device answers at the object's IP, false when none does, null when it has no IP.
        /// </summary>
        public bool? IsDeviceOnline(IPCMNavigatorStructureObject nso)
        {
            string ip = PCMCommunicationWrapper.IPAddressOf(nso);
            if (string.IsNullOrEmpty(ip))
                return null;
            return Device.At(ip) != null;
        }
    }
}
