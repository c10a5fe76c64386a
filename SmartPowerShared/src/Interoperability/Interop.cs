/*
 * Wraps native Windows calls that report whether suspend and hibernate are allowed and the name of
 * the domain the machine has joined.
 */
using System;
using System.Runtime.InteropServices;

namespace SmartPower.Shared.Interoperability
{
    public static class Interop
    {
        /// <summary>
        /// Join status returned by NetGetJoinInformation for a domain member; a workgroup or
        /// unjoined machine yields a different status and therefore an empty name.
        /// </summary>
        const int NetSetupDomainName = 3;

        /// <summary>
        /// These functions return a one-byte BOOLEAN, so the result is marshalled as U1 rather than
        /// the default four-byte BOOL.
        /// </summary>
        [DllImport("powrprof.dll")]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool IsPwrSuspendAllowed();

        [DllImport("powrprof.dll")]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool IsPwrHibernateAllowed();

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        static extern int NetGetJoinInformation(string server, out IntPtr nameBuffer, out int bufferType);

        [DllImport("netapi32.dll")]
        static extern int NetApiBufferFree(IntPtr buffer);

        public static bool IsSuspendAllowed()
        {
            return IsPwrSuspendAllowed();
        }

        public static bool IsHibernateAllowed()
        {
            return IsPwrHibernateAllowed();
        }

        /// <summary>
        /// Returns the name of the domain this machine is joined to, or an empty string when it is in no domain.
        /// </summary>
        public static string GetJoinedDomainName()
        {
            IntPtr nameBuffer;
            int joinStatus;
            // A nonzero result is an error code; the method then returns an empty string without
            // entering the try block.
            if (NetGetJoinInformation(null, out nameBuffer, out joinStatus) != 0)
                return "";

            try
            {
                return joinStatus == NetSetupDomainName ? Marshal.PtrToStringUni(nameBuffer) : "";
            }
            finally
            {
                // The API allocates the name buffer, and the finally frees it whether or not the
                // status was a domain join.
                NetApiBufferFree(nameBuffer);
            }
        }
    }
}
