// Stand-in of the host's IEC 61850 object types: the functional constraint of an attribute name, and
// the IED's object type that tells which of its objects the project marks as having setting groups
// (the Boolean property "HasSettingGroups"). Not the real object types.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DRAVEVIO.PCM.PCMInterfaces;

namespace DRAVEVIO.PCM.ObjectTypes.FI.Tiger.ConPackUtilities
{
    public static class ConPackUtilities
    {
        /// <summary>
        /// "SE" (setting of a group) for a name ending in "_SG_" and a digit, else "SP".
        /// </summary>
        public static string GetFunctionalConstraint(string name, bool write)
        {
            return Regex.IsMatch(name, "_SG_[0-9]$") ? "SE" : "SP";
        }

        public static string GetFunctionalConstraint(string name, bool write, IPCMNavigatorStructureObject nso)
        {
            return GetFunctionalConstraint(name, write);
        }
    }
}

namespace DRAVEVIO.PCM.ObjectTypes.FI.Tiger
{
    public class IEDObjectType
    {
        /// <summary>
        /// Maps the Guid of the IED above nso (the object of this type) to each of its objects' Guid
        /// and whether that object has setting groups.
        /// </summary>
        public Dictionary<Guid, Dictionary<Guid, bool>> GetNsosWithSettingGroups(IPCMNavigatorStructureObject nso)
        {
            IPCMNavigatorStructureObject ied = nso;
            while (ied.PCMObjectType != this)
                ied = ied.GetParent();
            Dictionary<Guid, bool> objects = new Dictionary<Guid, bool>();
            foreach (NavigatorStructureObject child in ((NavigatorStructureObject)ied).Children)
            {
                objects[child.GuidValue] = child.Dso.HasProperty("HasSettingGroups") && (bool)child.Dso.GetPropertyValue("HasSettingGroups");
            }
            return new Dictionary<Guid, Dictionary<Guid, bool>> { { ied.GuidValue, objects } };
        }
    }
}
