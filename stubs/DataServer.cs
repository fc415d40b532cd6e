// Stand-in of the host frame's parameter data server: the project's edited parameters per object.
// A fetched parameter is a copy; Save writes its value back into the server. Not the real server.
using System.Collections.Generic;
using DRAVEVIO.PCM.Data.EnumTypes;

namespace DRAVEVIO.PCM.PCMInterfaces.Data.ParameterDataServer
{
    public interface IParameterDataServer : IPCMTool
    {
        IEditedParameter GetEditedParameter(IPCMNavigatorStructureObject nso, string name, bool includeUnsaved);
    }

    public interface IEditedParameter
    {
        ParameterTypeData TypeData { get; }
        object GetValue();
        void SetValue(object value);
        void Save();
    }

    public class ParameterTypeData
    {
        public ParameterType Type { get; set; }
        public object[] ValueChoice { get; set; }
    }

    public class DataServer : IParameterDataServer
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly Dictionary<string, ParameterTypeData> types = new Dictionary<string, ParameterTypeData>();

        public void Add(IPCMNavigatorStructureObject nso, string name, object value, ParameterType type, params object[] choices)
        {
            values[nso.GuidValue + "/" + name] = value;
            types[nso.GuidValue + "/" + name] = new ParameterTypeData { Type = type, ValueChoice = choices };
        }

        /// <summary>
        /// Returns the object's parameter of that name, or null when it has none. The flag is not used here.
        /// </summary>
        public IEditedParameter GetEditedParameter(IPCMNavigatorStructureObject nso, string name, bool includeUnsaved)
        {
            string key = nso.GuidValue + "/" + name;
            return types.ContainsKey(key) ? new EditedParameter(values, key, types[key]) : null;
        }

        private class EditedParameter : IEditedParameter
        {
            private readonly Dictionary<string, object> store;
            private readonly string key;
            private object value;

            public EditedParameter(Dictionary<string, object> store, string key, ParameterTypeData typeData)
            {
                this.store = store;
                this.key = key;
                value = store[key];
                TypeData = typeData;
            }

            public ParameterTypeData TypeData { get; private set; }

            public object GetValue()
            {
                return value;
            }

            public void SetValue(object value)
            {
                this.value = value;
            }

            public void Save()
            {
                store[key] = value;
            }
        }
    }
}
