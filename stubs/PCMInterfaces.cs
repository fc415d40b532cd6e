// Stand-in of the host frame's SDK: the Parameter Setting Tool's dispatcher contract, the kernel,
// the navigator and its objects, and the context menu. Plain classes that the host (the example or a
// test) fills in; not the real host frame.
using System;
using System.Collections.Generic;
using DRAVEVIO.PCM.Data;
using DRAVEVIO.PCM.Data.EnumTypes;
using DRAVEVIO.PCM.PCMInterfaces.Data.ParameterDataServer;

namespace DRAVEVIO.PCM.PCMInterfaces.Tools.PST
{
    public enum ParameterJobStatus
    {
        In_Progress,
        End_Ok,
        End_Error,
        Timeout,
        AccessControlFailed,
        SGChangeFailed
    }

    public enum ParameterJobControl
    {
        Read_Write,
        Silent
    }

    public class PCMParameterDescription
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public string Description { get; set; }
        public ParameterJobStatus Status { get; set; }
    }

    public class IEC61850ParameterDescription : PCMParameterDescription
    {
        public string FunctionalConstrait { get; set; }
    }

    public delegate void ParameterJobReadyEventHandler(ParameterJobStatus status, PCMParameterDescription[] description);
    public delegate void ParameterJobStatusEventHandler(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount);
    public delegate void SettingGroupSelectionEventHandler();

    /// <summary>
    /// What the host's Parameter Setting Tool calls on a parameter dispatcher.
    /// </summary>
    public interface IPCMParameterDispatcher_v13
    {
        event ParameterJobReadyEventHandler ParameterJobReadyEvent;
        event ParameterJobStatusEventHandler ParameterJobStatusEvent;
        event SettingGroupSelectionEventHandler SettingGroupChanged;
        bool SilentMode { get; set; }
        void BeginSession(IPCMNavigatorStructureObject nso);
        void EndSession();
        void StartParameterWriteJob(PCMParameterDescription[] description, ParameterJobControl jobControl);
        void StartParameterWriteJob(PCMParameterDescription[] description, ParameterJobControl jobControl, IEditedParameter[] parameterList);
        void StartParameterReadJob(PCMParameterDescription[] description, ParameterJobControl jobControl);
        void StartParameterReadJob(PCMParameterDescription[] description, ParameterJobControl jobControl, IEditedParameter[] parameterList);
        void StopParameterJob();
        void SkipParameterJob();
        void RetryParameterJob();
        PCMVerbCollection GetVerbs(IPCMNavigatorStructureObject nso);
        int GetActiveSettingGroup(IPCMNavigatorStructureObject nso);
        bool HasSettingGroups(IPCMNavigatorStructureObject nso);
        int SettingGroupsInUse();
        bool HasFunctionSpecificSettingGroups();
        void Exit();
        void Dispose();
    }
}

namespace DRAVEVIO.PCM.PCMInterfaces
{
    /// <summary>
    /// A service of the host frame, such as the parameter data server.
    /// </summary>
    public interface IPCMTool
    {
    }

    public interface IPCMKernel
    {
        Version PCMFrameVersion { get; }
        string ProductBuildNumber { get; }
        PCMNavigator Navigator { get; }
        IPCMTool GetServiceTool(string name);
    }

    public class PCMKernel : IPCMKernel
    {
        public readonly Dictionary<string, IPCMTool> Tools = new Dictionary<string, IPCMTool>();

        public Version PCMFrameVersion { get; set; }
        public string ProductBuildNumber { get; set; }
        public PCMNavigator Navigator { get; } = new PCMNavigator();

        public IPCMTool GetServiceTool(string name)
        {
            IPCMTool tool;
            Tools.TryGetValue(name, out tool);
            return tool;
        }
    }

    public class PCMNavigator
    {
        public readonly List<IPCMNavigatorStructure> Structures = new List<IPCMNavigatorStructure>();

        public IPCMNavigatorStructure[] GetStructures()
        {
            return Structures.ToArray();
        }
    }

    public interface IPCMNavigatorStructure
    {
        DataStructureType StructureType { get; }
        IPCMNavigatorStructureObject GetObject(DataStructureObject dso);
    }

    public class PCMNavigatorStructure : IPCMNavigatorStructure
    {
        public readonly List<IPCMNavigatorStructureObject> Objects = new List<IPCMNavigatorStructureObject>();

        public DataStructureType StructureType { get; set; }

        public IPCMNavigatorStructureObject GetObject(DataStructureObject dso)
        {
            return Objects.Find(o => o.Dso == dso);
        }
    }

    public interface IPCMNavigatorStructureObject
    {
        string Caption { get; }
        DataStructureObject Dso { get; }
        Guid GuidValue { get; }
        IPCMKernel Kernel { get; }
        object PCMObjectType { get; }
        IPCMNavigatorStructureObject GetParent();
    }

    /// <summary>
    /// An object of the project tree; a child is made with its parent and joins the parent's Children.
    /// </summary>
    public class NavigatorStructureObject : IPCMNavigatorStructureObject
    {
        public readonly List<NavigatorStructureObject> Children = new List<NavigatorStructureObject>();
        private readonly NavigatorStructureObject parent;

        public NavigatorStructureObject(string caption, DataStructureObjectType type, IPCMKernel kernel, NavigatorStructureObject parent)
        {
            Caption = caption;
            Dso = new DataStructureObject { DataStructureObjectType = type };
            Kernel = kernel;
            this.parent = parent;
            if (parent != null)
                parent.Children.Add(this);
        }

        public string Caption { get; private set; }
        public DataStructureObject Dso { get; private set; }
        public Guid GuidValue { get; } = Guid.NewGuid();
        public IPCMKernel Kernel { get; private set; }
        public object PCMObjectType { get; set; }

        public IPCMNavigatorStructureObject GetParent()
        {
            return parent;
        }
    }

    public delegate void PCMVerbEventHandler(object sender, PCMVerbEventArgs e);

    public class PCMVerbEventArgs : EventArgs
    {
        public PCMVerbEventArgs(IPCMNavigatorStructureObject nso)
        {
            Nso = nso;
        }

        public IPCMNavigatorStructureObject Nso { get; private set; }
    }

    public class PCMVerbCollection : List<PCMVerb>
    {
    }

    /// <summary>
    /// A menu item of the host's context menu; the host raises Popup when it opens the item's submenu
    /// and Click when the user picks it.
    /// </summary>
    public class PCMVerb
    {
        public PCMVerb(string text)
        {
            Text = text;
        }

        public event PCMVerbEventHandler Click;
        public event PCMVerbEventHandler Popup;

        public string Text { get; private set; }
        public bool Checked { get; set; }
        public PCMVerbCollection PCMVerbs { get; } = new PCMVerbCollection();

        public void PerformPopup(IPCMNavigatorStructureObject nso)
        {
            if (Popup != null)
                Popup(this, new PCMVerbEventArgs(nso));
        }

        public void PerformClick(IPCMNavigatorStructureObject nso)
        {
            if (Click != null)
                Click(this, new PCMVerbEventArgs(nso));
        }
    }
}

namespace DRAVEVIO.PCM.PCMInterfaces.Communication
{
    using DRAVEVIO.PCM.PCMInterfaces.Tools.PST;

    public delegate void PCMParameterJobReadyEvent(ParameterJobStatus status, PCMParameterDescription[] description);
    public delegate void PCMParameterJobStatusEvent(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount);

    public enum ReservationStatus
    {
        Reserved,
        NotReserved
    }

    public enum IEDStatus
    {
        Online,
        Offline,
        Timeout,
        Unknown
    }

    public class PCMReservationInfo
    {
        public ReservationStatus Status { get; set; }
    }
}
