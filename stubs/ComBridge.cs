// Stand-in for the phone's host API Microsoft.Phone.InteropServices.ComBridge, which
// registers the class id of a native COM DLL. Not the phone: it only records the ids.
using System;
using System.Collections.Generic;

namespace Microsoft.Phone.InteropServices
{
    public static class ComBridge
    {
        internal static readonly HashSet<Guid> Registered = new HashSet<Guid>();

        public static void RegisterComDll(string componentDllName, Guid classId)
        {
            Registered.Add(classId);
        }
    }
}
