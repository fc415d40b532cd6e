// Stand-in of the relay (the IED): an in-memory IEC 61850 server, one per IP address, holding the
// data model it was made with and the setting-group control block (SGCB). Not a real device.
using System;
using System.Collections.Generic;
using DRAVEVIO.PCM.PCMInterfaces.Tools.PST;

namespace DRAVEVIO.PCM.Communication
{
    public class Device
    {
        private const string SGCB = "LD0.LLN0.SGCB.";
        private static readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();

        /// <summary>
        /// Stored values by attribute name; a setting group's own value of a setting is kept as NAME_SG_n.
        /// </summary>
        public readonly Dictionary<string, object> Values;

        /// <summary>
        /// Writes of the open edit, keyed as in Values, until CnfEdit keeps or drops them.
        /// </summary>
        public readonly Dictionary<string, object> Pending = new Dictionary<string, object>();

        /// <summary>
        /// Set while a communication session holds the device.
        /// </summary>
        public bool Reserved { get; set; }

        /// <summary>
        /// Makes the device answering at ip, in place of any one there before, with the attribute
        /// names and first values of the model.
        /// </summary>
        public Device(string ip, Dictionary<string, object> model)
        {
            Values = model;
            foreach (string name in new string[] { "NumOfSG", "ActSG" })
            {
                if (!Values.ContainsKey(SGCB + name))
                    Values[SGCB + name] = 1;
            }
            Values[SGCB + "EditSG"] = 0;
            Values[SGCB + "CnfEdit"] = false;
            lock (devices)
                devices[ip] = this;
        }

        public static Device At(string ip)
        {
            Device device = null;
            lock (devices)
                devices.TryGetValue(ip ?? "", out device);
            return device;
        }

        public static void Remove(string ip)
        {
            lock (devices)
                devices.Remove(ip);
        }

        private int Sgcb(string name)
        {
            return Convert.ToInt32(Values[SGCB + name]);
        }

        // A setting ("SE") addresses the group being edited, or the active group when no edit is open.
        private string Key(string name, string functionalConstraint)
        {
            if (functionalConstraint != "SE")
                return name;
            return name + "_SG_" + (Sgcb("EditSG") != 0 ? Sgcb("EditSG") : Sgcb("ActSG"));
        }

        public ParameterJobStatus Read(string name, string functionalConstraint, out object value)
        {
            value = null;
            if (!Values.ContainsKey(name))
                return ParameterJobStatus.AccessControlFailed;
            string key = Key(name, functionalConstraint);
            if (!Pending.TryGetValue(key, out value) && !Values.TryGetValue(key, out value))
                value = Values[name];
            return ParameterJobStatus.End_Ok;
        }

        public ParameterJobStatus Write(string name, string functionalConstraint, object value)
        {
            if (!Values.ContainsKey(name))
                return ParameterJobStatus.AccessControlFailed;
            switch (name)
            {
                case SGCB + "EditSG":
                case SGCB + "ActSG":
                    int group = Convert.ToInt32(value);
                    if (group > Sgcb("NumOfSG") || group < (name == SGCB + "ActSG" ? 1 : 0))
                        return ParameterJobStatus.AccessControlFailed;
                    Values[name] = group;
                    return ParameterJobStatus.End_Ok;
                case SGCB + "CnfEdit":
                    if (Sgcb("EditSG") != 0)
                    {
                        if (Convert.ToInt32(value) == 1)
                        {
                            foreach (KeyValuePair<string, object> edit in Pending)
                                Values[edit.Key] = edit.Value;
                        }
                        Pending.Clear();
                        Values[SGCB + "EditSG"] = 0;
                    }
                    return ParameterJobStatus.End_Ok;
            }
            if (Sgcb("EditSG") == 0)
                return ParameterJobStatus.AccessControlFailed;
            Pending[Key(name, functionalConstraint)] = value;
            return ParameterJobStatus.End_Ok;
        }
    }
}
