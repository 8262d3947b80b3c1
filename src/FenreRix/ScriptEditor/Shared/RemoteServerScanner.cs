/*
 * Lists the disk share names of a server through the Win32 network share API. GetAllShares asks
 * TryGetShareEnum for a buffer of share records, first at info level 2 and, if that is refused
 * with access denied, at level 1. It then walks the buffer record by record using the size of
 * whichever struct matches the level, keeping non-empty names of disk and special shares. The
 * API-allocated buffer is freed in a finally block, on success, on error and on exceptions alike.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// Purpose this class is detecting the disk shares of a remote server
    /// </summary>
    internal class RemoteServerScanner
    {
        [DllImport("netapi32", CharSet = CharSet.Unicode)]
        protected static extern int NetShareEnum(string lpServerName, int dwLevel,
            out IntPtr lpBuffer, int dwPrefMaxLen, out int entriesRead,
            out int totalEntries, ref int hResume);

        [DllImport("svrapi", CharSet = CharSet.Ansi)]
        protected static extern int NetShareEnum(
            [MarshalAs(UnmanagedType.LPTStr)] string lpServerName, int dwLevel,
                IntPtr lpBuffer, UInt16 cbBuffer, out UInt16 entriesRead,
                out UInt16 totalEntries);

        [DllImport("netapi32")]
        protected static extern int
            NetApiBufferFree(IntPtr lpBuffer);

        protected const int DiskShare = 0;
        /// <summary>
        /// The special flag is the top bit of the share type; the unchecked cast keeps it as a
        /// negative int so it compares equal to the type the API reports.
        /// </summary>
        protected const int SpecialShare = unchecked((int)0x80000000);
        protected const int ErrorSuccess = 0;
        protected const int AccessDenied = 5;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        protected struct SHARE_INFO_1
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string NetName;
            internal int ShareType;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string Remark;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        protected struct SHARE_INFO_2
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string NetName;
            internal int ShareType;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string Remark;
            internal int Permissions;
            internal int MaxUsers;
            internal int CurrentUsers;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string Path;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string Password;
        }

        internal string[] GetAllShares(string server)
        {
            IntPtr pDataStart = IntPtr.Zero;
            try
            {
                List<string> result = new List<string>();

                Type structType;
                int fetchedCount;
                int win32Error = TryGetShareEnum(server, out pDataStart, out fetchedCount, out structType);

                if ((ErrorSuccess == win32Error))
                {
                    int nStructSize = Marshal.SizeOf(structType);
                    int i = 0;
                    // Offsets are kept as a 64-bit integer so the stride works in 32- and 64-bit
                    // processes; with 3 entries, records are read at start, start+size and
                    // start+2*size.
                    long pDataStartAsInt = pDataStart.ToInt64();
                    while (i < fetchedCount)
                    {
                        InternalBinder shareInfo = new InternalBinder( 
                            Marshal.PtrToStructure(new IntPtr(pDataStartAsInt), structType) 
                        );

                        // Fields are read by name, so the same code serves both struct types,
                        // since each declares NetName and ShareType.
                        string shareName = shareInfo.GetField("NetName").ToString();
                        int shareType = (int)shareInfo.GetField("ShareType");

                        if (!String.IsNullOrEmpty(shareName) && !NeedSkeep(shareType))
                        {
                            result.Add(shareName);
                        }
                        i += 1;
                        pDataStartAsInt += nStructSize;
                    }
                }

                return result.ToArray();
            }
            finally
            {
                if (IntPtr.Zero != pDataStart)
                {
                    NetApiBufferFree(pDataStart);
                }
            }
        }

        int TryGetShareEnum(string server, out IntPtr buffer, out int fetchedCount, out Type shareInfoType)
        {
            // This is to handle interop well
            string serverName = server.TrimStart(Path.DirectorySeparatorChar);

            shareInfoType = typeof(SHARE_INFO_2);
            int totalCount;
            int resumeHandle = 0;
            // A preferred length of -1 lets the API allocate enough for the whole list, so one
            // call returns every entry and the resume handle is not looped on.
            int result = NetShareEnum(serverName, 2, out buffer, -1, out fetchedCount, out totalCount, ref resumeHandle);
            
            if (result == AccessDenied)
            {
                shareInfoType = typeof(SHARE_INFO_1);
                // The first call's buffer is freed before the retry replaces it; only the second
                // buffer reaches GetAllShares.
                NetApiBufferFree(buffer);
                result = NetShareEnum(serverName, 1, out buffer, -1, out fetchedCount, out totalCount, ref resumeHandle);
            }

            return result;
        }

        /// <summary>
        /// A disk share (0) or special disk share (0x80000000) is kept; printer (1), device (2),
        /// IPC (3) and special IPC (0x80000003) types return true and are skipped.
        /// </summary>
        bool NeedSkeep(int shareType)
        {
            //Ignore common Printer and IPC shares
            return !(shareType == DiskShare || shareType == SpecialShare);
        }
    }
}
