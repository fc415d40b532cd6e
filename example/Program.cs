// The host's part, on the stand-ins of stubs/: builds the host frame's world for one relay, creates the
// real ParameterDispatcher and calls it as the Parameter Setting Tool does for a user.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using DRAVEVIO.PCM.Communication;
using DRAVEVIO.PCM.Data;
using DRAVEVIO.PCM.Data.EnumTypes;
using DRAVEVIO.PCM.ObjectTypes.FI.Tiger;
using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.PCMInterfaces.Data.ParameterDataServer;
using DRAVEVIO.PCM.PCMInterfaces.Tools.PST;

namespace Example
{
    /// <summary>
    /// The host's world for one relay: the IED object, the relay's object (in the Communication
    /// structure) with its function objects, the data server, and the stand-in device at the relay's IP.
    /// </summary>
    public class HostWorld
    {
        /// <summary>
        /// Attribute path of the active setting group. It is used both as a key of the relay's data
        /// model and as a data-server parameter, so both start with group 1.
        /// </summary>
        public const string ActSG = "LD0.LLN0.SGCB.ActSG";

        /// <summary>
        /// Every object below is built with this kernel, so an object's Kernel reaches the
        /// navigator's structures and the tools registered in Tools by name.
        /// </summary>
        public readonly PCMKernel Kernel = new PCMKernel { PCMFrameVersion = new Version(2, 0), ProductBuildNumber = "233" };
        public readonly DataServer DataServer = new DataServer();
        public readonly NavigatorStructureObject Ied;
        public readonly NavigatorStructureObject Relay;
        public readonly Device Device;

        public HostWorld()
        {
            // The structure goes into the navigator first, and the relay joins its Objects later.
            // After that, the structure's GetObject(Relay.Dso) finds the relay by its data object.
            PCMNavigatorStructure communication = new PCMNavigatorStructure { StructureType = DataStructureType.Communication };
            Kernel.Navigator.Structures.Add(communication);
            Kernel.Tools["ParameterDataServer"] = DataServer;
            // A property must be declared with CreatePropertySpec before SetPropertyValue, because
            // setting an undeclared property throws KeyNotFoundException.
            Ied = new NavigatorStructureObject("IED", DataStructureObjectType.IED, Kernel, null);
            Ied.Dso.CreatePropertySpec(new PropertySpec("ConnectionType", typeof(Connection)));
            Ied.Dso.SetPropertyValue("ConnectionType", Connection.Ethernet);
            // Passing Ied as parent adds Relay to Ied.Children and makes Relay.GetParent() return
            // Ied.
            Relay = new NavigatorStructureObject("Relay", DataStructureObjectType.ConnectivityDevice, Kernel, Ied);
            // IEDObjectType.GetNsosWithSettingGroups walks up from an object until it reaches the
            // object whose PCMObjectType is this instance. Here that is Relay, so Relay's children
            // are the objects it maps.
            Relay.PCMObjectType = new IEDObjectType();
            Relay.Dso.DataStructureTypeCollection.Add(DataStructureType.Communication);
            Relay.Dso.CreatePropertySpec(new PropertySpec("IP", typeof(string)));
            Relay.Dso.SetPropertyValue("IP", RelayIP);
            communication.Objects.Add(Relay);
            foreach (string function in new string[] { "PTOC1", "TCTR1" })
            {
                // The constructor adds nso to Relay.Children, and that list is how the "hassg"
                // command later finds it by Caption.
                NavigatorStructureObject nso = new NavigatorStructureObject(function, DataStructureObjectType.Function, Kernel, Relay);
                nso.Dso.CreatePropertySpec(new PropertySpec("HasSettingGroups", typeof(bool)));
                // Only PTOC1 gets true. For example, "hassg TCTR1" reads a project flag of false.
                nso.Dso.SetPropertyValue("HasSettingGroups", function == "PTOC1");
            }

            // The relay's data model; the settings of PTOC1 are setting-group settings (SE).
            Device = new Device(RelayIP, new Dictionary<string, object>
            {
                { "LD0.LLN0.SGCB.NumOfSG", 4 },
                { ActSG, 1 },
                { "LD0.PTOC1.Op", "True" },
                { "LD0.TCTR1.ARtg", "1000" },
                { "LD0.PTOC1.StrVal", "150" },
                { "LD0.PTOC1.OpDlTmms", "40" },
            });
            // Each entry is keyed by Relay's Guid plus the name. A later GetEditedParameter(Relay,
            // name, ...) therefore finds it only with the exact same name, without any _SG_n
            // suffix.
            DataServer.Add(Relay, ActSG, 1, ParameterType.Integer);
            // The two trailing arguments become the parameter's ValueChoice list for this Boolean.
            DataServer.Add(Relay, "LD0.PTOC1.Op", "True", ParameterType.Boolean, "False", "True");
            DataServer.Add(Relay, "LD0.TCTR1.ARtg", "1000", ParameterType.Integer);
            DataServer.Add(Relay, "LD0.PTOC1.StrVal", "150", ParameterType.Integer);
            DataServer.Add(Relay, "LD0.PTOC1.OpDlTmms", "40", ParameterType.Integer);
            // Held by the project only: the device lacks it.
            DataServer.Add(Relay, "LD0.PTOC2.StrVal", "200", ParameterType.Integer);
        }

        /// <summary>
        /// The relay's IP address: the setting RELAY_IP, else 127.0.0.1.
        /// </summary>
        public static string RelayIP
        {
            // This getter reads the environment on every access and caches nothing.
            get { return Environment.GetEnvironmentVariable("RELAY_IP") ?? "127.0.0.1"; }
        }

        /// <summary>
        /// The rows of a job: "NAME=VALUE" for a write, else names with no value.
        /// </summary>
        public static PCMParameterDescription[] Rows(bool write, string[] operands)
        {
            // The text before the first '=' becomes the name, and everything after it becomes the
            // value. For example, "A=B=C" gives Name "A" and Value "B=C".
            return Array.ConvertAll(operands, operand => new PCMParameterDescription
            {
                Name = operand.Split('=')[0],
                Value = write ? operand.Substring(operand.IndexOf('=') + 1) : null
            });
        }

        /// <summary>
        /// The data server's edited parameters of the rows; a NAME_SG_n row has those of NAME.
        /// </summary>
        public IEditedParameter[] EditedParameters(PCMParameterDescription[] rows)
        {
            // The regex removes only a final "_SG_" followed by exactly one digit.
            // "LD0.PTOC1.StrVal_SG_2" looks up "LD0.PTOC1.StrVal", while a name ending in "_SG_12"
            // is left unchanged. A name the server lacks gives null at that row's index, so the
            // array stays aligned with rows.
            return Array.ConvertAll(rows, row => DataServer.GetEditedParameter(Relay, Regex.Replace(row.Name, "_SG_[0-9]$", ""), true));
        }
    }

    public static class Program
    {
        /// <summary>
        /// These words split the arguments: any argument equal to one of them starts a new command.
        /// For example, "write LD0.PTOC1.StrVal=160 read LD0.PTOC1.StrVal" runs two jobs, and no
        /// operand can be one of these words.
        /// </summary>
        private static readonly string[] commands = { "--silent", "write", "read", "activesg", "hassg", "sg", "exit" };

        [STAThread]
        public static void Main(string[] args)
        {
            HostWorld world = new HostWorld();
            IPCMParameterDispatcher_v13 dispatcher = new ParameterDispatcher.ParameterDispatcher();
            // The event starts unsignalled. Only the ready handler sets it.
            ManualResetEvent ready = new ManualResetEvent(false);
            dispatcher.ParameterJobStatusEvent += (status, rows, count, totalCount) => Console.WriteLine("status " + status + ", row " + count + " of " + totalCount);
            dispatcher.ParameterJobReadyEvent += (status, rows) =>
            {
                Console.WriteLine("ready " + status);
                foreach (PCMParameterDescription row in rows)
                    Console.WriteLine("  " + row.Name + " = " + row.Value + " (" + row.Status + ")");
                // The event is set after every row is printed, so Main resumes only once the whole
                // result is on the console.
                ready.Set();
            };
            dispatcher.SettingGroupChanged += () => Console.WriteLine("setting group changed");

            // The loop has no increment of its own: each pass takes one command and then every
            // operand up to the next command word. A first argument that is not a command word is
            // still taken as a command, and it and its operands fall through the switch unused.
            for (int i = 0; i < args.Length;)
            {
                string command = args[i++];
                List<string> operands = new List<string>();
                while (i < args.Length && Array.IndexOf(commands, args[i]) < 0)
                    operands.Add(args[i++]);
                // Rows are built for every command, but only write and read use them. Rows carry
                // values only for write.
                PCMParameterDescription[] rows = HostWorld.Rows(command == "write", operands.ToArray());
                switch (command)
                {
                    case "--silent":
                        // The flag is set when this command is reached, so only commands after it
                        // in the arguments run with it set.
                        dispatcher.SilentMode = true;
                        break;
                    case "write":
                    case "read":
                        // The event is reset before the job starts, so a signal left by the
                        // previous job cannot release the wait early. A ready event raised during
                        // the start call itself still stays set for WaitOne.
                        ready.Reset();
                        dispatcher.BeginSession(world.Relay);
                        if (command == "write")
                            dispatcher.StartParameterWriteJob(rows, ParameterJobControl.Read_Write, world.EditedParameters(rows));
                        else
                            dispatcher.StartParameterReadJob(rows, ParameterJobControl.Read_Write, world.EditedParameters(rows));
                        // The result of WaitOne is not checked. After 60 seconds without a ready
                        // event, the session ends and the next command runs anyway.
                        ready.WaitOne(TimeSpan.FromSeconds(60));
                        // The session is ended only after the wait, so it spans the whole job.
                        dispatcher.EndSession();
                        break;
                    case "activesg":
                        Console.WriteLine("active setting group: " + dispatcher.GetActiveSettingGroup(world.Relay));
                        break;
                    case "hassg":
                        // Find gives null when no child has that caption, and that null is what
                        // HasSettingGroups receives. With no operand at all, operands[0] throws
                        // ArgumentOutOfRangeException.
                        NavigatorStructureObject function = world.Relay.Children.Find(child => child.Caption == operands[0]);
                        Console.WriteLine(operands[0] + " has setting groups: " + dispatcher.HasSettingGroups(function));
                        break;
                    case "sg":
                        // Popup is raised before the checked item is read, so its handler can
                        // build and check the submenu items first.
                        PCMVerb menu = dispatcher.GetVerbs(world.Relay)[0];
                        menu.PerformPopup(world.Relay);
                        // When no item is checked, the ?. operator yields null and the line prints
                        // "checked: " with nothing after it.
                        Console.WriteLine("checked: " + menu.PCMVerbs.Find(verb => verb.Checked)?.Text);
                        // The operand counts from 1: "sg 2" clicks PCMVerbs[1]. A non-numeric
                        // operand makes int.Parse throw, and an out-of-range number makes the
                        // indexer throw.
                        menu.PCMVerbs[int.Parse(operands[0]) - 1].PerformClick(world.Relay);
                        break;
                    case "exit":
                        // Exit does not end the loop, so commands after it in the arguments still
                        // run.
                        dispatcher.Exit();
                        break;
                }
            }
        }
    }
}
