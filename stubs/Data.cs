// Stand-in of the host frame's project data: an object's named property tables, with a default
// table for the calls that give no table name. Not the real project database.
using System;
using System.Collections.Generic;
using DRAVEVIO.PCM.Data.EnumTypes;

namespace DRAVEVIO.PCM.Data.EnumTypes
{
    public enum DataStructureObjectType
    {
        IED,
        ConnectivityDevice,
        IEC61850Object,
        CentralizedFolder,
        Function
    }

    public enum DataStructureType
    {
        Communication
    }

    public enum Connection
    {
        Dialup,
        Ethernet
    }

    public enum ParameterType
    {
        Boolean,
        Digital,
        Integer
    }
}

namespace DRAVEVIO.PCM.Data
{
    public class PropertySpec
    {
        public PropertySpec(string name, Type type)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class DataStructureObject
    {
        private const string DefaultTable = "";
        private readonly Dictionary<string, Dictionary<string, object>> tables = new Dictionary<string, Dictionary<string, object>>
        {
            { DefaultTable, new Dictionary<string, object>() }
        };

        public DataStructureObjectType DataStructureObjectType { get; set; }
        public List<DataStructureType> DataStructureTypeCollection { get; } = new List<DataStructureType>();

        public bool HasPropertyTable(string table)
        {
            return tables.ContainsKey(table);
        }

        public void CreatePropertyTable(string table)
        {
            tables.Add(table, new Dictionary<string, object>());
        }

        public void CreatePropertySpec(PropertySpec spec, string table = DefaultTable)
        {
            tables[table].Add(spec.Name, null);
        }

        public bool HasProperty(string name, string table = DefaultTable)
        {
            return HasPropertyTable(table) && tables[table].ContainsKey(name);
        }

        public object GetPropertyValue(string name, string table = DefaultTable)
        {
            return tables[table][name];
        }

        public void SetPropertyValue(string name, object value)
        {
            SetPropertyValue(name, DefaultTable, value);
        }

        /// <summary>
        /// Sets a property that CreatePropertySpec has made; an unknown one throws.
        /// </summary>
        public void SetPropertyValue(string name, string table, object value)
        {
            if (!HasProperty(name, table))
                throw new KeyNotFoundException(name);
            tables[table][name] = value;
        }
    }
}
