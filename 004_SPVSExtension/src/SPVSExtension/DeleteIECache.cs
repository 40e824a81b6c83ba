using System;
using System.Runtime.InteropServices;

namespace SPVSExtension
{
    /// <summary>
    /// Wraps the WinINet URL cache enumeration and deletion calls for the current user's cache.
    /// </summary>
    class DeleteIECache
    {
        private const int ERROR_NO_MORE_ITEMS = 259;
        private const int ERROR_FILE_NOT_FOUND = 2;

        [DllImport("wininet", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr FindFirstUrlCacheGroup(int dwFlags, int dwFilter, IntPtr lpSearchCondition, int dwSearchCondition, ref long lpGroupId, IntPtr lpReserved);

        [DllImport("wininet", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern bool FindNextUrlCacheGroup(IntPtr hFind, ref long lpGroupId, IntPtr lpReserved);

        [DllImport("wininet", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern bool DeleteUrlCacheGroup(long GroupId, int dwFlags, IntPtr lpReserved);

        /// <summary>
        /// The ANSI entry points are bound explicitly, so the returned URL strings must be read
        /// with PtrToStringAnsi.
        /// </summary>
        [DllImport("wininet", EntryPoint = "FindFirstUrlCacheEntryA", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr FindFirstUrlCacheEntry([MarshalAs(UnmanagedType.LPTStr)] string lpszUrlSearchPattern, IntPtr lpFirstCacheEntryInfo, ref int lpdwFirstCacheEntryInfoBufferSize);

        [DllImport("wininet", EntryPoint = "FindNextUrlCacheEntryA", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern bool FindNextUrlCacheEntry(IntPtr hFind, IntPtr lpNextCacheEntryInfo, ref int lpdwNextCacheEntryInfoBufferSize);

        [DllImport("wininet", EntryPoint = "DeleteUrlCacheEntryA", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern bool DeleteUrlCacheEntry(IntPtr lpszUrlName);

        /// <summary>
        /// Explicit 80-byte layout with 4-byte pointer slots matches the 32-bit ANSI structure; in
        /// a 64-bit process these offsets would not line up.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 80)]
        private struct INTERNET_CACHE_ENTRY_INFOA
        {
            [FieldOffset(0)]
            internal uint dwStructSize;
            [FieldOffset(4)]
            internal IntPtr lpszSourceUrlName;
            [FieldOffset(8)]
            internal IntPtr lpszLocalFileName;
            [FieldOffset(12)]
            internal uint CacheEntryType;
            [FieldOffset(16)]
            internal uint dwUseCount;
            [FieldOffset(20)]
            internal uint dwHitRate;
            [FieldOffset(24)]
            internal uint dwSizeLow;
            [FieldOffset(28)]
            internal uint dwSizeHigh;
            [FieldOffset(32)]
            internal System.Runtime.InteropServices.ComTypes.FILETIME LastModifiedTime;
            [FieldOffset(40)]
            internal System.Runtime.InteropServices.ComTypes.FILETIME ExpireTime;
            [FieldOffset(48)]
            internal System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            [FieldOffset(56)]
            internal System.Runtime.InteropServices.ComTypes.FILETIME LastSyncTime;
            [FieldOffset(64)]
            internal IntPtr lpHeaderInfo;
            [FieldOffset(68)]
            internal uint dwHeaderInfoSize;
            [FieldOffset(72)]
            internal IntPtr lpszFileExtension;
            /// <summary>
            /// dwReserved and dwExemptDelta share offset 76, mirroring the union in the native
            /// structure.
            /// </summary>
            [FieldOffset(76)]
            internal uint dwReserved;
            [FieldOffset(76)]
            internal uint dwExemptDelta;
        }
        #region Public
        /// <summary>
        /// Uses Wininet to enumerate the Cache Groups and Cache Entries in the local
        /// cache and deletes the entries for which the predicate returns true.
        /// </summary>
        /// <param name="shouldDelete">Decides whether a cached URL is deleted.</param>
        internal static void ClearIEFiles( Func<Uri, bool> shouldDelete)
        {

            long GroupId = 0;
            int CacheEntryInfoBufferSize = 0;
            int CacheEntryInfoBufferSizeInitial = 0;
            IntPtr CacheEntryInfoBuffer = IntPtr.Zero;
            INTERNET_CACHE_ENTRY_INFOA internetCacheEntry;
            IntPtr enumHandle = IntPtr.Zero;
            bool returnValue = false;

            // Enumerate the groups first.
            // Groups may not always exist on the system.
            enumHandle = FindFirstUrlCacheGroup(0, 0, IntPtr.Zero, 0, ref GroupId, IntPtr.Zero);
            // If there are no items in the Cache, you are done.
            if (enumHandle != IntPtr.Zero && ERROR_NO_MORE_ITEMS == Marshal.GetLastWin32Error())
                return;

            // Only walks the groups to the end; no group is deleted here.
            while (true)
            {
                returnValue = FindNextUrlCacheGroup(enumHandle, ref GroupId, IntPtr.Zero);
                if (!returnValue && (ERROR_NO_MORE_ITEMS == Marshal.GetLastWin32Error()
                    || ERROR_FILE_NOT_FOUND == Marshal.GetLastWin32Error()))
                {
                    break;
                }
            }

            // Start to delete URLs that do not belong to any group.
            enumHandle = FindFirstUrlCacheEntry(null, IntPtr.Zero,
                                                ref CacheEntryInfoBufferSize);
            // No handle with ERROR_NO_MORE_ITEMS means the cache is empty, so there is nothing to
            // delete.
            if (enumHandle == IntPtr.Zero && ERROR_NO_MORE_ITEMS == Marshal.GetLastWin32Error())
                return;

            // The first call with a null buffer only reports the size required; that size becomes
            // the reusable buffer size.
            CacheEntryInfoBufferSizeInitial = CacheEntryInfoBufferSize;
            CacheEntryInfoBuffer = Marshal.AllocHGlobal((int)CacheEntryInfoBufferSize);
            enumHandle = FindFirstUrlCacheEntry(null, CacheEntryInfoBuffer,
                                                ref CacheEntryInfoBufferSize);

            while (true)
            {
                internetCacheEntry =
                    (INTERNET_CACHE_ENTRY_INFOA)Marshal.PtrToStructure(
                      CacheEntryInfoBuffer, typeof(INTERNET_CACHE_ENTRY_INFOA));
                var nameStr = Marshal.PtrToStringAnsi(internetCacheEntry.lpszSourceUrlName);
                
                // Throws UriFormatException when a cached name is not an absolute URI, which ends
                // the whole enumeration.
                var uri = new Uri(nameStr);
                
            
               

                // Every call overwrites the size argument, so it is reset to the allocated size
                // before each call.
                CacheEntryInfoBufferSize = CacheEntryInfoBufferSizeInitial;
                // When a delete succeeds the buffer is left unchanged, so the next pass deletes
                // the same URL again, fails, and only then moves on.
                returnValue = shouldDelete(uri)? DeleteUrlCacheEntry(internetCacheEntry.lpszSourceUrlName) : false;
                if (!returnValue)
                {
                    returnValue = FindNextUrlCacheEntry(enumHandle, CacheEntryInfoBuffer,
                                                        ref CacheEntryInfoBufferSize);
                }
                if (!returnValue && ERROR_NO_MORE_ITEMS ==
                    Marshal.GetLastWin32Error())
                {
                    break;
                }
                // A larger required size means the next entry did not fit; the buffer grows and
                // the same entry is fetched again.
                if (!returnValue && CacheEntryInfoBufferSize >
                    CacheEntryInfoBufferSizeInitial)
                {
                    CacheEntryInfoBufferSizeInitial = CacheEntryInfoBufferSize;
                    CacheEntryInfoBuffer =
                        Marshal.ReAllocHGlobal(CacheEntryInfoBuffer,
                                               (IntPtr)CacheEntryInfoBufferSizeInitial);
                    returnValue = FindNextUrlCacheEntry(enumHandle, CacheEntryInfoBuffer,
                                                        ref CacheEntryInfoBufferSize);
                }
            }

            // Reached only through the ERROR_NO_MORE_ITEMS break; an exception above leaves the
            // buffer allocated.
            Marshal.FreeHGlobal(CacheEntryInfoBuffer);
            return;
        }
        #endregion
    }
}
