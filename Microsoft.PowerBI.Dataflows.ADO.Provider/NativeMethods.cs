/*
 * Wraps the Windows EventActivityIdControl function to read or set the calling thread's ETW
 * activity ID, using control code 1 to get and 2 to set.
 */
using System;

using System.Runtime.InteropServices;

namespace Microsoft.PowerBI.Dataflows.ADO.Provider
{
    internal static class NativeMethods
    {
        private const uint EVENT_ACTIVITY_CTRL_GET_ID = 1;
        private const uint EVENT_ACTIVITY_CTRL_SET_ID = 2;

        #region ETW Methods

        [DllImport("advapi32.dll")]
        private static extern UInt32 EventActivityIdControl(UInt32 controlCode,
            ref Guid activityId);

        internal static Guid GetETWActivityID()
        {
            // Starts from Guid.Empty; the native call writes the current ID into it through the
            // reference.
            Guid id = Guid.Empty;
            EventActivityIdControl(EVENT_ACTIVITY_CTRL_GET_ID, ref id);
            return id;
        }

        internal static void SetETWActivityID(Guid activityID)
        {
            EventActivityIdControl(EVENT_ACTIVITY_CTRL_SET_ID, ref activityID);
        }
        #endregion ETW Methods
    }
}
