/*
 * Declares the Win32 flags, structures and entry points for asking the shell about a file's icon
 * and type, converting file times and reading the WinINet URL cache through P/Invoke. The structs
 * use sequential layout so their fields line up with the native ones. CharSet.Auto picks the
 * Unicode form of each string function and struct on current Windows.
 */
using System;
using System.Runtime.InteropServices;

namespace talvivia.utils
{
    /// <summary>
    /// P/Invoke declarations of the shell, kernel and WinINet functions used by
    /// ShellHandler and IECacheSourceManager.
    /// </summary>
    public class Win32
    {
        #region shell32

        /// <summary>
        /// These flags are ORed into SHGetFileInfo's uFlags; for example, SHGFI_ICON |
        /// SHGFI_SMALLICON = 0x101 asks for the small icon.
        /// </summary>
        public const uint SHGFI_ICON = 0x000000100;
        public const uint SHGFI_DISPLAYNAME = 0x000000200;
        public const uint SHGFI_TYPENAME = 0x000000400;
        public const uint SHGFI_SMALLICON = 0x000000001;
        /// <summary>
        /// With this flag, SHGetFileInfo takes the attributes from dwFileAttributes, such as
        /// FILE_ATTRIBUTE_NORMAL, instead of reading the file, so the path need not exist.
        /// </summary>
        public const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;

        public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            /// <summary>
            /// ByValTStr with SizeConst embeds fixed arrays of 260 and 80 characters in the struct,
            /// matching the native layout; longer strings are cut off.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        /// <summary>
        /// cbFileInfo is the byte size of psfi. When SHGFI_ICON is set, hIcon receives an icon
        /// handle that the caller must destroy.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern int SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, int cbFileInfo, uint uFlags);

        #endregion

        #region kernel32

        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEMTIME
        {
            public short wYear;
            public short wMonth;
            public short wDayOfWeek;
            public short wDay;
            public short wHour;
            public short wMinute;
            public short wSecond;
            public short wMilliseconds;
        }

        /// <summary>
        /// Both parameters are raw pointers, so the caller places a FILETIME in unmanaged memory
        /// and reads a SYSTEMTIME back out. On a false return, Marshal.GetLastWin32Error gives the
        /// reason because SetLastError is true.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FileTimeToSystemTime(IntPtr lpFileTime, IntPtr lpSystemTime);

        #endregion

        #region wininet

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct INTERNET_CACHE_ENTRY_INFO
        {
            /// <summary>
            /// The string fields are pointers into the same buffer WinINet fills, so they are read
            /// with Marshal.PtrToString calls while that buffer is still allocated.
            /// </summary>
            public int dwStructSize;
            public IntPtr lpszSourceUrlName;
            public IntPtr lpszLocalFileName;
            public int CacheEntryType;
            public int dwUseCount;
            public int dwHitRate;
            public int dwSizeLow;
            public int dwSizeHigh;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastModifiedTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ExpireTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastSyncTime;
            public IntPtr lpHeaderInfo;
            public int dwHeaderInfoSize;
            public IntPtr lpszFileExtension;
            public int dwExemptDelta;
        }

        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr FindFirstUrlCacheEntry(string lpszUrlSearchPattern, IntPtr lpFirstCacheEntryInfo, ref int lpdwFirstCacheEntryInfoBufferSize);

        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool GetUrlCacheEntryInfo(string lpszUrlName, IntPtr lpCacheEntryInfo, ref int lpdwCacheEntryInfoBufferSize);

        #endregion
    }
}
