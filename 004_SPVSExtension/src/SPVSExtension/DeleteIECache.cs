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

        [DllImport("wininet", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern bool FindCloseUrlCache(IntPtr hEnumHandle);

        /// <summary>
        /// Sequential layout: the pointer fields take the process's pointer size, so the offsets
        /// line up with the ANSI structure in a 32-bit and in a 64-bit process.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct INTERNET_CACHE_ENTRY_INFOA
        {
            internal uint dwStructSize;
            internal IntPtr lpszSourceUrlName;
            internal IntPtr lpszLocalFileName;
            internal uint CacheEntryType;
            internal uint dwUseCount;
            internal uint dwHitRate;
            internal uint dwSizeLow;
            internal uint dwSizeHigh;
            internal System.Runtime.InteropServices.ComTypes.FILETIME LastModifiedTime;
            internal System.Runtime.InteropServices.ComTypes.FILETIME ExpireTime;
            internal System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            internal System.Runtime.InteropServices.ComTypes.FILETIME LastSyncTime;
            internal IntPtr lpHeaderInfo;
            internal uint dwHeaderInfoSize;
            internal IntPtr lpszFileExtension;
            /// <summary>
            /// The native structure holds dwReserved in a union with dwExemptDelta.
            /// </summary>
            internal uint dwReserved;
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

            // Only walks the groups to the end; no group is deleted here. Without a handle there is
            // no group to walk.
            while (enumHandle != IntPtr.Zero)
            {
                returnValue = FindNextUrlCacheGroup(enumHandle, ref GroupId, IntPtr.Zero);
                if (!returnValue && (ERROR_NO_MORE_ITEMS == Marshal.GetLastWin32Error()
                    || ERROR_FILE_NOT_FOUND == Marshal.GetLastWin32Error()))
                {
                    FindCloseUrlCache(enumHandle);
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
            CacheEntryInfoBuffer = Marshal.AllocHGlobal(CacheEntryInfoBufferSize);
            enumHandle = FindFirstUrlCacheEntry(null, CacheEntryInfoBuffer,
                                                ref CacheEntryInfoBufferSize);

            while (true)
            {
                internetCacheEntry =
                    (INTERNET_CACHE_ENTRY_INFOA)Marshal.PtrToStructure(
                      CacheEntryInfoBuffer, typeof(INTERNET_CACHE_ENTRY_INFOA));
                var nameStr = Marshal.PtrToStringAnsi(internetCacheEntry.lpszSourceUrlName);
                
                // A cached name that is not an absolute URI is kept and the enumeration goes on.
                Uri.TryCreate(nameStr, UriKind.Absolute, out Uri uri);
                
            
               

                // Every call overwrites the size argument, so it is reset to the allocated size
                // before each call.
                CacheEntryInfoBufferSize = CacheEntryInfoBufferSizeInitial;
                // When a delete succeeds the buffer is left unchanged, so the next pass deletes
                // the same URL again, fails, and only then moves on.
                returnValue = uri != null && shouldDelete(uri)? DeleteUrlCacheEntry(internetCacheEntry.lpszSourceUrlName) : false;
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
            FindCloseUrlCache(enumHandle);
            Marshal.FreeHGlobal(CacheEntryInfoBuffer);
            return;
        }
        #endregion
    }
}
