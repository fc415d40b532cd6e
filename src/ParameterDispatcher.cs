/*
 * Dispatches parameter read and write jobs from the parameter setting tool to an IED through
 * PCMCommunicationWrapper, and handles setting-group rows itself. Rows whose names end in "_SG_"
 * plus one character are kept out of the wrapper job. When the wrapper reports ready,
 * ExternalJobReadyEvent has ReadSGParameters switch EditSG and read or write those rows one at a
 * time, merges them back into the caller's order, turns two-choice True/False results into 1/0,
 * and then commits or releases the edit through CnfEdit. Status events are renumbered through
 * readWriteOrderDic so the caller sees its own row indices. Each single-attribute helper swaps the
 * wrapper's two handler properties and blocks on a ManualResetEvent that its handler sets, so the
 * caller-facing handlers must be put back before the next caller job.
 */
#region Using directives

using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Text;
using System.IO;
using System.Resources;
using System.ComponentModel;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;

using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.PCMInterfaces.Tools.PST;
using DRAVEVIO.PCM.PCMInterfaces.Communication;
using DRAVEVIO.PCM.Data;
using DRAVEVIO.PCM.Data.EnumTypes;
using DRAVEVIO.PCM.Communication;
using DRAVEVIO.PCM.PCMInterfaces.Data.ParameterDataServer;
using DRAVEVIO.PCM.Utility.Exceptions;
using DRAVEVIO.PCM.Utility.Logging;
using DRAVEVIO.PCM.ObjectTypes.FI.Tiger.ConPackUtilities;

#endregion

namespace ParameterDispatcher
{
	/// <summary>
	/// Summary description for ParameterDispatcher.
	/// </summary>
    public class ParameterDispatcher : IPCMParameterDispatcher_v13
	{

        /// <summary>
        /// Last known reachability of the IED. BeginSession sets it from the result of its EditSG
        /// write, and GetActiveSettingGroup sets it from whether ActSG could be read back. While it
        /// is false, GetActiveSettingGroup does not ping or query the device and falls straight
        /// back to the project's ActSG parameter.
        /// </summary>
        private bool isOnline = true;
        // glonal parameter list for read case and write case
        private List<IEC61850ParameterDescription> readAllParameters;
        /// <summary>
        /// Full names of the current job's setting-group rows, in caller order. Each Start...Job
        /// method sets it to null when the job has none, and ExternalJobReadyEvent uses null to
        /// decide that ReadSGParameters need not run.
        /// </summary>
        private List<string> readSGParameters;
        // containerts dictionary containing SG file Guid as key and
        // containing all of the SG files in that file and specifies if they are changed or not
        private Dictionary<Guid, Dictionary<Guid, bool>> settingGroupHash = new Dictionary<Guid, Dictionary<Guid, bool>>();
        private bool _silentMode = false;

        /// <summary>
        /// Maps a position in the job's stream of status events to the row index in the caller's
        /// description array. Every Start...Job method rebuilds it, and every status handler reads
        /// it to renumber error statuses for the caller.
        /// </summary>
        private Dictionary<int, int> readWriteOrderDic = new Dictionary<int, int>();

        /// <summary>
        /// Names of rows whose type is Boolean or Digital with exactly two value choices.
        /// ExternalJobReadyEvent rewrites their True/False results to 1/0 and then clears the list,
        /// so the flags apply to one job only. Only the overloads that take IEditedParameter[] fill
        /// it.
        /// </summary>
        private List<string> possibleBooleanParameterList = new List<string>();

        /// <summary>
        /// True only while GetActiveSettingGroup opens its own session. It makes BeginSession skip
        /// the EditSG write it would otherwise perform, and it is cleared again whatever the
        /// outcome.
        /// </summary>
        private bool activeSGQueryOnGoing = false;

        private string caption = "Settings";

		public const string APPLICATION_DESIGNS_PATH  = "Application Designs";
        /// <summary>
        /// Position of the next status event in the job's order. ExternalStatusEvent advances it
        /// once per wrapper event, ReadSGParameters once per setting-group row it handles, and
        /// RetryParameterJob steps it back by one. Each Start...Job method resets it to 0.
        /// </summary>
        int readParametersCounter = 0;

        /// <summary>
        /// mre serves the single-attribute setting-group control jobs (EditSG, ActSG and CnfEdit
        /// reads and writes) and is set by SGSettingReadyEvent or SGSettingEditGroupStatusEvent.
        /// readMre and writeMre do the same for ReadParameter and WriteParameter. Each waiter
        /// resets its event just before it starts the job and then waits on it without a timeout.
        /// </summary>
        private ManualResetEvent mre;
        private ManualResetEvent beginMre;
        private ManualResetEvent readMre;
        private ManualResetEvent writeMre;

        private PCMCommunicationWrapper communicationWrapper;
        private IPCMNavigatorStructureObject iedNavigatorStructureObject;

        /// <summary>
        /// Results passed from the wrapper's handlers to the waiting method. A handler stores the
        /// status and descriptions first and only then sets the matching event, so the waiter reads
        /// them after WaitOne returns. jobDesc and jobStatus pair with mre, readJobDesc and
        /// readJobStatus with readMre, writeJobDesc and writeJobStatus with writeMre.
        /// </summary>
        private volatile PCMParameterDescription[] jobDesc;
        private volatile PCMParameterDescription[] readJobDesc;
        private volatile PCMParameterDescription[] writeJobDesc;
        private volatile ParameterJobStatus jobStatus;
        private volatile ParameterJobStatus readJobStatus;
        private volatile ParameterJobStatus writeJobStatus;

        private IParameterDataServer iParameterDataServer;
        private IPCMKernel kernel;

        /// <summary>
        /// sendFlag is set when a write job starts. It tells ExternalJobReadyEvent to commit rather
        /// than release, and it tells Exit that edits are pending. readFlag is set by every
        /// successful EditSG write. CommitSettingGroup clears both flags, whether it succeeds or
        /// fails.
        /// </summary>
        private bool sendFlag;
        private bool readFlag;

        /// <summary>
        /// Localized user-facing texts, looked up by key; this class builds its message boxes and
        /// most thrown messages from them.
        /// </summary>
        private static ResourceManager resourceManager = new ResourceManager("ParameterDispatcher.Dyn_ParameterDispatcher", System.Reflection.Assembly.GetExecutingAssembly());

        /// <summary>
        /// Raised once per caller job with the merged results. If the setting-group pass fails, it
        /// is raised instead with status SGChangeFailed and the rows as they were requested.
        /// </summary>
        public event ParameterJobReadyEventHandler ParameterJobReadyEvent;

        /// <summary>
        /// Receives per-row status. For error-type statuses the index passed is the caller's own
        /// row index from readWriteOrderDic, whenever a mapping exists.
        /// </summary>
        public event ParameterJobStatusEventHandler ParameterJobStatusEvent;

        /// <summary>
        /// Default constructor for the ParameterDispatcher. This method is required by the PCMT
        /// </summary>
        public ParameterDispatcher()
        {
            // All four events start unsignaled. Each waiter still resets its own event before use,
            // because a handler may have set it during an earlier job.
            mre = new ManualResetEvent(false);
            beginMre = new ManualResetEvent(false);
            readMre = new ManualResetEvent(false);
            writeMre = new ManualResetEvent(false);
        }

        // used for smart begin-end-session
        long lastWriteMoment = 0;
        bool readBack = false;

        #region IParameterDispatcherV10 Members

        #region IPCMParameterDispatcher_v11 properties

        /// <summary>
        /// When this is true, message boxes are replaced by tool messages or by thrown exceptions.
        /// Exit treats the store question as answered Yes and throws when the store fails.
        /// CommitSettingGroup goes ahead with the write even when the commit state stays ongoing or
        /// cannot be read.
        /// </summary>
        public bool SilentMode
        {
            get
            {
                return _silentMode;
            }
            set
            {
                _silentMode = value;
            }
        }
        #endregion IPCMParameterDispatcher_v11 properties

        #region IPCMParameterDispatcher_v11 methods
        /// <summary>
        /// Starts a a session between the Parameter Setting Tool and the IED
        /// </summary>
        /// <param name="nso">The navigator structure object of the IED that the session will be connected to.</param>
        public void BeginSession(IPCMNavigatorStructureObject nso)
        {
            Nullable<Boolean> isDeviceOnline = false;
            // set IED navigator object
            iedNavigatorStructureObject = nso;
            bool dialup = false;
            try
            {
                // A dialup connection gets a longer retry delay and timeout below: 1000 ms and
                // 6000 ms instead of 500 ms and 1000 ms, with 3 retries in both cases. If the
                // lookup fails, the connection is treated as not dialup.
                dialup = IsParentVLDialup(iedNavigatorStructureObject);
            }
            catch
            {
            }

            // Start the communication
            try
            {
                // The wrapper is created once and reused. EndSession ends the wrapper's session
                // but keeps the object.
                if (communicationWrapper == null)
                {
                    communicationWrapper = new PCMCommunicationWrapper();
                }
                if (nso != null)
                {
                    // On these frames, meaning a build number of 233 or lower, a build number that
                    // does not parse (it becomes -1), or a PCM frame version of 2.0, CheckStatus
                    // must see the IED Online before a reservation is made.
                    Version PCMVersion = nso.Kernel.PCMFrameVersion;
                    int buildnum = -1;
                    if (!Int32.TryParse(nso.Kernel.ProductBuildNumber, out buildnum))
                    {
                        buildnum = -1;
                    }

                    if (PCMVersion != null && (buildnum <= 233 || (PCMVersion.Major == 2 && PCMVersion.Minor == 0)))
                    {
                        try
                        {
                            CheckStatus(nso);
                        }
                        catch (Exception e)
                        {
                            // On these frames an offline IED is reported as an error tool message
                            // before the session is cancelled.
                            new PCMToolMessage(e.Message, Category.Error, "", nso.Caption, this);
                            throw (new BeginSessionCancelledException());
                        }
                    }

                    // If the wrapper does not grant the reservation, the session is cancelled; a
                    // null nso cancels it in the same way.
                    PCMReservationInfo info = communicationWrapper.BeginSession(nso, "127.0.0.1", "ParameterDispatcher", "xx");
                    if (info.Status == ReservationStatus.NotReserved)
                    {
                        throw (new BeginSessionCancelledException());
                    }
                }
                else
                {
                    throw (new BeginSessionCancelledException());
                }

                // These are the LAN timings, and the dialup values below replace them. Every
                // wrapper job in this class sets these three values again before it starts.
                communicationWrapper.RetryCount = 3;
                communicationWrapper.RetryDelay = 500;
                communicationWrapper.Timeout = 1000;
                if (dialup)
                {
                    communicationWrapper.RetryCount = 3;
                    communicationWrapper.RetryDelay = 1000;
                    communicationWrapper.Timeout = 6000;
                }
                CommunicationHelper communication = new CommunicationHelper();
                isDeviceOnline = communication.IsDeviceOnline(nso);
                // Only a definite false from IsDeviceOnline stops here, with the localized timeout
                // text. A null result (state unknown) goes on as if the device were online.
                if (!(isDeviceOnline.GetValueOrDefault()) && isDeviceOnline.HasValue)
                {
                    string noAnswerMsg = resourceManager.GetString("timeout");
                    throw new Exception(noAnswerMsg);
                }
                else
                {
                    // The EditSG write to group 1 serves as the link test: its result becomes
                    // isOnline, and on success it also sets readFlag. GetActiveSettingGroup's
                    // lookup skips it through activeSGQueryOnGoing.
                    if (!activeSGQueryOnGoing)
                    {
                        try
                        {
                            isOnline = SetEditSettingGroup(1);
                        }
                        catch
                        {
                            new PCMToolMessage("Could not reserve setting rights when committing.", Category.Debug);
                            new PCMToolMessage(resourceManager.GetString("editSGReserved"), Category.Information, "", iedNavigatorStructureObject.Caption);
                        }
                    }
                }
                // SetEditSettingGroup has left its own handlers installed on the wrapper, so the
                // caller-facing pair must be installed last. A write job started after
                // BeginSession depends on this step, because the write-job methods do not install
                // the handlers themselves.
                communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(ExternalJobReadyEvent);
                communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(ExternalStatusEvent);

            }
            catch (Exception ex)
            {
                // Every exception thrown in the try above ends here, including the
                // BeginSessionCancelledException ones. The wrapper session is closed and the
                // message goes only to debug output, so a cancellation does not reach the caller
                // as an exception.
                communicationWrapper.EndSession();
                Debug.WriteLine(ex.Message);
            }
        }


        /// <summary>
        /// Polls the IED status object while it reports Timeout, at most 180 times and 500 ms
        /// apart, which is about 90 seconds in all. An Unknown status then gets one further
        /// 8-second wait. The method throws with the status text unless the final status is Online;
        /// otherwise it returns true.
        /// </summary>
        private bool CheckStatus(IPCMNavigatorStructureObject nso)
        {
            PCMIEDStatus iedStatus = PCMCommunicationWrapper.GetIEDStatusInstance(nso);
            int i = 3 * 60; // wait at maximum 3 minutes if in TIMEOUT state
            while ((iedStatus.GetStatus() == IEDStatus.Timeout) && (i >= 1))
            {
                System.Threading.Thread.Sleep(500);
                i--;
            }

            if (iedStatus.GetStatus() == IEDStatus.Unknown)
                System.Threading.Thread.Sleep(8000);
                
            if (iedStatus.GetStatus() != IEDStatus.Online)
            {
                throw (new Exception(resourceManager.GetString("deviceOffline") + " " + iedStatus.StatusText));
            }

            return true;
        }
        private void CheckIEDStatus(IPCMNavigatorStructureObject nso)
        {

            int i = 60; // Wait one minute if in TIMEOUT state
            while ((communicationWrapper.IsOnline == false) && (i >= 1))
            {
                System.Threading.Thread.Sleep(500);
                i--;
            }

            if (communicationWrapper.IsOnline == false)
            {
                throw (new Exception(resourceManager.GetString("deviceOffline")));
            }
        }

        /// <summary>
        /// Ends the wrapper session and swallows any failure. The wrapper object itself stays, so a
        /// later BeginSession reuses it.
        /// </summary>
        public void EndSession()
        {
            if (communicationWrapper != null)
            {
                try
                {
                    communicationWrapper.EndSession();
                }
                catch
                {
                }
            }
            else
            {
                new PCMToolMessage("EndSession called twice in ParameterDispatcher!", Category.Debug, "", iedNavigatorStructureObject.Caption);
            }

        }
        /// <summary>
        /// Method will be started when the PST has recognized a change of the value in the configured edit
        /// space. This method will pass a list of all parameters that has been changed in the configured edit
        /// space as well as all parameters that belong to the source folder.
        /// The dispatcher must determine where it should send the parameter(s) and reserve
        /// the appropriate communication channel.
        /// The PST will reject any other transactions until the transaction is completed. 
        /// Only one transaction can be active at any time. Jobs will be rejected until the opened transaction is completed.
        /// </summary>
        /// <param name="description"></param>
        /// <param name="jobControl"></param>
        public void StartParameterWriteJob(PCMParameterDescription[] description, ParameterJobControl jobControl)
        {
            // Three local maps drive the renumbering. readAllParametersIndexDic maps each name to
            // its row index, and later duplicates of a name are stored under name_1, name_2 and so
            // on. duplicateCounterDic counts the duplicates per name. readWriteOrderCounterDic
            // counts how many occurrences of a duplicated name have been placed so far.
            List<IEC61850ParameterDescription> sendList = new List<IEC61850ParameterDescription>();
            readSGParameters = new List<string>();
            readAllParameters = new List<IEC61850ParameterDescription>();
            Dictionary<string, int> readWriteOrderCounterDic = new Dictionary<string, int>();
            Dictionary<string, int> duplicateCounterDic = new Dictionary<string, int>();
            Dictionary<string, int> readAllParametersIndexDic = new Dictionary<string, int>();
            readWriteOrderDic.Clear();
            bool dialup = false;
            try
            {
                dialup = IsParentVLDialup(iedNavigatorStructureObject);
            }
            catch
            {
            }
            // Uses the same LAN or dialup timing as BeginSession.
            communicationWrapper.RetryCount = 3;
            communicationWrapper.RetryDelay = 500;
            communicationWrapper.Timeout = 1000;
            if (dialup)
            {
                communicationWrapper.RetryCount = 3;
                communicationWrapper.RetryDelay = 1000;
                communicationWrapper.Timeout = 6000;
            }
            // counter for reading status
            readParametersCounter = 0;

            // strip off the Setting Group Rows  from description array
            for (int i = 0; i < description.Length; i++)
            {
                // On the write path the functional constraint is looked up for writing (true), and
                // the row carries the value to write.
                IEC61850ParameterDescription param = new IEC61850ParameterDescription();
                param.Name = description[i].Name;
                param.FunctionalConstrait = ConPackUtilities.GetFunctionalConstraint(description[i].Name, true, iedNavigatorStructureObject);
                param.Value = description[i].Value;

                // A row counts as a setting-group row when its name is longer than 5 characters
                // and the four characters before the last one are "_SG_" in any case, for example
                // "Par_SG_2". ReadSGParameters later takes the single last character as the group
                // number, so this naming carries only single-digit groups.
                if (description[i].Name.Length > 5 && String.Compare(description[i].Name.Substring(description[i].Name.Length - 5, 4), "_SG_", true) == 0)
                {
                    readSGParameters.Add(description[i].Name);
                }
                else
                {
                    sendList.Add(param);
                }
                // readAllParameters keeps every row, setting-group rows included, in caller order.
                // ReadSGParameters walks it to rebuild the full result.
                readAllParameters.Add(param);
                // Example: the names [A, B, A, Par_SG_2, A] give A→0, B→1, A_1→2, Par_SG_2→3 and
                // A_2→4. sendList becomes [A, B, A, A] and readSGParameters becomes [Par_SG_2].
                // The loops below then build readWriteOrderDic as {0→0, 1→1, 2→2, 3→4, 4→3}.
                if (!readAllParametersIndexDic.ContainsKey(description[i].Name))
                    readAllParametersIndexDic.Add(description[i].Name, i);
                else
                {
                    if (duplicateCounterDic.ContainsKey(description[i].Name))
                    {
                        duplicateCounterDic[description[i].Name] = duplicateCounterDic[description[i].Name] + 1;
                        readAllParametersIndexDic.Add(description[i].Name + "_" + duplicateCounterDic[description[i].Name], i);
                    }
                    else
                    {
                        duplicateCounterDic.Add(description[i].Name, 1);
                        readAllParametersIndexDic.Add(description[i].Name + "_1", i);
                    }
                }
            }

            // Only duplicated names get a placement counter. Unique names are looked up directly
            // by their own key.
            foreach (string name in duplicateCounterDic.Keys)
            {
                readWriteOrderCounterDic.Add(name, 0);
            }

            // readWriteOrderDic maps a position in the sent sequence to the row index in the
            // caller's description array. Non-SG rows come first, then SG rows, which is the order
            // the status events count in. For duplicates the first occurrence maps to the name's
            // own key and sets the counter to 1, and later ones map to the suffixed keys.
            int ii = 0;
            foreach (IEC61850ParameterDescription param in sendList)
            {
                if (readWriteOrderCounterDic.ContainsKey(param.Name))
                {
                    if (readWriteOrderCounterDic[param.Name] > 0)
                    {
                        readWriteOrderDic.Add(ii, readAllParametersIndexDic[param.Name + "_" + readWriteOrderCounterDic[param.Name]]);
                        readWriteOrderCounterDic[param.Name] = readWriteOrderCounterDic[param.Name] + 1;
                    }
                    else
                    {
                        readWriteOrderCounterDic[param.Name] = 1;
                        readWriteOrderDic.Add(ii, readAllParametersIndexDic[param.Name]);
                    }
                }
                else
                    readWriteOrderDic.Add(ii, readAllParametersIndexDic[param.Name]);
                ii++;
            }

            foreach (string param in readSGParameters)
            {
                if (readWriteOrderCounterDic.ContainsKey(param))
                {
                    if (readWriteOrderCounterDic[param] > 0)
                    {
                        readWriteOrderDic.Add(ii, readAllParametersIndexDic[param + "_" + readWriteOrderCounterDic[param]]);
                        readWriteOrderCounterDic[param] = readWriteOrderCounterDic[param] + 1;
                    }
                    else
                    {
                        readWriteOrderCounterDic[param] = 1;
                        readWriteOrderDic.Add(ii, readAllParametersIndexDic[param]);
                    }
                }
                else
                    readWriteOrderDic.Add(ii, readAllParametersIndexDic[param]);
                ii++;
            }

            try
            {
                // An empty list becomes null, which tells ExternalJobReadyEvent to skip
                // ReadSGParameters.
                if (readSGParameters.Count == 0) readSGParameters = null;
            }
            catch
            {
            }
            IEC61850ParameterDescription[] sendListArray = sendList.ToArray();

            // Marks the edits as pending before the job runs, so that ExternalJobReadyEvent
            // commits instead of releasing.
            sendFlag = true;
            // If the job has only setting-group rows, or no rows at all, nothing goes to the
            // wrapper. StartReading raises the completion itself, so the setting-group rows are
            // still handled in ExternalJobReadyEvent. With no rows, the caller gets an empty ready
            // event after the commit.
            if (sendListArray == null || sendListArray.Length == 0)
            {
                StartReading();
            }
            else
            {
                // Start parameter setting job
                new PCMToolMessage("Passing following parameters to communicationWrapper:", Category.Debug);
                foreach (IEC61850ParameterDescription descr in sendListArray)
                {
                    new PCMToolMessage("Name: " + descr.Name + ", Desc: " + descr.Description + ", Value:" + descr.Value.ToString(), Category.Debug);
                    new PCMToolMessage("Setting Group parameters were not included in listing.", Category.Debug);
                }
                // The wrapper reports through the handlers that BeginSession installed, because
                // this method does not install them.
                communicationWrapper.StartParameterWriteJob(sendListArray, jobControl);
            }
        }

        /// <summary>
        /// Method will be started when the PST wants to read parameters from the IED.
        /// This method will pass a list of all parameters that should be read.
        /// The dispatcher must determine where it should start to read the parameter(s) from and reserve
        /// the appropriate communication channel.
        /// The PST will reject any other transactions until the transaction is completed. 
        /// Only one transaction can be active at any time. Jobs will be rejected until the opened transaction is completed.
        /// </summary>
        /// <param name="description"></param>
        /// <param name="jobControl"></param>
        /// 
        public void StartParameterReadJob(PCMParameterDescription[] description, ParameterJobControl jobControl)
        {
            long timeDiff = DateTime.Now.Ticks - lastWriteMoment;
            if (timeDiff < 50000000) // if read within 5 seconds from write, it is a write back
                readBack = true;
            else
                readBack = false;

            // Splits and renumbers the rows like the write job, with these differences: values are
            // cleared, the functional constraint is looked up for reading (false),
            // readWriteOrderDic is replaced rather than cleared, and sendFlag is left as it was.
            List<IEC61850ParameterDescription> sendList = new List<IEC61850ParameterDescription>();
            readSGParameters = new List<string>();
            readAllParameters = new List<IEC61850ParameterDescription>();
            Dictionary<string, int> readWriteOrderCounterDic = new Dictionary<string, int>();
            Dictionary<string, int> duplicateCounterDic = new Dictionary<string, int>();
            Dictionary<string, int> readAllParametersIndexDic = new Dictionary<string, int>();
            readWriteOrderDic = new Dictionary<int, int>();

            bool dialup = false;
            try
            {
                dialup = IsParentVLDialup(iedNavigatorStructureObject);
            }
            catch
            {
            }
            // Read jobs install the caller-facing handlers themselves, so they also work after a
            // setting-group helper has swapped the handlers.
            communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(ExternalJobReadyEvent);
            communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(ExternalStatusEvent);
            communicationWrapper.RetryCount = 3;
            communicationWrapper.RetryDelay = 500;
            communicationWrapper.Timeout = 1000;
            if (dialup)
            {
                communicationWrapper.RetryCount = 3;
                communicationWrapper.RetryDelay = 1000;
                communicationWrapper.Timeout = 6000;
            }
            // counter for reading status
            readParametersCounter = 0;
            // strip off the Setting Group Rows  from description array
            for (int i = 0; i < description.Length; i++)
            {
                IEC61850ParameterDescription param = new IEC61850ParameterDescription();
                param.Name = description[i].Name;
                param.FunctionalConstrait = ConPackUtilities.GetFunctionalConstraint(description[i].Name, false, iedNavigatorStructureObject);
                // A null value later tells ReadSGParameters to read this setting-group row instead
                // of writing it.
                param.Value = null;

                if (description[i].Name.Length > 5 && String.Compare(description[i].Name.Substring(description[i].Name.Length - 5, 4), "_SG_", true) == 0)
                {
                    readSGParameters.Add(description[i].Name);
                }
                else
                {
                    sendList.Add(param);
                }

                readAllParameters.Add(param);
                if (!readAllParametersIndexDic.ContainsKey(description[i].Name))
                    readAllParametersIndexDic.Add(description[i].Name, i);
                else
                {
                    if (duplicateCounterDic.ContainsKey(description[i].Name))
                    {
                        duplicateCounterDic[description[i].Name] = duplicateCounterDic[description[i].Name] + 1;
                        readAllParametersIndexDic.Add(description[i].Name + "_" + duplicateCounterDic[description[i].Name], i);
                    }
                    else
                    {
                        duplicateCounterDic.Add(description[i].Name, 1);
                        readAllParametersIndexDic.Add(description[i].Name + "_1", i);
                    }
                }
            }

            foreach (string name in duplicateCounterDic.Keys)
            {
                readWriteOrderCounterDic.Add(name, 0);
            }

            int ii = 0;
            foreach (IEC61850ParameterDescription param in sendList)
            {
                if (readWriteOrderCounterDic.ContainsKey(param.Name))
                {
                    if (readWriteOrderCounterDic[param.Name] > 0)
                    {
                        readWriteOrderDic.Add(ii, readAllParametersIndexDic[param.Name + "_" + readWriteOrderCounterDic[param.Name]]);
                        readWriteOrderCounterDic[param.Name] = readWriteOrderCounterDic[param.Name] + 1;
                    }
                    else
                    {
                        readWriteOrderCounterDic[param.Name] = 1;
                        readWriteOrderDic.Add(ii, readAllParametersIndexDic[param.Name]);
                    }
                }
                else
                    readWriteOrderDic.Add(ii, readAllParametersIndexDic[param.Name]);
                ii++;
            }

            foreach (String param in readSGParameters)
            {
                if (readWriteOrderCounterDic.ContainsKey(param))
                {
                    if (readWriteOrderCounterDic[param] > 0)
                    {
                        readWriteOrderDic.Add(ii, readAllParametersIndexDic[param + "_" + readWriteOrderCounterDic[param]]);
                        readWriteOrderCounterDic[param] = readWriteOrderCounterDic[param] + 1;
                    }
                    else
                    {
                        readWriteOrderCounterDic[param] = 1;
                        readWriteOrderDic.Add(ii, readAllParametersIndexDic[param]);

                    }
                }
                else
                    readWriteOrderDic.Add(ii, readAllParametersIndexDic[param]);

                ii++;
            }

            IEC61850ParameterDescription[] sendListArray = sendList.ToArray();

            try
            {
                if (readSGParameters.Count == 0) readSGParameters = null;
            }
            catch
            {
            }
            // Start parameter reading job
            if (sendListArray == null || sendListArray.Length == 0)
            {
                StartReading();
            }
            else
                communicationWrapper.StartParameterReadJob(sendListArray, jobControl);
        }

        /// <summary>
        /// Works like the other write overload, and also records which rows are two-choice Boolean
        /// or Digital parameters so that their True/False results can be turned into 1/0.
        /// parameterList must match description row by row and be at least as long.
        /// </summary>
        public void StartParameterWriteJob(PCMParameterDescription[] description, ParameterJobControl jobControl, IEditedParameter[] parameterList)
        {
            List<IEC61850ParameterDescription> sendList = new List<IEC61850ParameterDescription>();
            readSGParameters = new List<string>();
            readAllParameters = new List<IEC61850ParameterDescription>();
            Dictionary<string, int> readWriteOrderCounterDic = new Dictionary<string, int>();
            Dictionary<string, int> duplicateCounterDic = new Dictionary<string, int>();
            Dictionary<string, int> readAllParametersIndexDic = new Dictionary<string, int>();
            readWriteOrderDic.Clear();
            bool dialup = false;
            try
            {
                dialup = IsParentVLDialup(iedNavigatorStructureObject);
            }
            catch
            {
            }
            communicationWrapper.RetryCount = 3;
            communicationWrapper.RetryDelay = 500;
            communicationWrapper.Timeout = 1000;
            if (dialup)
            {
                communicationWrapper.RetryCount = 3;
                communicationWrapper.RetryDelay = 1000;
                communicationWrapper.Timeout = 6000;
            }
            // counter for reading status
            readParametersCounter = 0;
            // The list is cleared at the start of each job, so names flagged by an earlier job are
            // not converted in this one.
            possibleBooleanParameterList.Clear();
            // strip off the Setting Group Rows  from description array
            for (int i = 0; i < description.Length; i++)
            {
                IEC61850ParameterDescription param = new IEC61850ParameterDescription();
                param.Name = description[i].Name;
                param.FunctionalConstrait = ConPackUtilities.GetFunctionalConstraint(description[i].Name, true, iedNavigatorStructureObject);
                param.Value = description[i].Value;

                if (description[i].Name.Length > 5 && String.Compare(description[i].Name.Substring(description[i].Name.Length - 5, 4), "_SG_", true) == 0)
                {
                    readSGParameters.Add(description[i].Name);
                }
                else
                {
                    sendList.Add(param);
                }
                readAllParameters.Add(param);
                if (!readAllParametersIndexDic.ContainsKey(description[i].Name))
                    readAllParametersIndexDic.Add(description[i].Name, i);
                else
                {
                    if (duplicateCounterDic.ContainsKey(description[i].Name))
                    {
                        duplicateCounterDic[description[i].Name] = duplicateCounterDic[description[i].Name] + 1;
                        readAllParametersIndexDic.Add(description[i].Name + "_" + duplicateCounterDic[description[i].Name], i);
                    }
                    else
                    {
                        duplicateCounterDic.Add(description[i].Name, 1);
                        readAllParametersIndexDic.Add(description[i].Name + "_1", i);
                    }
                }
                // parameterList[i] must describe description[i]. A Boolean or Digital type with
                // exactly two value choices marks the row for the True/False to 1/0 rewrite.
                if (parameterList[i].TypeData.Type == ParameterType.Boolean || parameterList[i].TypeData.Type == ParameterType.Digital)
                {
                    if (parameterList[i].TypeData.ValueChoice.Length == 2)
                        possibleBooleanParameterList.Add(description[i].Name);
                }

            }

            foreach (string name in duplicateCounterDic.Keys)
            {
                readWriteOrderCounterDic.Add(name, 0);
            }

            int ii = 0;
            foreach (IEC61850ParameterDescription param in sendList)
            {
                if (readWriteOrderCounterDic.ContainsKey(param.Name))
                {
                    if (readWriteOrderCounterDic[param.Name] > 0)
                    {
                        readWriteOrderDic.Add(ii, readAllParametersIndexDic[param.Name + "_" + readWriteOrderCounterDic[param.Name]]);
                        readWriteOrderCounterDic[param.Name] = readWriteOrderCounterDic[param.Name] + 1;
                    }
                    else
                    {
                        readWriteOrderCounterDic[param.Name] = 1;
                        readWriteOrderDic.Add(ii, readAllParametersIndexDic[param.Name]);
                    }
                }
                else
                    readWriteOrderDic.Add(ii, readAllParametersIndexDic[param.Name]);
                ii++;
            }

            foreach (string param in readSGParameters)
            {
                if (readWriteOrderCounterDic.ContainsKey(param))
                {
                    if (readWriteOrderCounterDic[param] > 0)
                    {
                        readWriteOrderDic.Add(ii, readAllParametersIndexDic[param + "_" + readWriteOrderCounterDic[param]]);
                        readWriteOrderCounterDic[param] = readWriteOrderCounterDic[param] + 1;
                    }
                    else
                    {
                        readWriteOrderCounterDic[param] = 1;
                        readWriteOrderDic.Add(ii, readAllParametersIndexDic[param]);
                    }
                }
                else
                    readWriteOrderDic.Add(ii, readAllParametersIndexDic[param]);
                ii++;
            }

            try
            {
                if (readSGParameters.Count == 0) readSGParameters = null;
            }
            catch
            {
            }
            IEC61850ParameterDescription[] sendListArray = sendList.ToArray();

            sendFlag = true;
            if (sendListArray == null || sendListArray.Length == 0)
            {
                StartReading();
            }
            else
            {
                // Start parameter setting job
                new PCMToolMessage("Passing following parameters to communicationWrapper:", Category.Debug);
                foreach (IEC61850ParameterDescription descr in sendListArray)
                {
                    new PCMToolMessage("Name: " + descr.Name + ", Desc: " + descr.Description + ", Value:" + descr.Value.ToString(), Category.Debug);
                    new PCMToolMessage("Setting Group parameters were not included in listing.", Category.Debug);
                }
                communicationWrapper.StartParameterWriteJob(sendListArray, jobControl);
            }
        }

        /// <summary>
        /// This is the read counterpart of the overload above. It has the same two-choice Boolean
        /// tracking, and parameterList is indexed in step with description.
        /// </summary>
        public void StartParameterReadJob(PCMParameterDescription[] description, ParameterJobControl jobControl, IEditedParameter[] parameterList)
        {
            List<IEC61850ParameterDescription> sendList = new List<IEC61850ParameterDescription>();
            readSGParameters = new List<string>();
            readAllParameters = new List<IEC61850ParameterDescription>();
            Dictionary<string, int> readWriteOrderCounterDic = new Dictionary<string, int>();
            Dictionary<string, int> duplicateCounterDic = new Dictionary<string, int>();
            Dictionary<string, int> readAllParametersIndexDic = new Dictionary<string, int>();
            readWriteOrderDic = new Dictionary<int, int>();

            bool dialup = false;
            try
            {
                dialup = IsParentVLDialup(iedNavigatorStructureObject);
            }
            catch
            {
            }
            communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(ExternalJobReadyEvent);
            communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(ExternalStatusEvent);
            communicationWrapper.RetryCount = 3;
            communicationWrapper.RetryDelay = 500;
            communicationWrapper.Timeout = 1000;
            if (dialup)
            {
                communicationWrapper.RetryCount = 3;
                communicationWrapper.RetryDelay = 1000;
                communicationWrapper.Timeout = 6000;
            }
            // counter for reading status
            readParametersCounter = 0;
            possibleBooleanParameterList.Clear();
            // strip off the Setting Group Rows  from description array
            for (int i = 0; i < description.Length; i++)
            {
                IEC61850ParameterDescription param = new IEC61850ParameterDescription();
                param.Name = description[i].Name;
                param.FunctionalConstrait = ConPackUtilities.GetFunctionalConstraint(description[i].Name, false, iedNavigatorStructureObject);
                param.Value = null;

                if (description[i].Name.Length > 5 && String.Compare(description[i].Name.Substring(description[i].Name.Length - 5, 4), "_SG_", true) == 0)
                {
                    readSGParameters.Add(description[i].Name);
                }
                else
                {
                    sendList.Add(param);
                }
                readAllParameters.Add(param);
                if (!readAllParametersIndexDic.ContainsKey(description[i].Name))
                    readAllParametersIndexDic.Add(description[i].Name, i);
                else
                {
                    if (duplicateCounterDic.ContainsKey(description[i].Name))
                    {
                        duplicateCounterDic[description[i].Name] = duplicateCounterDic[description[i].Name] + 1;
                        readAllParametersIndexDic.Add(description[i].Name + "_" + duplicateCounterDic[description[i].Name], i);
                    }
                    else
                    {
                        duplicateCounterDic.Add(description[i].Name, 1);
                        readAllParametersIndexDic.Add(description[i].Name + "_1", i);
                    }
                }
                // The marking works as in the write overload. Its effect shows on the values read
                // back, for example a flagged row returning "False" is reported as "0".
                if (parameterList[i].TypeData.Type == ParameterType.Boolean || parameterList[i].TypeData.Type == ParameterType.Digital)
                {
                    if (parameterList[i].TypeData.ValueChoice.Length == 2)
                        possibleBooleanParameterList.Add(description[i].Name);
                }
            }

            foreach (string name in duplicateCounterDic.Keys)
            {
                readWriteOrderCounterDic.Add(name, 0);
            }

            int ii = 0;
            foreach (IEC61850ParameterDescription param in sendList)
            {
                if (readWriteOrderCounterDic.ContainsKey(param.Name))
                {
                    if (readWriteOrderCounterDic[param.Name] > 0)
                    {
                        readWriteOrderDic.Add(ii, readAllParametersIndexDic[param.Name + "_" + readWriteOrderCounterDic[param.Name]]);
                        readWriteOrderCounterDic[param.Name] = readWriteOrderCounterDic[param.Name] + 1;
                    }
                    else
                    {
                        readWriteOrderCounterDic[param.Name] = 1;
                        readWriteOrderDic.Add(ii, readAllParametersIndexDic[param.Name]);

                    }
                }
                else
                    readWriteOrderDic.Add(ii, readAllParametersIndexDic[param.Name]);
                ii++;
            }

            foreach (String param in readSGParameters)
            {
                if (readWriteOrderCounterDic.ContainsKey(param))
                {
                    if (readWriteOrderCounterDic[param] > 0)
                    {
                        readWriteOrderDic.Add(ii, readAllParametersIndexDic[param + "_" + readWriteOrderCounterDic[param]]);
                        readWriteOrderCounterDic[param] = readWriteOrderCounterDic[param] + 1;
                    }
                    else
                    {
                        readWriteOrderCounterDic[param] = 1;
                        readWriteOrderDic.Add(ii, readAllParametersIndexDic[param]);
                    }
                }
                else
                    readWriteOrderDic.Add(ii, readAllParametersIndexDic[param]);

                ii++;
            }

            IEC61850ParameterDescription[] sendListArray = sendList.ToArray();

            try
            {
                if (readSGParameters.Count == 0) readSGParameters = null;
            }
            catch
            {
            }
            // Start parameter reading job
            if (sendListArray == null || sendListArray.Length == 0)
            {
                StartReading();
            }
            else
                communicationWrapper.StartParameterReadJob(sendListArray, jobControl);
        }
        /// <summary>
        /// Raises the completion on a new thread. The Start...Job call therefore returns first, and
        /// ExternalJobReadyEvent runs on that thread together with its blocking setting-group
        /// waits.
        /// </summary>
        void StartReading()
        {
            ReaderThread = new Thread(new ThreadStart(Reader));
            ReaderThread.Start();
        }
        /// <summary>
        /// Holds the most recent completion thread; each StartReading call replaces it.
        /// </summary>
        public Thread ReaderThread;
        void Reader()
        {
            // Sending empty from other thread and finishing there, counts as unlocking
            try
            {
                // Any exception from the completion path is swallowed on this thread, so it never
                // reaches the caller of Start...Job.
                ExternalJobReadyEvent(ParameterJobStatus.End_Ok, new PCMParameterDescription[] { });
            }
            catch
            {
            }
        }

        public void StopParameterJob()
        {
            communicationWrapper.StopParameterJob();
        }

        public void SkipParameterJob()
        {
            communicationWrapper.SkipParameterJob();
        }
        /// <summary>
        /// The retried row will raise another status event, and ExternalStatusEvent will advance
        /// the counter again. Stepping back by one here keeps that row at its own position.
        /// </summary>
        public void RetryParameterJob()
        {
            communicationWrapper.RetryParameterJob();
            readParametersCounter--;
        }

        /// <summary>
        /// This is the ready half of the pair that ReadParameter installs. It stores the final
        /// status and descriptions and then releases readMre.
        /// </summary>
        void SGParameterReadReadyEvent(ParameterJobStatus status, PCMParameterDescription[] description)
        {
            readJobStatus = status;
            readJobDesc = description;
            readMre.Set();
        }

        /// <summary>
        /// An error-type status is any status except End_Error, End_Ok and In_Progress. The caller
        /// is then given the row's own index through readWriteOrderDic, or description.Length - 1
        /// when there is no mapping. Without a listener the status becomes AccessControlFailed, so
        /// ReadParameter throws. Every error-type status except Timeout stops the wrapper job and
        /// releases readMre; a Timeout leaves the job running and the wait going on.
        /// </summary>
        void SGParameterReadStatusEvent(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount)
        {
            if ((status != ParameterJobStatus.End_Error) && (status != ParameterJobStatus.End_Ok) && (status != ParameterJobStatus.In_Progress))
            {
                if (ParameterJobStatusEvent != null)
                {
                    if (readWriteOrderDic.ContainsKey(readParametersCounter))
                        ParameterJobStatusEvent(status, description, readWriteOrderDic[readParametersCounter], readAllParameters.Count);
                    else
                        ParameterJobStatusEvent(status, description, description.Length - 1, readAllParameters.Count);
                }
                readJobStatus = status;
                readJobDesc = description;
                if (ParameterJobStatusEvent == null)
                {
                    readJobStatus = ParameterJobStatus.AccessControlFailed;
                    communicationWrapper.StopParameterJob();
                    readMre.Set();
                }

                if (status != ParameterJobStatus.Timeout)
                {
                    communicationWrapper.StopParameterJob();
                    readMre.Set();
                }
            }
            else if (ParameterJobStatusEvent != null)
                ParameterJobStatusEvent(status, description, readParametersCounter, readAllParameters.Count);
        }

        /// <summary>
        /// This is the ready half of the pair that WriteParameter installs. It stores the final
        /// status and descriptions and then releases writeMre.
        /// </summary>
        void SGParameterWriteReadyEvent(ParameterJobStatus status, PCMParameterDescription[] description)
        {
            writeJobStatus = status;
            writeJobDesc = description;
            writeMre.Set();
        }

        /// <summary>
        /// Works like the read status handler but for writeMre. A missing listener records
        /// AccessControlFailed without stopping the job, and a Timeout again leaves the job
        /// running.
        /// </summary>
        void SGParameterWriteStatusEvent(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount)
        {
            if ((status != ParameterJobStatus.End_Error) && (status != ParameterJobStatus.End_Ok) && (status != ParameterJobStatus.In_Progress))
            {
                if (ParameterJobStatusEvent != null)
                {
                    if (readWriteOrderDic.ContainsKey(readParametersCounter))
                        ParameterJobStatusEvent(status, description, readWriteOrderDic[readParametersCounter], readAllParameters.Count);
                    else
                        ParameterJobStatusEvent(status, description, description.Length - 1, readAllParameters.Count);
                }
                writeJobStatus = status;
                writeJobDesc = description;
                if (ParameterJobStatusEvent == null)
                {
                    writeJobStatus = ParameterJobStatus.AccessControlFailed;
                }
                if (status != ParameterJobStatus.Timeout)
                {
                    communicationWrapper.StopParameterJob();
                    writeMre.Set();
                }
            }
            else if (ParameterJobStatusEvent != null)
                ParameterJobStatusEvent(status, description, readParametersCounter, readAllParameters.Count);
        }

        /// <summary>
        /// Ready handler for the setting-group control jobs. Each control helper waits on mre for
        /// this handler or for an error-type status.
        /// </summary>
        void SGSettingReadyEvent(ParameterJobStatus status, PCMParameterDescription[] description)
        {
            jobStatus		= status;
            jobDesc			= description;
            mre.Set();
        }

        /// <summary>
        /// Only error-type statuses end the wait early; progress and end statuses are left to
        /// SGSettingReadyEvent. The control jobs never pass a status on to the caller.
        /// </summary>
        void SGSettingEditGroupStatusEvent(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount)
        {
            if ((status != ParameterJobStatus.End_Error) && (status != ParameterJobStatus.End_Ok) && (status != ParameterJobStatus.In_Progress))
            {
                jobStatus = status;
                jobDesc = description;
                mre.Set();
            }
        }


        /// <summary>
        /// Event receiver called by the communication when a job is done.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="readydescriptions"></param>
        void ExternalJobReadyEvent(ParameterJobStatus status, PCMParameterDescription[] readydescriptions)
        {
            // save the received SG parameter array to...some list with all these parameter values.
            // Active SG needs to be read too if SG is changed.
            PCMParameterDescription[] tmpDescriptions = readydescriptions;

            // Setting-group rows are pending. ReadSGParameters returns every row in caller order:
            // the wrapper's results, plus each setting-group row after it has been read from or
            // written to the device.
            if (readSGParameters != null)
            {
                try
                {

                    tmpDescriptions = ReadSGParameters(readydescriptions).ToArray();
              
                }
                catch (Exception e)
                {
                    // Any setting-group failure gives up the whole job: an unreadable edit group,
                    // a refused EditSG switch, or a row whose read or write fails. The user is
                    // warned, the caller gets SGChangeFailed, and the edit is released without
                    // storing.
                    new PCMToolMessage("Getting of SG parameters failed in External eventhandler. " + e.Message, Category.Debug);

                    new PCMToolMessage(resourceManager.GetString("editSGReserved"), Category.Information, "", iedNavigatorStructureObject.Caption);

                    if (!SilentMode)
                    {
                        MessageBox.Show(resourceManager.GetString("editSGReserved"), caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        new PCMToolMessage(resourceManager.GetString("editSGReserved"), Category.Error, "", iedNavigatorStructureObject.Caption, this);
                    }

                    // readAllParameters holds the rows as they were requested: the values to write
                    // for a write job, null values for a read job.
                    tmpDescriptions = readAllParameters.ToArray();
                    PCMParameterDescription[] sgFailedDescriptions = new PCMParameterDescription[tmpDescriptions.Length];

                    // The same True/False to 1/0 rewrite as on the normal path is applied to the
                    // requested rows, and the flag list is cleared afterwards.
                    if (possibleBooleanParameterList != null && possibleBooleanParameterList.Count > 0)
                    {
                        for (int i = 0; i < tmpDescriptions.Length; i++)
                        {
                            sgFailedDescriptions[i] = tmpDescriptions[i];
                            try
                            {
                                if (possibleBooleanParameterList.Contains(tmpDescriptions[i].Name))
                                {
                                    if (tmpDescriptions[i].Value != null)
                                    {
                                        if (String.Compare(tmpDescriptions[i].Value.ToString(), "True", true) == 0)
                                        {
                                            sgFailedDescriptions[i].Value = "1";
                                        }
                                        else if (String.Compare(tmpDescriptions[i].Value.ToString(), "False", true) == 0)
                                        {
                                            sgFailedDescriptions[i].Value = "0";
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        possibleBooleanParameterList.Clear();
                    }
                    else
                        sgFailedDescriptions = tmpDescriptions;
                    if (ParameterJobReadyEvent != null) ParameterJobReadyEvent(ParameterJobStatus.SGChangeFailed, sgFailedDescriptions);
                    // Silent mode is forced only around the release, so that CommitSettingGroup
                    // asks no questions, and it is restored afterwards. A failed release still
                    // shows a message box here.
                    bool previousSilentMode = SilentMode;
                    try
                    {
                        SilentMode = true;
                        if (!CommitSettingGroup(true))
                        {
                            MessageBox.Show(resourceManager.GetString("commitFailed"), caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                    catch
                    {
                    }
                    SilentMode = previousSilentMode;
                    // Returns without the commit, the ActSG check or the normal ready event below.
                    return;
                }
            }

            // Rewrites two-choice boolean results. A value whose text is "True" or "False" in any
            // case becomes "1" or "0", and other values and unflagged rows are left unchanged; for
            // example, a flagged row returning "true" is reported as "1". A failure on a single
            // row is ignored, and the list is cleared afterwards.
            PCMParameterDescription[] convertedDescriptions = new PCMParameterDescription[tmpDescriptions.Length];

            if (possibleBooleanParameterList != null && possibleBooleanParameterList.Count > 0)
            {
                for (int i = 0; i < tmpDescriptions.Length; i++)
                {
                    convertedDescriptions[i] = tmpDescriptions[i];
                    try
                    {
                        if (possibleBooleanParameterList.Contains(tmpDescriptions[i].Name))
                        {
                            if (tmpDescriptions[i].Value != null)
                            {
                                if (String.Compare(tmpDescriptions[i].Value.ToString(), "True", true) == 0)
                                {
                                    convertedDescriptions[i].Value = "1";
                                }
                                else if (String.Compare(tmpDescriptions[i].Value.ToString(), "False", true) == 0)
                                {
                                    convertedDescriptions[i].Value = "0";
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                possibleBooleanParameterList.Clear();
            }
            else
                convertedDescriptions = tmpDescriptions;

            // set to null
            readAllParameters = null;
            readSGParameters = null;
            tmpDescriptions = null;
            try
            {
                //Implemented IED changed notification
                bool activeIedSGChanged = false;
                foreach (PCMParameterDescription parameter in convertedDescriptions)
                {
                    // Only an ActSG row that came back with a value and without SGChangeFailed is
                    // considered. IsSettingGroupChanged compares it through GetActiveSettingGroup,
                    // which returns the stored IEDSelectedSG first, so the comparison has to run
                    // before that property is overwritten below.
                    if (String.Compare(parameter.Name, GetActiveSGSelectionAttributeName(), true) == 0 &&
                        parameter.Status != ParameterJobStatus.SGChangeFailed && parameter.Value != null)
                    {
                        bool result = this.IsSettingGroupChanged(parameter.Name, parameter.Value.ToString());

                        // BeginSession here puts the caller-facing handlers back and writes EditSG
                        // 1 again before the commit or release that follows.
                        BeginSession(iedNavigatorStructureObject);

                        // The group the device reported is stored on the IED object, in table
                        // PD_IEDValue under property IEDSelectedSG; both are created if they are
                        // missing. GetActiveSettingGroup reads this value first.
                        string tableName = "PD_IEDValue";
                        if (!iedNavigatorStructureObject.Dso.HasPropertyTable(tableName))
                            iedNavigatorStructureObject.Dso.CreatePropertyTable(tableName);

                        if (!iedNavigatorStructureObject.Dso.HasProperty("IEDSelectedSG", tableName))
                            iedNavigatorStructureObject.Dso.CreatePropertySpec(new PropertySpec("IEDSelectedSG", typeof(string)), tableName);
                        iedNavigatorStructureObject.Dso.SetPropertyValue("IEDSelectedSG", tableName, parameter.Value.ToString());

                        if (result)
                            activeIedSGChanged = true;
                    }
                }
                // The event is raised once per job and only after IEDSelectedSG has been updated,
                // so handlers that call GetActiveSettingGroup see the new group.
                if (activeIedSGChanged)
                {
                    OnSettingGroupChanged(EventArgs.Empty);
                }
            }
            catch (Exception e)
            {
                // A failure here, including an ActSG value that is not a number, is only a
                // warning. The commit or release below still runs.
                new PCMToolMessage(resourceManager.GetString("activeSGReadFailed") + " " + e.Message, Category.Warning);
            }
            // After a write job the edit is committed and lastWriteMoment is recorded. After a
            // read job it is released without storing. A failed commit shows a message box even in
            // silent mode, while a failed release is only logged.
            if (sendFlag)
            {
                try
                {
                    if (!CommitSettingGroup(false))
                    {
                        MessageBox.Show(resourceManager.GetString("commitFailed"), caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    lastWriteMoment = System.DateTime.Now.Ticks;
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    if (!CommitSettingGroup(true))
                    {
                        new PCMToolMessage(resourceManager.GetString("releaseFailed") + ". Might be read back?", Category.Debug);
                    }
                }
                catch
                {
                }
            }
            // The caller gets the final results only after the commit or release has finished.
            if (ParameterJobReadyEvent != null) ParameterJobReadyEvent(status, convertedDescriptions);
            return;
        }

        /// <summary>
        /// Passes wrapper status on to the caller with a renumbered row index. For error-type
        /// statuses the index is the caller's row found through readWriteOrderDic at
        /// readParametersCounter; otherwise it is readParametersCounter itself. The counter
        /// advances after every event, so event k (counting from 0) maps to position k.
        /// </summary>
        void ExternalStatusEvent(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount)
        {
            if ((status != ParameterJobStatus.End_Error) && (status != ParameterJobStatus.End_Ok) && (status != ParameterJobStatus.In_Progress))
            {
                if (readWriteOrderDic.ContainsKey(readParametersCounter))
                    ParameterJobStatusEvent(status, description, readWriteOrderDic[readParametersCounter], readAllParameters.Count);
                else
                    ParameterJobStatusEvent(status, description, description.Length - 1, readAllParameters.Count);
            }
            else
                ParameterJobStatusEvent(status, description, readParametersCounter, readAllParameters.Count);
            readParametersCounter++;
        }

        /// <summary>
        /// Reads or writes the setting group parameters one by one, changing the edit setting group when needed,
        /// and merges them with the already received parameters in the original order.
        /// </summary>
        /// <param name="descs"></param>
        /// <returns></returns>
        private List<IEC61850ParameterDescription> ReadSGParameters(PCMParameterDescription[] descs)
        {
            List<IEC61850ParameterDescription> resultList = new List<IEC61850ParameterDescription>();
            List<string> receivedNames = new List<string>();
            int editSG = -1;
            int receivedIndex = 0;
            int parameterSG = -1;
            try
            {
                // The current EditSG is read first, so that the group is switched only when a row
                // needs another one. A failed read is turned into a PCMToolException, which
                // ExternalJobReadyEvent handles as a failed setting-group pass.
                editSG = GetEditSettingGroup();
            }
            catch
            {
                throw new PCMToolException("Getting of Edit SG failed. Most propably editing is reserved!", Category.Warning);
            }

            foreach (PCMParameterDescription desc in descs)
            {
                receivedNames.Add(desc.Name);
            }

            // Rows are rebuilt in caller order. A row whose name the wrapper returned takes the
            // next wrapper result in sequence, so results must come back in the order they were
            // sent. A setting-group row is handled here, and any other row throws. With the empty
            // result from StartReading, every row must therefore be a setting-group row.
            foreach (IEC61850ParameterDescription param in readAllParameters)
            {
                if (receivedNames.Contains(param.Name))
                {
                    // Wrapper results are cast to IEC61850ParameterDescription; a result of any
                    // other type throws, and the whole setting-group pass fails.
                    resultList.Add((IEC61850ParameterDescription)descs[receivedIndex]);
                    receivedIndex++;
                }
                else if (readSGParameters.Contains(param.Name))
                {
                    IEC61850ParameterDescription sgParam = new IEC61850ParameterDescription();
                    // The last character is the group number, and the name without its last five
                    // characters is the attribute sent; for example, "Par_SG_2" gives group 2 and
                    // attribute "Par". EditSG is written only when the group differs from the
                    // current one, and the new group is remembered, so consecutive rows of one
                    // group switch only once.
                    parameterSG = Convert.ToInt32(param.Name.Substring(param.Name.Length - 1));
                    if (parameterSG != editSG)
                    {
                        if (!SetEditSettingGroup(parameterSG))
                        {
                            // A refused EditSG switch aborts the whole pass with the localized
                            // sgSettingFailed text.
                            throw new PCMToolException(resourceManager.GetString("sgSettingFailed"), Category.Warning);
                        }
                        editSG = parameterSG;
                    }
                    sgParam.Name = param.Name.Substring(0, param.Name.Length - 5);
                    try
                    {
                        // A null value means the job is a read; otherwise the row's value is
                        // written.
                        if (param.Value == null)
                        {
                            sgParam.FunctionalConstrait = ConPackUtilities.GetFunctionalConstraint(param.Name, false, iedNavigatorStructureObject);
                            sgParam.Value = ReadParameter(sgParam);
                        }
                        else
                        {
                            sgParam.FunctionalConstrait = ConPackUtilities.GetFunctionalConstraint(param.Name, true, iedNavigatorStructureObject);
                            sgParam.Value = param.Value;
                            // A write that ends in another status throws with the name of that
                            // status as its message, for example "Timeout".
                            if (!WriteParameter(sgParam))
                                throw new Exception(writeJobStatus.ToString());
                        }
                        // Counts the setting-group row toward status numbering, matching its place
                        // after the sent rows in readWriteOrderDic.
                        readParametersCounter++;
                    }
                    catch (Exception ex)
                    {
                        new PCMToolMessage("Reading/Writing of SG parameter " + sgParam.Name + " failed. " + ex.Message, Category.Debug);
                        throw new PCMToolException("Reading/Writing of SG parameter " + sgParam.Name + " failed. " + ex.Message, Category.Warning);
                    }
                    // The full setting-group name is restored, so the caller can match the row to
                    // its own.
                    sgParam.Name = param.Name;
                    resultList.Add(sgParam);
                }
                else
                {
                    throw new PCMToolException("Reading of SG parameters caused an error. Couldn't find wanted parameter from read array.", Category.Warning);
                }
            }
            return resultList;
        }

        /// <summary>
        /// Writes the given group to EditSG as a silent single-attribute job and waits on mre.
        /// Returns true only on End_Ok, and then sets readFlag so that Exit later knows an edit
        /// must be released. The setting-group control handlers stay installed on the wrapper
        /// afterwards.
        /// </summary>
        private bool SetEditSettingGroup(int numberOfSG)
        {
            IEC61850ParameterDescription[] sgParameter = new IEC61850ParameterDescription[1];
            bool signaled = false;
            bool dialup = false;
            try
            {
                dialup = IsParentVLDialup(iedNavigatorStructureObject);
            }
            catch
            {
            }
            sgParameter[0] = new IEC61850ParameterDescription();
            sgParameter[0].Name = GetSGSelectionAttributeName();
            sgParameter[0].Value = numberOfSG;
            sgParameter[0].FunctionalConstrait = ConPackUtilities.GetFunctionalConstraint(GetSGSelectionAttributeName(), true);
            // The control handlers replace whatever pair was installed. Callers that go on to a
            // caller-facing job put their own pair back, as BeginSession and the read-job methods
            // do.
            communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(SGSettingReadyEvent);
            communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(SGSettingEditGroupStatusEvent);
            mre.Reset();
            communicationWrapper.RetryCount = 3;
            communicationWrapper.RetryDelay = 500;
            communicationWrapper.Timeout = 1000;
            if (dialup)
            {
                communicationWrapper.RetryCount = 3;
                communicationWrapper.RetryDelay = 1000;
                communicationWrapper.Timeout = 6000;
            }
            communicationWrapper.StartParameterWriteJob(sgParameter, ParameterJobControl.Silent);
            // WaitOne has no timeout here, so the method returns only after one of the control
            // handlers sets mre.
            signaled = mre.WaitOne();
            if (signaled && jobStatus == ParameterJobStatus.End_Ok)
            {
                new PCMToolMessage(resourceManager.GetString("settingGroupChanged") + ": " + numberOfSG, Category.Debug);
                readFlag = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes ActSG in the same way as SetEditSettingGroup, but leaves readFlag untouched.
        /// </summary>
        private bool WriteActiveSettingGroup(int numberOfSG)
        {
            IEC61850ParameterDescription[] sgParameter = new IEC61850ParameterDescription[1];
            bool signaled = false;
            bool dialup = false;
            try
            {
                dialup = IsParentVLDialup(iedNavigatorStructureObject);
            }
            catch
            {
            }
            sgParameter[0] = new IEC61850ParameterDescription();
            sgParameter[0].Name = GetActiveSGSelectionAttributeName();
            sgParameter[0].Value = numberOfSG;
            sgParameter[0].FunctionalConstrait = ConPackUtilities.GetFunctionalConstraint(GetActiveSGSelectionAttributeName(), true);
            communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(SGSettingReadyEvent);
            communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(SGSettingEditGroupStatusEvent);
            mre.Reset();
            communicationWrapper.RetryCount = 3;
            communicationWrapper.RetryDelay = 500;
            communicationWrapper.Timeout = 1000;
            if (dialup)
            {
                communicationWrapper.RetryCount = 3;
                communicationWrapper.RetryDelay = 1000;
                communicationWrapper.Timeout = 6000;
            }
            communicationWrapper.StartParameterWriteJob(sgParameter, ParameterJobControl.Silent);
            signaled = mre.WaitOne();
            if (signaled && jobStatus == ParameterJobStatus.End_Ok)
            {
                new PCMToolMessage(resourceManager.GetString("settingGroupChanged") + ": " + numberOfSG, Category.Debug);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Waits until no commit is ongoing in the IED and then commits or releases the edited settings.
        /// </summary>
        /// <param name="rejectChanges">true releases the settings without storing them</param>
        /// <returns></returns>
        private bool CommitSettingGroup(bool rejectChanges)
        {
            IEC61850ParameterDescription[] commitParameter = new IEC61850ParameterDescription[1];
            bool signaled = false;
            // Starts as true, so the loop below always reads CnfEdit at least once.
            Nullable<Boolean> commitOngoing = true;
            int retries = 0;
            bool dialup = false;
            try
            {
                dialup = IsParentVLDialup(iedNavigatorStructureObject);
            }
            catch
            {
            }

            // CnfEdit is read repeatedly. The loop goes on while the state is true (ongoing) or
            // null (not readable).
            while (commitOngoing.GetValueOrDefault() || !commitOngoing.HasValue)
            {
                commitParameter[0] = new IEC61850ParameterDescription();
                commitParameter[0].Name = GetCommitSGAttributeName();
                // The read uses the read-side functional constraint (false); the write at the end
                // uses true.
                commitParameter[0].FunctionalConstrait = ConPackUtilities.GetFunctionalConstraint(GetCommitSGAttributeName(), false);
                communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(SGSettingReadyEvent);
                communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(SGSettingEditGroupStatusEvent);
                mre.Reset();
                communicationWrapper.RetryCount = 3;
                communicationWrapper.RetryDelay = 500;
                communicationWrapper.Timeout = 1000;
                if (dialup)
                {
                    communicationWrapper.RetryCount = 3;
                    communicationWrapper.RetryDelay = 1000;
                    communicationWrapper.Timeout = 6000;
                }
                communicationWrapper.StartParameterReadJob(commitParameter, ParameterJobControl.Silent);
                signaled = mre.WaitOne();
                if (signaled && jobStatus == ParameterJobStatus.End_Ok)
                {
                    bool ongoing = true;
                    // Only text that parses as a bool counts. For example, "False" ends the wait
                    // and "True" keeps it going, while an empty or other value makes the state
                    // unknown.
                    if (!string.IsNullOrEmpty(jobDesc[0].Value.ToString()) && bool.TryParse(jobDesc[0].Value.ToString(), out ongoing))
                    {
                        if (!ongoing)
                        {
                            new PCMToolMessage("Commit was not ongoing.", Category.Debug);
                            commitOngoing = false;
                        }
                        else
                        {
                            new PCMToolMessage("Commit was ongoing.", Category.Debug);
                            commitOngoing = true;
                        }
                    }
                    else
                    {
                        new PCMToolMessage("Could not read valid value for commit parameter.", Category.Debug);
                        commitOngoing = null;
                    }
                }
                else
                {
                    new PCMToolMessage("Could not read valid value for commit parameter.", Category.Debug);
                    commitOngoing = null;
                }

                // Up to 6 retries 2 seconds apart, about 12 seconds plus job time, come before the
                // user is asked. After the user has been asked the retry count starts again, so
                // choosing Retry gives another full round.
                if ((commitOngoing.GetValueOrDefault() || !commitOngoing.HasValue) && retries < 6)
                {
                    retries++;
                    System.Threading.Thread.Sleep(2000);
                }
                else
                {
                    retries = 0;
                    if (commitOngoing.GetValueOrDefault() && commitOngoing.HasValue)
                    {
                        // Abort returns false without writing CnfEdit, Ignore goes on to the
                        // write, and Retry keeps polling. Silent mode logs an error and goes on to
                        // the write.
                        if (!SilentMode)
                        {
                            DialogResult answer = MessageBox.Show(resourceManager.GetString("commitWasOngoing"), resourceManager.GetString("storeToMem"), MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Warning);
                            if (answer == DialogResult.Abort)
                                return false;
                            if (answer == DialogResult.Ignore)
                                commitOngoing = false;
                        }
                        else
                        {
                            new PCMToolMessage(resourceManager.GetString("commitWasOngoing") + " " + resourceManager.GetString("committed"), Category.Error);
                            commitOngoing = false;
                        }
                    }
                    else if (!commitOngoing.HasValue)
                    {
                        // The same three choices apply when the state could not be read; silent
                        // mode again logs an error and writes anyway.
                        if (!SilentMode)
                        {
                            DialogResult answer = MessageBox.Show(resourceManager.GetString("couldNotVerifyCommitState"), resourceManager.GetString("storeToMem"), MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Warning);
                            if (answer == DialogResult.Abort)
                                return false;
                            if (answer == DialogResult.Ignore)
                                commitOngoing = false;
                        }
                        else
                        {
                            new PCMToolMessage(resourceManager.GetString("couldNotVerifyCommitState") + " " + resourceManager.GetString("storeToMem"), Category.Error);
                            commitOngoing = false;
                        }
                    }
                }
            }

            commitParameter[0] = new IEC61850ParameterDescription();
            commitParameter[0].Name = GetCommitSGAttributeName();
            if (rejectChanges)
                commitParameter[0].Value = 0;
            else
                commitParameter[0].Value = 1;
            // The write sends CnfEdit 0 when rejectChanges is set and 1 otherwise, through the
            // same wait on mre.
            commitParameter[0].FunctionalConstrait = ConPackUtilities.GetFunctionalConstraint(GetCommitSGAttributeName(), true);
            communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(SGSettingReadyEvent);
            communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(SGSettingEditGroupStatusEvent);
            mre.Reset();
            communicationWrapper.RetryCount = 3;
            communicationWrapper.RetryDelay = 500;
            communicationWrapper.Timeout = 1000;
            if (dialup)
            {
                communicationWrapper.RetryCount = 3;
                communicationWrapper.RetryDelay = 1000;
                communicationWrapper.Timeout = 6000;
            }
            communicationWrapper.StartParameterWriteJob(commitParameter, ParameterJobControl.Silent);
            signaled = mre.WaitOne();
            if (signaled && jobStatus == ParameterJobStatus.End_Ok)
            {
                new PCMToolMessage("Committed parameters", Category.Debug);
                if (rejectChanges)
                    new PCMToolMessage(resourceManager.GetString("releasedSettings"), Category.Information);
                else
                    new PCMToolMessage(resourceManager.GetString("committed"), Category.Information);
                // Both flags are cleared on success and on failure alike, so Exit does not try a
                // failed commit or release again.
                sendFlag = false;
                readFlag = false;
                return true;
            }
            sendFlag = false;
            readFlag = false;
            return false;
        }

        private Nullable<Boolean> IsCommitOngoing()
        {
            IEC61850ParameterDescription[] commitParameter = new IEC61850ParameterDescription[1];
            bool signaled = false;
            Nullable<Boolean> commitOngoing = true;
            bool dialup = false;
            try
            {
                dialup = IsParentVLDialup(iedNavigatorStructureObject);
            }
            catch
            {
            }

            while (commitOngoing.GetValueOrDefault() || !commitOngoing.HasValue)
            {
                commitParameter[0] = new IEC61850ParameterDescription();
                commitParameter[0].Name = GetCommitSGAttributeName();
                commitParameter[0].FunctionalConstrait = ConPackUtilities.GetFunctionalConstraint(GetCommitSGAttributeName(), false);
                communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(SGSettingReadyEvent);
                communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(SGSettingEditGroupStatusEvent);
                mre.Reset();
                communicationWrapper.RetryCount = 3;
                communicationWrapper.RetryDelay = 500;
                communicationWrapper.Timeout = 1000;
                if (dialup)
                {
                    communicationWrapper.RetryCount = 3;
                    communicationWrapper.RetryDelay = 1000;
                    communicationWrapper.Timeout = 6000;
                }
                communicationWrapper.StartParameterReadJob(commitParameter, ParameterJobControl.Silent);
                signaled = mre.WaitOne();
                if (signaled && jobStatus == ParameterJobStatus.End_Ok)
                {
                    bool ongoing = true;
                    if (!string.IsNullOrEmpty(jobDesc[0].Value.ToString()) && bool.TryParse(jobDesc[0].Value.ToString(), out ongoing))
                    {
                        if (!ongoing)
                        {
                            new PCMToolMessage("Commit was not ongoing.", Category.Debug);
                            commitOngoing = false;
                        }
                        else
                        {
                            new PCMToolMessage("Commit was ongoing.", Category.Debug);
                            commitOngoing = true;
                        }
                    }
                    else
                    {
                        new PCMToolMessage("Could not read valid value for commit parameter.", Category.Debug);
                        commitOngoing = null;
                    }
                }
                else
                {
                    new PCMToolMessage("Could not read valid value for commit parameter.", Category.Debug);
                    commitOngoing = null;
                }

                if (commitOngoing.GetValueOrDefault() && commitOngoing.HasValue)
                {
                    if (!SilentMode)
                    {
                        DialogResult answer = MessageBox.Show(resourceManager.GetString("commitWasOngoing"), resourceManager.GetString("commitParameters"), MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Warning);
                        if (answer == DialogResult.Abort)
                            return null;
                        if (answer == DialogResult.Ignore)
                            commitOngoing = false;
                    }
                    else
                        commitOngoing = true;
                }
                else if (!commitOngoing.HasValue)
                {
                    if (!SilentMode)
                    {
                        DialogResult answer = MessageBox.Show(resourceManager.GetString("couldNotVerifyCommitState"), resourceManager.GetString("commitParameters"), MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Warning);
                        if (answer == DialogResult.Abort)
                            return null;
                        if (answer == DialogResult.Ignore)
                            commitOngoing = false;
                    }
                    else
                        commitOngoing = null;
                }
            }
            return commitOngoing;
        }

        /// <summary>
        /// Reads EditSG and returns -1 when the job does not end with End_Ok.
        /// </summary>
        private int GetEditSettingGroup()
        {
            IEC61850ParameterDescription[] sgParameter = new IEC61850ParameterDescription[1];
            bool signaled = false;
            bool dialup = false;
            try
            {
                dialup = IsParentVLDialup(iedNavigatorStructureObject);
            }
            catch
            {
            }
            sgParameter[0] = new IEC61850ParameterDescription();
            sgParameter[0].Name = GetSGSelectionAttributeName();
            sgParameter[0].FunctionalConstrait = ConPackUtilities.GetFunctionalConstraint(GetSGSelectionAttributeName(), false);
            communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(SGSettingReadyEvent);
            communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(SGSettingEditGroupStatusEvent);
            mre.Reset();
            communicationWrapper.RetryCount = 3;
            communicationWrapper.RetryDelay = 500;
            communicationWrapper.Timeout = 1000;
            if (dialup)
            {
                communicationWrapper.RetryCount = 3;
                communicationWrapper.RetryDelay = 1000;
                communicationWrapper.Timeout = 6000;
            }
            communicationWrapper.StartParameterReadJob(sgParameter, ParameterJobControl.Silent);
            signaled = mre.WaitOne();
            if (signaled && jobStatus == ParameterJobStatus.End_Ok)
            {
                new PCMToolMessage("Read the current edit SG. It was " + jobDesc[0].Value.ToString(), Category.Debug);
                // Convert.ToInt32 is applied to the returned value. A value it cannot convert
                // throws to the caller instead of returning -1.
                return Convert.ToInt32(jobDesc[0].Value);
            }
            return -1;
        }

        /// <summary>
        /// Reads ActSG. It returns -1 both when the job fails and when the value is not an integer,
        /// so for every caller -1 means that no usable answer came back.
        /// </summary>
        private int ReadActiveSettingGroup()
        {
            IEC61850ParameterDescription[] sgParameter = new IEC61850ParameterDescription[1];
            bool signaled = false;
            bool dialup = false;
            try
            {
                dialup = IsParentVLDialup(iedNavigatorStructureObject);
            }
            catch
            {
            }
            sgParameter[0] = new IEC61850ParameterDescription();
            sgParameter[0].Name = GetActiveSGSelectionAttributeName();
            sgParameter[0].FunctionalConstrait = ConPackUtilities.GetFunctionalConstraint(GetActiveSGSelectionAttributeName(), false);
            communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(SGSettingReadyEvent);
            communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(SGSettingEditGroupStatusEvent);
            mre.Reset();
            communicationWrapper.RetryCount = 3;
            communicationWrapper.RetryDelay = 500;
            communicationWrapper.Timeout = 1000;
            if (dialup)
            {
                communicationWrapper.RetryCount = 3;
                communicationWrapper.RetryDelay = 1000;
                communicationWrapper.Timeout = 6000;
            }
            communicationWrapper.StartParameterReadJob(sgParameter, ParameterJobControl.Silent);
            signaled = mre.WaitOne();
            if (signaled && jobStatus == ParameterJobStatus.End_Ok)
            {
                new PCMToolMessage("Read the current active SG. It was " + jobDesc[0].Value.ToString(), Category.Debug);
                int activeSG = -1;
                if (int.TryParse(jobDesc[0].Value.ToString(), out activeSG))
                    return activeSG;
                new PCMToolMessage("Reading active SG failed. Got something else that int from IED.", Category.Debug);
                return -1;
            }
            return -1;
        }

        private int ReadNumberOfSettingGroups()
        {
            IEC61850ParameterDescription[] sgParameter = new IEC61850ParameterDescription[1];
            bool signaled = false;
            bool dialup = false;
            try
            {
                dialup = IsParentVLDialup(iedNavigatorStructureObject);
            }
            catch
            {
            }
            sgParameter[0] = new IEC61850ParameterDescription();
            sgParameter[0].Name = GetNumberOfSGAttributeName();
            sgParameter[0].FunctionalConstrait = ConPackUtilities.GetFunctionalConstraint(GetNumberOfSGAttributeName(), false);
            communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(SGSettingReadyEvent);
            communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(SGSettingEditGroupStatusEvent);
            mre.Reset();
            communicationWrapper.RetryCount = 3;
            communicationWrapper.RetryDelay = 500;
            communicationWrapper.Timeout = 1000;
            if (dialup)
            {
                communicationWrapper.RetryCount = 3;
                communicationWrapper.RetryDelay = 1000;
                communicationWrapper.Timeout = 6000;
            }
            communicationWrapper.StartParameterReadJob(sgParameter, ParameterJobControl.Silent);
            signaled = mre.WaitOne();
            if (signaled && jobStatus == ParameterJobStatus.End_Ok)
            {
                new PCMToolMessage("Read the current active SG. It was " + jobDesc[0].Value.ToString(), Category.Debug);
                int numberOfSG = -1;
                if (int.TryParse(jobDesc[0].Value.ToString(), out numberOfSG))
                    return numberOfSG;
                new PCMToolMessage(resourceManager.GetString("SGSelectFailed") + " Got something else that int from IED.", Category.Debug);
                return -1;
            }
            return -1;
        }

        /// <summary>
        /// This throws only on AccessControlFailed. Other failures return false, and
        /// ReadSGParameters then fails the setting-group pass.
        /// </summary>
        private bool WriteParameter(IEC61850ParameterDescription desc)
        {
            IEC61850ParameterDescription[] writeParameters = new IEC61850ParameterDescription[] { desc };
            bool signaled = false;
            bool dialup = false;
            try
            {
                dialup = IsParentVLDialup(iedNavigatorStructureObject);
            }
            catch
            {
            }
            // Installs the write pair, so the result arrives in writeJobStatus through writeMre.
            communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(SGParameterWriteReadyEvent);
            communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(SGParameterWriteStatusEvent);
            writeMre.Reset();
            communicationWrapper.RetryCount = 3;
            communicationWrapper.RetryDelay = 500;
            communicationWrapper.Timeout = 1000;
            if (dialup)
            {
                communicationWrapper.RetryCount = 3;
                communicationWrapper.RetryDelay = 1000;
                communicationWrapper.Timeout = 6000;
            }
            communicationWrapper.StartParameterWriteJob(writeParameters, ParameterJobControl.Read_Write);
            signaled = writeMre.WaitOne();
            if (!signaled)
                return false;

            // End_Ok logs the written value with the IED caption and returns true. Any status
            // other than End_Ok or AccessControlFailed returns false.
            switch (writeJobStatus)
            {
                case ParameterJobStatus.End_Ok:
                    string iedName = iedNavigatorStructureObject.Caption;
                    new PCMToolMessage("Parameter " + desc.Name + " with value: " + desc.Value + " was written to " + iedName, Category.Debug);
                    break;
                case ParameterJobStatus.AccessControlFailed:
                    throw new Exception(resourceManager.GetString("CommunicationError"));
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reads one attribute through the read pair. It returns the value on End_Ok, throws on
        /// AccessControlFailed, and returns null for any other final status, which ReadSGParameters
        /// then stores as the row's value.
        /// </summary>
        private object ReadParameter(IEC61850ParameterDescription desc)
        {
            IEC61850ParameterDescription[] readParameters = new IEC61850ParameterDescription[] { desc };
            bool signaled = false;
            bool dialup = false;
            try
            {
                dialup = IsParentVLDialup(iedNavigatorStructureObject);
            }
            catch
            {
            }
            communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(SGParameterReadReadyEvent);
            communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(SGParameterReadStatusEvent);
            readMre.Reset();
            communicationWrapper.RetryCount = 3;
            communicationWrapper.RetryDelay = 500;
            communicationWrapper.Timeout = 1000;
            if (dialup)
            {
                communicationWrapper.RetryCount = 3;
                communicationWrapper.RetryDelay = 1000;
                communicationWrapper.Timeout = 6000;
            }
            communicationWrapper.StartParameterReadJob(readParameters, ParameterJobControl.Read_Write);
            signaled = readMre.WaitOne();
            if (signaled)
            {
                switch (readJobStatus)
                {
                    case ParameterJobStatus.End_Ok:
                        return readJobDesc[0].Value;
                    case ParameterJobStatus.AccessControlFailed:
                        throw new Exception(resourceManager.GetString("CommunicationError"));
                    default:
                        break;
                }
            }
            return null;
        }

        public PCMVerbCollection GetVerbs(IPCMNavigatorStructureObject nso)
        {
            // The first caller fixes the IED object. Later calls with a different nso keep the IED
            // already held.
            if (iedNavigatorStructureObject == null)
                iedNavigatorStructureObject = GetParentIEDNso(nso);
            kernel = iedNavigatorStructureObject.Kernel;
            // The ParameterDataServer tool is fetched each time the menu is built, and both menu
            // handlers use it to read and save the project's ActSG parameter.
            iParameterDataServer = (IParameterDataServer)kernel.GetServiceTool("ParameterDataServer");
            PCMVerb rootVerb = new PCMVerb(resourceManager.GetString("settingGroup"));
            rootVerb.Popup += new PCMVerbEventHandler(RootVerb_Popup);
            // Builds one entry per group, from 1 to SettingGroupsInUse(), each labelled with the
            // localized group text, a space and the number.
            for (int i = 1; i <= SettingGroupsInUse(); i++)
            {
                PCMVerb settingGroupVerb = new PCMVerb(resourceManager.GetString("settingGroup") + " " + i);
                settingGroupVerb.Click += new PCMVerbEventHandler(SettingGroupVerb_Click);
                rootVerb.PCMVerbs.Add(settingGroupVerb);
            }
            PCMVerbCollection verbs = new PCMVerbCollection();
            verbs.Add(rootVerb);
            return verbs;
        }
        private string GetSGSelectionAttributeName()
        {
            return "LD0.LLN0.SGCB.EditSG";
        }
        private string GetActiveSGSelectionAttributeName()
        {
            return "LD0.LLN0.SGCB.ActSG";
        }
        private string GetNumberOfSGAttributeName()
        {
            return "LD0.LLN0.SGCB.NumOfSG";
        }
        private string GetCommitSGAttributeName()
        {
            return "LD0.LLN0.SGCB.CnfEdit";
        }

        /// <summary>
        /// After confirmation, writes the chosen group to ActSG on the device, checks the result by
        /// reading ActSG back, and stores the outcome in the project parameter and in
        /// IEDSelectedSG. If the device does not answer, the user may store the choice in the
        /// project only.
        /// </summary>
        private void SettingGroupVerb_Click(Object selectedSg, PCMVerbEventArgs e)
        {
            bool activeGroupChanged = false;
            bool success = false;
            PCMVerb sg = (PCMVerb)selectedSg;
            string paramName = this.GetActiveSGSelectionAttributeName();

            string confirmChangeStr = resourceManager.GetString("changeSettingGroup");
            string iedActiveSGStr = "";
            IEditedParameter param = null;
            object selectedSgFromPopup = null;

            // The user confirms first; No ends the handler without touching the project or the
            // device.
            DialogResult result = MessageBox.Show(confirmChangeStr, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result == DialogResult.Yes)
            {
                // This is the project's edited ActSG parameter for the clicked object; null means
                // the object has no such parameter configured.
                param = iParameterDataServer.GetEditedParameter(e.Nso, paramName, true);
                if (param == null)
                {
                    string parameterNotPresentString = resourceManager.GetString("deviceNotConfigured");
                    MessageBox.Show(parameterNotPresentString, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    string temp = "";
                    // The group number is the last character of the label before any "[". A label
                    // ending in "3 [x]" gives "3", and one ending in "4" gives "4".
                    if(sg.Text.IndexOf("[") > -1)
                    {
                        temp = sg.Text.Substring(0, sg.Text.IndexOf("[")).Trim();
                    }
                    else
                        temp = sg.Text;

                    selectedSgFromPopup = temp.Substring(temp.Length - 1);
                    Nullable<Boolean> isDeviceOnline;
                    try
                    {
                        CommunicationHelper communication = new CommunicationHelper();
                        isDeviceOnline = communication.IsDeviceOnline(e.Nso);
                        // Only a definite true counts as online. A null result, or a check that
                        // throws, leads to the offline branch.
                        if (isDeviceOnline.GetValueOrDefault() && isDeviceOnline.HasValue)
                            activeGroupChanged = false;
                        else
                            activeGroupChanged = true;
                    }
                    catch
                    {
                        activeGroupChanged = true;
                    }

                    // In the offline branch nothing is sent. If the user agrees, the edited ActSG
                    // parameter is saved and SettingGroupChanged is raised, so the project holds
                    // the choice until the device is read again.
                    if (activeGroupChanged)
                    {
                        string warningStr = resourceManager.GetString("deviceWasOfflineContinue");
                        DialogResult r = MessageBox.Show(warningStr, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                        if (r == DialogResult.No)
                            return;
                        string iedName = iedNavigatorStructureObject.Caption;
                        warningStr = resourceManager.GetString("settingGroupChanged") + "\n" + resourceManager.GetString("recommendReRead") + " [" + iedName + "].";
                        MessageBox.Show(warningStr, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        param.SetValue(selectedSgFromPopup.ToString());
                        param.Save();
                        OnSettingGroupChanged(EventArgs.Empty);
                        return;
                    }
                    else
                    {
                        // If BeginSession throws, the change is abandoned.
                        try
                        {
                            this.BeginSession(this.iedNavigatorStructureObject);
                        }
                        catch
                        {
                            return;
                        }
                    }
                    // The group is already active on the device. The project is synced,
                    // IEDSelectedSG is updated only if its table and property already exist, and
                    // the edit opened by BeginSession is committed before the session ends.
                    iedActiveSGStr = ReadActiveSettingGroup().ToString();
                    if (iedActiveSGStr == selectedSgFromPopup.ToString())
                    {
                        string iedName = iedNavigatorStructureObject.Caption;
                        string message = resourceManager.GetString("selectedSGAlreadyInIED") + " [" + iedName + "].";
                        param.SetValue(iedActiveSGStr);
                        param.Save();
                        OnSettingGroupChanged(EventArgs.Empty);
                        string tableName = "PD_IEDValue";
                        if (e.Nso.Dso.HasPropertyTable(tableName))
                        {
                            if (e.Nso.Dso.HasProperty("IEDSelectedSG", tableName))
                                e.Nso.Dso.SetPropertyValue("IEDSelectedSG", tableName, selectedSgFromPopup.ToString());
                        }
                        CommitSettingGroup(false);
                        this.EndSession();
                        MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        try
                        {
                            // setting active group overrides setting edit group.
                            // setting only edit group is of course possible.
                            success = SetEditSettingGroup(1);
                            // If EditSG cannot be set to 1, the change stops before ActSG is
                            // written.
                            if (success)
                            {
                                new PCMToolMessage("Setting the editSG succeeded when changing active group.", Category.Debug);
                            }
                            else
                            {
                                new PCMToolMessage(resourceManager.GetString("sgSettingFailed"), Category.Warning);
                                string iedName = iedNavigatorStructureObject.Caption;
                                string message = resourceManager.GetString("sgChangeFailed") + "\n" + resourceManager.GetString("editSGReserved") + " [" + iedName + "].";
                                MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                
                                return;
                            }

                            // Failures here, exceptions included, are only logged; the read-back
                            // below decides the outcome.
                            success = WriteActiveSettingGroup(Convert.ToInt32(selectedSgFromPopup.ToString()));
                            if (!success)
                            {
                                new PCMToolMessage(resourceManager.GetString("SGSelectFailed"), Category.Warning);
                            }
                        }
                        catch
                        {
                        }
                        // The result is checked by reading ActSG again, not by trusting the write.
                        // On a mismatch the project stores what the relay reports, unless the
                        // read fails (-1).
                        int iedActiveSG = ReadActiveSettingGroup();
                        if (iedActiveSG == Convert.ToInt32(selectedSgFromPopup.ToString()))
                        {
                            string iedName = GetParentIEDNso(e.Nso).Caption;
                            string message = resourceManager.GetString("settingGroupChanged") + "\n" + resourceManager.GetString("recommendReRead") + " [" + iedName + "].";
                            MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            param.SetValue(selectedSgFromPopup.ToString());
                            param.Save();
                            string tableName = "PD_IEDValue";
                            if (e.Nso.Dso.HasPropertyTable(tableName))
                            {
                                if (e.Nso.Dso.HasProperty("IEDSelectedSG", tableName))
                                    e.Nso.Dso.SetPropertyValue("IEDSelectedSG", tableName, selectedSgFromPopup.ToString());
                            }
                            
                            OnSettingGroupChanged(EventArgs.Empty);

                            success = true;
                        }
                        else
                        {
                            new PCMToolMessage(resourceManager.GetString("sgChangeFailed"), Category.Warning);
                            success = false;
                            if (iedActiveSG != -1)
                            {
                                param.SetValue(iedActiveSG.ToString());
                                param.Save();
                                string tableName = "PD_IEDValue";
                                if (e.Nso.Dso.HasPropertyTable(tableName))
                                {
                                    if (e.Nso.Dso.HasProperty("IEDSelectedSG", tableName))
                                        e.Nso.Dso.SetPropertyValue("IEDSelectedSG", tableName, iedActiveSG.ToString());
                                }
                            }
                        }
                        // The commit runs only after a change that has been checked by the
                        // read-back.
                        if (success)
                        {
                            if (CommitSettingGroup(false))
                            {
                                new PCMToolMessage("Committing succeeded when changing active group.", Category.Debug);
                            }
                            else
                            {
                                new PCMToolMessage(resourceManager.GetString("commitFailedInSGChange"), Category.Warning);
                            }
                        }
                        try
                        {
                            this.EndSession();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears all ticks and then ticks the entry whose label equals the group text plus the
        /// project's edited ActSG value. This happens only when the IED is set up for communication
        /// with an IP address. A missing parameter gives an empty value, so no entry matches.
        /// </summary>
        private void RootVerb_Popup(Object sender, PCMVerbEventArgs e)
        {
            string paramName = null;
            foreach (PCMVerb verb in ((PCMVerb)sender).PCMVerbs)
            {
                verb.Checked = false;
            }
            bool correctObject = this.IsObjectRDForCommunication();
            if (correctObject)
            {

                paramName = this.GetActiveSGSelectionAttributeName();
                IEditedParameter param = this.iParameterDataServer.GetEditedParameter(this.iedNavigatorStructureObject, paramName, true);
                object value = null;
                if (param != null)
                    value = param.GetValue();
                string activeSettingGroup = resourceManager.GetString("settingGroup") + " " + Convert.ToString(value);

                foreach (PCMVerb verb in ((PCMVerb)sender).PCMVerbs)
                {
                    if (verb.Text.Equals(activeSettingGroup))
                        verb.Checked = true;
                    else
                        verb.Checked = false;
                }
            }
        }

        /// <summary>
        /// Converts the given ActSG text with Convert.ToInt32 and compares it with
        /// GetActiveSettingGroup(null). A value that is not a number throws, and
        /// ExternalJobReadyEvent logs that as a failed ActSG read.
        /// </summary>
        private bool IsSettingGroupChanged(string paramName, string paramValue)
        {
            if (GetActiveSettingGroup(null) != Convert.ToInt32(paramValue))
                return true;

            return false;
        }

        /// <summary>
        /// Finishes any open edit. With pending writes (sendFlag) it asks whether to store them and
        /// then commits or releases; with only an EditSG reservation (readFlag) it releases. Each
        /// branch opens its own session and ends it afterwards, and clears the flags at the end.
        /// </summary>
        public void Exit()
        {
            string askUser = resourceManager.GetString("storeToMem");
            Exception failure = null;
            if (sendFlag)
            {
                try
                {
                    DialogResult YesNoResult;
                    // Silent mode answers Yes, so the edits are stored.
                    if (!SilentMode)
                        YesNoResult = MessageBox.Show(askUser, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    else
                        YesNoResult = DialogResult.Yes;
                    try
                    {
                        this.BeginSession(this.iedNavigatorStructureObject);
                    }
                    catch
                    {
                        string storeFailedStr = resourceManager.GetString("storeFailed");

                        if (!SilentMode)
                            MessageBox.Show(storeFailedStr, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        else
                            throw (new Exception(storeFailedStr));
                    }
                    // EditSG is written again before CnfEdit. If that write throws, the failure is
                    // only logged and the commit or release still runs.
                    if (YesNoResult == DialogResult.Yes)
                    {
                        try
                        {
                            SetEditSettingGroup(1);
                        }
                        catch
                        {
                            new PCMToolMessage("Could not reserve setting rights when committing.", Category.Debug);
                            new PCMToolMessage(resourceManager.GetString("editSGReserved"), Category.Information, "", iedNavigatorStructureObject.Caption);
                        }

                        // A failed store shows an error box, or in silent mode throws; the throw
                        // is caught below and kept for the end of the method.
                        if (!CommitSettingGroup(false))
                        {
                            string storeFailedStr = resourceManager.GetString("storeFailed");

                            if (!SilentMode)
                                MessageBox.Show(storeFailedStr, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            else
                                throw (new Exception(storeFailedStr));
                        }
                    }
                    else
                    {
                        try
                        {
                            SetEditSettingGroup(1);
                        }
                        catch
                        {
                            new PCMToolMessage("Could not reserve setting rights when rejecting changes.", Category.Debug);
                            new PCMToolMessage(resourceManager.GetString("editSGReserved"), Category.Information, "", iedNavigatorStructureObject.Caption);
                        }
                        if (!CommitSettingGroup(true))
                        {
                            string storeFailedStr = resourceManager.GetString("storeFailed");

                            if (!SilentMode)
                                MessageBox.Show(storeFailedStr, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            else
                                throw (new Exception(storeFailedStr));
                        }
                    }
                    try
                    {
                        this.EndSession();
                    }
                    catch
                    {
                    }

                }
                catch (Exception e)
                {
                    // On any failure the session is ended and the exception is kept; it is
                    // rethrown at the end only in silent mode.
                    this.EndSession();
                    failure = e;
                }
                // The flags are cleared even after a failure, so a second Exit call does nothing.
                sendFlag = false;
                readFlag = false;
            }
            else if (readFlag)
            {
                try
                {
                    // Without pending writes, only the EditSG reservation left by an earlier
                    // EditSG write is released, in a session of its own.
                    this.BeginSession(this.iedNavigatorStructureObject);
                }
                catch
                {
                    string storeFailedStr = resourceManager.GetString("releaseFailed");

                    if (!SilentMode)
                        MessageBox.Show(storeFailedStr, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    else
                        throw (new Exception(storeFailedStr));
                }
                try
                {
                    try
                    {
                        SetEditSettingGroup(1);
                    }
                    catch
                    {
                        // An EditSG write that throws clears readFlag, and that suppresses the
                        // release-failure report below.
                        readFlag = false;
                        new PCMToolMessage("Could not reserve setting rights when rejecting changes.", Category.Debug);
                        new PCMToolMessage(resourceManager.GetString("editSGReserved"), Category.Information, "", iedNavigatorStructureObject.Caption);
                    }
                    if (!CommitSettingGroup(true) && readFlag)
                    {
                        string storeFailedStr = resourceManager.GetString("releaseFailed");

                        if (!SilentMode)
                            MessageBox.Show(storeFailedStr, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        else
                            throw (new Exception(storeFailedStr));
                    }
                }
                catch (Exception e)
                {
                    failure = e;
                }
                try
                {
                    this.EndSession();
                }
                catch
                {
                }
                readFlag = false;
            }
            // A failed store or release in silent mode reaches the caller after the session ended.
            if (failure != null && SilentMode)
                throw failure;
        }

        /// <summary>
        /// Returns the active group by trying three sources in turn: the IEDSelectedSG value stored
        /// on the IED object, the device's ActSG when the device answers a ping, and the edited
        /// ActSG parameter in the project. Returns -1 when none of them yields an integer. nso is
        /// used only when no IED is held yet.
        /// </summary>
        public int GetActiveSettingGroup(IPCMNavigatorStructureObject nso)
        {
            string value = "";
            //check first if DataServeris not online
            string tableName = "PD_IEDValue";
            if (iedNavigatorStructureObject == null)
                iedNavigatorStructureObject = GetParentIEDNso(nso);
            if (iedNavigatorStructureObject.Dso.HasPropertyTable(tableName))
            {
                if (iedNavigatorStructureObject.Dso.HasProperty("IEDSelectedSG", tableName))
                {
                    value = iedNavigatorStructureObject.Dso.GetPropertyValue("IEDSelectedSG", tableName).ToString();
                }
            }

            // A stored value that parses as an int is returned without contacting the device. Once
            // ExternalJobReadyEvent or the menu handler has stored a value, later calls do not
            // query the device.
            if (!string.IsNullOrEmpty(value))
            {
                try
                {
                    return int.Parse(value);
                }
                catch
                {
                }
            }

            string paramName = null;
            try
            {
                paramName = this.GetActiveSGSelectionAttributeName();
            }
            catch
            {
            }

            string iedActiveSGStr = "";
            // The device is queried only when the IED is set up for communication with an IP
            // address and the last lookup did not mark it offline.
            if (IsObjectRDForCommunication())
            {
                bool success = false;
                if (isOnline)
                {
                    try
                    {
                        // Tests reachability with up to two pings, 1500 ms timeout each, to the
                        // wrapper's selected address, or to the IED's IP property when that
                        // address is empty.
                        Ping pingSender = new Ping();
                        string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                        byte[] buffer = Encoding.ASCII.GetBytes(data);
                        string ipaddress = "";
                        try
                        {
                            if(communicationWrapper == null)
                            {
                                communicationWrapper = new PCMCommunicationWrapper();
                            }
                        }
                        catch
                        {
                        }
                        try
                        {
                            ipaddress = communicationWrapper.GetSelectedIPAddress(iedNavigatorStructureObject);
                        }
                        catch
                        {
                            new PCMToolMessage("Getting active IP address from communication wrapper failed.", Category.Debug);
                        }
                        if (string.IsNullOrEmpty(ipaddress))
                        {
                            if (iedNavigatorStructureObject.Dso.HasProperty("IP"))
                                ipaddress = (string)iedNavigatorStructureObject.Dso.GetPropertyValue("IP");
                        }
                        if (!string.IsNullOrEmpty(ipaddress))
                        {
                            for (int i = 0; i < 2; i++)
                            {
                                PingReply reply = pingSender.Send(ipaddress, 1500, buffer);
                                if (reply.Status == IPStatus.Success)
                                {
                                    success = true;
                                    break;
                                }
                            }
                            if (!success)
                                new PCMToolMessage("No physical connection or wrong address.", Category.Debug);
                        }
                        else
                        {
                            new PCMToolMessage("Can't find IP address.", Category.Debug);
                            success = false;
                        }
                        pingSender.Dispose();
                    }
                    catch(Exception e)
                    {
                        new PCMToolMessage("Pinging the device failed. " + e.Message, Category.Debug);
                        success = false;
                    }
                }
                try
                {
                    if (success)
                    {
                        // The flag makes BeginSession skip its EditSG write during this lookup.
                        activeSGQueryOnGoing = true;
                        this.BeginSession(this.iedNavigatorStructureObject);
                        if (isOnline)
                        {
                            success = true;
                        }
                        else
                        {
                            if (communicationWrapper != null)
                                communicationWrapper.EndSession();
                            success = false;
                            new PCMToolMessage("BeginSession failed when getting active setting group. Most propably wrong IED name.", Category.Debug);
                        }
                    }
                }
                catch (Exception e)
                {
                    if (communicationWrapper != null)
                        communicationWrapper.EndSession();
                    new PCMToolMessage("BeginSession failed when getting active setting group. " + e.Message, Category.Debug);
                    success = false;
                }
                activeSGQueryOnGoing = false;

                // A session that opened without an exception is used for one ActSG read and then
                // ended.
                if (success)
                {
                    iedActiveSGStr = ReadActiveSettingGroup().ToString();
                    if (communicationWrapper != null)
                        communicationWrapper.EndSession();
                }
            }

            try
            {
                // A result of -1 from ReadActiveSettingGroup, or no read at all, marks the device
                // offline for later calls.
                if (!string.IsNullOrEmpty(iedActiveSGStr) && iedActiveSGStr != "-1")
                {
                    this.isOnline = true;
                    return Convert.ToInt32(iedActiveSGStr);
                }
                else
                {
                    this.isOnline = false;
                }
            }
            catch
            {
            }
            // As a fallback, the project's edited ActSG parameter comes from the
            // ParameterDataServer tool. This step also refreshes iParameterDataServer, which the
            // menu handlers use.
            kernel = iedNavigatorStructureObject.Kernel;
            IPCMTool dataServerTool = null;
            try
            {
                dataServerTool = kernel.GetServiceTool("ParameterDataServer");
            }
            catch
            {
            }
            if (dataServerTool != null)
                iParameterDataServer = (IParameterDataServer)dataServerTool;
            else
            {
                String message = resourceManager.GetString("dataServerLoadfailure");

                new PCMToolMessage(message, Category.Warning);
            }

            IEditedParameter param = null;
            try
            {
                param = this.iParameterDataServer.GetEditedParameter(this.iedNavigatorStructureObject, paramName, true);
            }
            catch
            {
            }
            int result = -1;
            try
            {
                // A missing parameter, a null value or a non-numeric value each give -1.
                if (param == null)
                    return -1;
            }
            catch
            {
            }
            try
            {
                if (param.GetValue() == null)
                    return -1;
            }
            catch
            {
            }
            try
            {
                result = Convert.ToInt32(param.GetValue());
            }
            catch
            {
                return -1;
            }

            return result;

        }
        /// <summary>
        /// Gets parent IED if the nso is some lower object.
        /// Input nso might be also the top most IED object (TIGER Objects implemenation)
        /// or IEC61850Object (CP_IEC61850_1_0 implementation)
        /// </summary>
        /// <param name="selectedNso"></param>
        /// <returns></returns>
        private static IPCMNavigatorStructureObject GetParentIEDNso(IPCMNavigatorStructureObject selectedNso)
        {
            IPCMNavigatorStructureObject iedNso = selectedNso;
            try
            {
                // Climbs parent objects until it reaches a ConnectivityDevice or an
                // IEC61850Object. Running out of parents or reaching a CentralizedFolder gives
                // null, and so does any exception, for example from a null selectedNso.
                while (iedNso.Dso.DataStructureObjectType != DataStructureObjectType.ConnectivityDevice &&
                    iedNso.Dso.DataStructureObjectType != DataStructureObjectType.IEC61850Object)
                {
                    iedNso = iedNso.GetParent();
                    if (iedNso == null || iedNso.Dso.DataStructureObjectType == DataStructureObjectType.CentralizedFolder)
                    {
                        iedNso = null;
                        break;
                    }
                }
            }
            catch
            {
                iedNso = null;
            }

            return iedNso;
        }

        /// <summary>
        /// Climbs to the nearest IED object in the same way. Returns true only when that object has
        /// a ConnectionType property equal to Connection.Dialup; every other case, lookup errors
        /// included, gives false.
        /// </summary>
        private bool IsParentVLDialup(IPCMNavigatorStructureObject selectedNso)
        {
            IPCMNavigatorStructureObject iedNso = selectedNso;
            try
            {
                while (iedNso.Dso.DataStructureObjectType != DataStructureObjectType.IED)
                {
                    iedNso = iedNso.GetParent();
                    if (iedNso == null || iedNso.Dso.DataStructureObjectType == DataStructureObjectType.CentralizedFolder)
                    {
                        iedNso = null;
                        break;
                    }
                }
            }
            catch
            {
                iedNso = null;
            }

            if (iedNso != null && iedNso.Dso != null)
            {
                if (iedNso.Dso.DataStructureObjectType == DataStructureObjectType.IED && iedNso.Dso.HasProperty("ConnectionType"))
                {
                    if ((Connection)iedNso.Dso.GetPropertyValue("ConnectionType") == Connection.Dialup)
                        return true;
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// Calls GetNsosWithSettingGroups by reflection on the IED's object type, passing nso, and
        /// replaces settingGroupHash with the returned map, which may be null. Any failure,
        /// including a result of another type, posts an error and returns false. With no IED held,
        /// it returns true and changes nothing.
        /// </summary>
        private bool GetActiveGroupParameters(IPCMNavigatorStructureObject nso)
        {
            try
            {
                if (iedNavigatorStructureObject != null)
                {
                    Type type = iedNavigatorStructureObject.PCMObjectType.GetType();
                    if (type != null)
                    {
                        settingGroupHash = (Dictionary<Guid, Dictionary<Guid, bool>>)type.InvokeMember(
                            "GetNsosWithSettingGroups",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            iedNavigatorStructureObject.PCMObjectType,
                            new object[] { nso });
                    }
                }
            }
            catch (Exception e)
            {
                new PCMToolMessage(resourceManager.GetString("activeSGFromIEDFailed") + " " + e.Message, Category.Error);
                return false;
            }

            return true;
        }

        private string GetConPackRootDirectory(IPCMNavigatorStructureObject nso)
        {
            // Get soon to be connection pack directory:
            string currentDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetAssembly(nso.PCMObjectType.GetType()).Location);

            // verify directory with DLL name (PCM dll's are copied to CP directory) and go back one directory
            if (String.Compare(System.IO.Directory.GetParent(currentDir).Name,"PCMFrame",true) == 0)
                currentDir = System.IO.Directory.GetParent(currentDir).Parent.FullName;
            
            return currentDir;
        }

        /// <summary>
        /// Returns true only when three conditions hold: the IED object lists the Communication
        /// structure type, the navigator's Communication structure contains it, and it has a
        /// non-empty IP property. Any exception, including the one when no Communication structure
        /// is found, gives false.
        /// </summary>
        private bool IsObjectRDForCommunication()
        {
            IPCMNavigatorStructure[] nss = this.iedNavigatorStructureObject.Kernel.Navigator.GetStructures();
            IPCMNavigatorStructure networkStructure = null;
            bool isRDForCommunication = false;
            foreach (IPCMNavigatorStructure ns in nss)
            {
                if (ns.StructureType.Equals(DataStructureType.Communication))
                {
                    networkStructure = ns;
                    break;
                }
            }
            try
            {
                if (((DataStructureObject)this.iedNavigatorStructureObject.Dso).DataStructureTypeCollection.Contains(DataStructureType.Communication))
                {
                    if (networkStructure.GetObject(this.iedNavigatorStructureObject.Dso) != null)
                        isRDForCommunication = true;
                }
                else
                    isRDForCommunication = false;
            }
            catch
            {
                isRDForCommunication = false;
            }
            if (isRDForCommunication)
            {
                //check IP property before continue
                try
                {
                    if (this.iedNavigatorStructureObject.Dso.HasProperty("IP"))
                    {
                        string ip = (string)this.iedNavigatorStructureObject.Dso.GetPropertyValue("IP");
                        if (!string.IsNullOrEmpty(ip))
                            return true;
                    }
                }
                catch
                { 
                }
            }
            return false;
        }

        /// <summary>
        /// Method that will cleanup open resources (and hopfully the ones unfreed in some error situations too).
        /// </summary>
        public void Dispose()
        {
            this.communicationWrapper = null;
            this.iedNavigatorStructureObject = null;
            this.iParameterDataServer = null;
            this.kernel = null;
            this.settingGroupHash = null;
        }

        /// <summary>
        /// If not using dispatcher but rather simultales ORing with nso, set false
        /// if neighter set nothing or true
        /// </summary>
        /// <param name="nso"></param>
        /// <returns></returns>
        public bool HasSettingGroups(IPCMNavigatorStructureObject nso)
        {
            if (iedNavigatorStructureObject == null)
                iedNavigatorStructureObject = GetParentIEDNso(nso);
            // try to see if the same file location GUID has been used and if it has been found->return corresponding bool value specifying if changed or not
            if (settingGroupHash != null && settingGroupHash.ContainsKey(iedNavigatorStructureObject.GuidValue) && settingGroupHash[iedNavigatorStructureObject.GuidValue].ContainsKey(nso.GuidValue) && settingGroupHash[iedNavigatorStructureObject.GuidValue][nso.GuidValue])
            {
                return true;
            }
            else
            {
                // A miss, or a cached false, refreshes the whole map from the IED object before
                // the second lookup. The answer is true only for an entry that is present and set
                // to true.
                if (GetActiveGroupParameters(nso))
                {

                    if (settingGroupHash == null) // Do this always when sending IED object. Never when other objets.
                    {
                        new PCMToolMessage("GetActiveSettingGroupParameters returned null from IED object.", Category.Debug, "", nso.Caption);
                    }

                }
                // if after getting current SGs from IED object, it still doesn't have the specified key, then return false
                if (settingGroupHash != null && settingGroupHash.ContainsKey(iedNavigatorStructureObject.GuidValue) && settingGroupHash[iedNavigatorStructureObject.GuidValue].ContainsKey(nso.GuidValue) && settingGroupHash[iedNavigatorStructureObject.GuidValue][nso.GuidValue])
                    return true;
                else
                    return false;
            }


        }

        /// <summary>
        /// Raised when the active group turns out to differ or has been set: by
        /// ExternalJobReadyEvent when a returned ActSG differs from the known one, and by the menu
        /// handler after it stores a choice.
        /// </summary>
        public event SettingGroupSelectionEventHandler SettingGroupChanged;

        protected virtual void OnSettingGroupChanged(EventArgs e)
        {
            if (SettingGroupChanged != null)
            {
                SettingGroupChanged();
            }
        }

        /// <summary>
        /// Fixed at 4 whatever the device reports; GetVerbs builds this many menu entries.
        /// </summary>
        public int SettingGroupsInUse()
        {
            int numOfSg = 4;
            return numOfSg;
        }

        #endregion IPCMParameterDispatcher_v11 methods

        #endregion

        #region IPCMParameterDispatcher_v13 methods

        /// <summary>
        /// Always returns false; the dispatcher reports no function-specific setting groups.
        /// </summary>
        public bool HasFunctionSpecificSettingGroups()
        {
            return false;
        }

        #endregion
    }


}
