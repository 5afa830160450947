/*
 * Logs off, reboots or powers off the local Windows session through Win32 calls. Each public
 * method passes a flag combination to DoExitWin. DoExitWin first enables the shutdown privilege on
 * the current process token and then calls ExitWindowsEx. The overloads that take seconds block
 * the calling thread for that long before doing the same.
 */
#region UsingDirectives
using System;
using System.Runtime.InteropServices;
#endregion

namespace HomeLibrary.Security
{
    /// <summary>
    /// 关机,重启
    /// 
    /// </summary>
    public class ShutDownWindows
    {
        internal const int SE_PRIVILEGE_ENABLED = 0x00000002;
        internal const int TOKEN_QUERY = 0x00000008;
        internal const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        internal const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        internal const int EWX_LOGOFF = 0x00000000;


        internal const int EWX_SHUTDOWN = 0x00000001;
        internal const int EWX_REBOOT = 0x00000002;
        internal const int EWX_FORCE = 0x00000004;
        internal const int EWX_POWEROFF = 0x00000008;
        internal const int EWX_FORCEIFHUNG = 0x00000010;

        /// <summary>
        /// Sequential layout with Pack = 1 mirrors a Win32 TOKEN_PRIVILEGES that holds exactly one
        /// privilege: the count, the 64-bit LUID and its attribute flags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }

        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool ExitWindowsEx(int DoFlag, int rea);

        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// 执行关机的内存方法
        /// </summary>
        /// <param name="DoFlag"></param>
        private static void DoExitWin(int DoFlag)
        {
            bool ok;
            TokPriv1Luid tp;
            IntPtr hproc = GetCurrentProcess();
            IntPtr htok = IntPtr.Zero;
            // Opens the token with adjust and query rights, which AdjustTokenPrivileges needs in
            // order to change the privilege set.
            ok = OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);
            tp.Count = 1;
            tp.Luid = 0;
            tp.Attr = SE_PRIVILEGE_ENABLED;
            // Fills tp.Luid with the local identifier of SeShutdownPrivilege; a null host name
            // looks it up on the local machine.
            ok = LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid);
            // Enables only the privilege held in tp and leaves the others as they are (disall is
            // false); ExitWindowsEx needs this privilege to shut down or reboot.
            ok = AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            // The second argument is the shutdown reason code, passed as zero.
            ok = ExitWindowsEx(DoFlag, 0);
            // Releases the token handle opened above; the handle from GetCurrentProcess is a
            // pseudo-handle and is not closed.
            CloseHandle(htok);

        }

        /// <summary>
        /// 重启
        /// </summary>
        public static void Reboot()
        {
            // EWX_FORCE ends the session without waiting for applications to close; combined with
            // EWX_REBOOT the flag value is 4 | 2 = 6.
            DoExitWin(EWX_FORCE | EWX_REBOOT);
        }
        /// <summary>
        /// 关机
        /// </summary>
        public static void PowerOff()
        {
            DoExitWin(EWX_FORCE | EWX_POWEROFF);
        }
        /// <summary>
        ///  注销
        /// </summary>
        public static void LogOff()
        {
            // EWX_LOGOFF is zero, so only EWX_FORCE (4) is passed, which ExitWindowsEx treats as a
            // forced logoff.
            DoExitWin(EWX_FORCE | EWX_LOGOFF);
        }

        /// <summary>
        /// 延时关机
        /// </summary>
        /// <param name="Seconds">关机延迟时间</param>
        public static void PowerOff(int Seconds)
        {
            // Zero skips the wait. Otherwise the thread sleeps Seconds * 1000 ms, so 30 gives
            // 30000 ms, and a negative value makes Thread.Sleep throw before anything shuts down.
            if (Seconds != 0)
            {
                System.Threading.Thread.Sleep(Seconds * 1000);
            }           
            PowerOff();
            
        }

        /// <summary>
        /// 延时重启
        /// </summary>
        /// <param name="Seconds">重启延迟时间</param>
        public static void Reboot(int Seconds)
        {
            if (Seconds != 0)
            {
                System.Threading.Thread.Sleep(Seconds * 1000);
            }
            Reboot();
        }

        /// <summary>
        /// 延时注销
        /// </summary>
        /// <param name="Seconds">注销延迟时间</param>
        public static void LogOff(int Seconds)
        {
            if (Seconds != 0)
            {
                System.Threading.Thread.Sleep(Seconds * 1000);
            }
            LogOff();
        }


    }
}
