/*
 * Detects the Windows version, the installed service pack and whether the OS is 64-bit, and
 * answers registry and shell-folder queries. Three static readonly fields are filled once during
 * type initialisation by DetermineBitness, DetermineOSVersion and DetermineOSSP, and the public
 * properties only return them, so those values never change afterwards. The version comes from
 * Environment.OSVersion and is refined with the product type that GetVersionEx reports.
 * MinimumServicePack and OSSupportLevel then map that version to a required service pack and a
 * support level. The registry helpers open HKLM in the OS's native view and read a Bitness value
 * under a versioned key, trying the desktop path before the ClickToRun mirror.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Win32;

namespace talvivia.utils
{
    #region OSUtils
    /// <summary>
    /// Operating system version and bitness helpers.
    /// </summary>
    public static class OSUtils
    {
        /// <summary>
        /// Matches the signature of kernel32's IsWow64Process. It is bound at run time through
        /// LoadLibrary and GetProcAddress, so when that export is absent GetIsWow64ProcessDelegate
        /// returns null instead of the call throwing EntryPointNotFoundException.
        /// </summary>
        private delegate bool IsWow64ProcessDelegate([In] IntPtr handle, out bool isWow64Process);
        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string libraryName);
        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hwnd, string procedureName);
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool GetVersionEx(ref OsVersionInfoEx osVersionInfo);
        /// <summary>
        /// OSSupportLevel derives this from MinimumServicePack: -1 gives None, 0 gives Full and any
        /// positive value gives ServicePack. It depends only on the detected version, not on the
        /// service pack actually installed.
        /// </summary>
        public enum OSSupport
        {
            None,
            Full,
            ServicePack,
        };

        // Contains information about the current computer operating system.
        [StructLayout(LayoutKind.Sequential)]
        private struct OsVersionInfoEx
        {
            // The OSVersionInfoEx structure is identical to the OSVersionInfo structure, but OSVersionInfoEx includes 
            // four additional members
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            /// <summary>
            /// ByValTStr with SizeConst 128 marshals the string as an inline 128-character buffer,
            /// so Marshal.SizeOf counts it and the layout lines up with what GetVersionEx writes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            /// <summary>
            /// This is the only field read after the call. GetWinNT compares it with
            /// VER_NT_WORKSTATION to tell workstation editions from server editions that share a
            /// version number.
            /// </summary>
            public byte wProductType;
            public byte wReserved;
        }
        /// <summary>
        /// These are values of wProductType. A workstation release and a server release with the
        /// same major.minor are told apart only by this byte.
        /// </summary>
        private const byte VER_NT_WORKSTATION = 1;
        private const byte VER_NT_DOMAIN_CONTROLLER = 2;
        private const byte VER_NT_SERVER = 3;

        /// <summary>
        /// Bitness, IE is 64 bit or 32 bit application
        /// </summary>
        private static bool DetermineBitness()
        {
            // A 64-bit process can only run on a 64-bit OS, and a 32-bit process on a 64-bit OS
            // runs under WOW64, so either test is enough to report true.
            return IntPtr.Size == 8 || IsWow64();
        }

        private static IsWow64ProcessDelegate GetIsWow64ProcessDelegate()
        {
            // A zero handle means the load failed, and the method falls through to return null.
            IntPtr handle = LoadLibrary("kernel32");

            if (handle != IntPtr.Zero)
            {
                IntPtr fnPtr = GetProcAddress(handle, "IsWow64Process");

                if (fnPtr != IntPtr.Zero)
                {
                    // Wraps the native export in the managed delegate type so it can be invoked
                    // like an ordinary method.
                    return (IsWow64ProcessDelegate)Marshal.GetDelegateForFunctionPointer(fnPtr, typeof(IsWow64ProcessDelegate));
                }
            }

            return null;
        }

        private static bool IsWow64()
        {
            IsWow64ProcessDelegate fnDelegate = GetIsWow64ProcessDelegate();

            // A missing export is treated as not running under WOW64.
            if (fnDelegate == null)
            {
                return false;
            }
            else
            {
                bool isWow64;
                // The native call returns false on failure, and isWow64 is then ignored: the
                // result is true only when the call succeeded and set the flag.
                bool retVal = fnDelegate.Invoke(Process.GetCurrentProcess().Handle, out isWow64);

                return retVal && isWow64;
            }
        }

        #region Bitness

        /// <summary>
        /// Are we running on a 64 bit machine.
        /// </summary>
        public static bool Is64BitOS
        {
            get
            {
                return mIs64Bit;
            }
        }
        /// <summary>
        /// Computed once during static initialisation; Is64BitOS only reads it.
        /// </summary>
        static readonly bool mIs64Bit = DetermineBitness();

        /// <summary>
        /// Is the current application a 32 bit application.
        /// </summary>
        public static bool Is32BitApp
        {
            get
            {
                // Read live from the pointer size, so 4 bytes means a 32-bit process whatever
                // Is64BitOS reports about the OS.
                return IntPtr.Size == 4;
            }
        }
        #endregion

        #region Version Info and determination

        /// <summary>
        /// Both fields are filled once when the class is first used. Each initialiser reads only
        /// Environment and the native API, so their relative order does not matter.
        /// </summary>
        private static readonly OSVersion mOS = DetermineOSVersion();
        private static readonly int mSP = DetermineOSSP();

        /// <summary>
        /// The current OS version.
        /// </summary>
        public static OSVersion OS
        {
            get
            {
                return mOS;
            }
        }

        /// <summary>
        /// Return the support level of the current OS
        /// </summary>
        public static OSSupport OSSupportLevel
        {
            get
            {
                // Example: WindowsXP requires 3 and so gives ServicePack, Windows7 requires 0 and
                // gives Full, and Windows2000 falls to -1 and gives None.
                switch (MinimumServicePack)
                {
                    case -1:
                        return OSSupport.None;
                    case 0:
                        return OSSupport.Full;
                    default:
                        return OSSupport.ServicePack;
                }
            }
        }

        /// <summary>
        /// Installed service pack number from DetermineOSSP: 0 when none is reported, and -1 when
        /// the reported string cannot be parsed.
        /// </summary>
        public static int OSServicePack
        {
            get
            {
                return mSP;
            }
        }

        /// <summary>
        /// Return the minimum SP required to run the current OS.
        /// Windows XP needs SP3
        /// Windows 2003, Vista and 2008 need SP2
        /// Windows 7 and later have no requirements at the moment.
        /// 
        /// Return -1 if the OS is unsupported.
        /// </summary>
        public static int MinimumServicePack
        {
            get
            {
                return GetMinimumServicePack(OS);
            }
        }

        /// <summary>
        /// Versions without a case here reach the default and return -1, which callers read as
        /// unsupported. Among the shown enum values these are Unsupported, the 9x releases, NT3,
        /// NT4, Windows2000 and WindowsXP64. FUTURE returns 0, so a release newer than the known
        /// ones counts as fully supported.
        /// </summary>
        public static int GetMinimumServicePack(OSVersion version)
        {
            switch (version)
            {
                case OSVersion.WindowsXP:
                    return 3;
                case OSVersion.Windows2008:
                    return 2;
                case OSVersion.Windows2003:
                case OSVersion.WindowsVista:
                    return 2;
                case OSVersion.Windows2008R2:
                case OSVersion.Windows7:
                case OSVersion.Windows2012:
                case OSVersion.Windows8:
                case OSVersion.FUTURE:
                    return 0;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Walks every OSVersion enum value and keeps those whose required service pack is not -1,
        /// mapping each to that number. Because it assigns through the indexer, two enum names with
        /// the same underlying value end up as one entry rather than throwing.
        /// </summary>
        public static Dictionary<OSVersion, int> GetAllSupportedOSVersions()
        {
            Dictionary<OSVersion, int> ret = new Dictionary<OSVersion, int>();

            foreach (OSVersion val in Enum.GetValues(typeof(OSVersion)))
            {
                int sp = GetMinimumServicePack(val);

                if (sp != -1)
                {
                    ret[val] = sp;
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the display name of the current operating system.
        /// </summary>
        public static string OSDisplayName
        {
            get
            {
                return GetOSDisplayName(OS);
            }
        }

        /// <summary>
        /// A value with no case here falls out of the switch and raises NotImplementedException.
        /// </summary>
        public static string GetOSDisplayName(OSVersion version)
        {
            switch (version)
            {
                case OSVersion.Unsupported:
                    return "Unknown";
                case OSVersion.Windows95:
                    return "Windows 95";
                case OSVersion.Windows98:
                    return "Windows 98";
                case OSVersion.WindowsME:
                    return "Windows ME";
                case OSVersion.WindowsNT3:
                    return "Windows NT 3.0";
                case OSVersion.WindowsNT4:
                    return "Windows NT 4.0";
                case OSVersion.Windows2000:
                    return "Windows 2000";
                case OSVersion.WindowsXP:
                    return "Windows XP";
                case OSVersion.WindowsXP64:
                    return "Windows XP 64 bit";
                case OSVersion.Windows2003:
                    return "Windows Server 2003";
                case OSVersion.WindowsVista:
                    return "Windows Vista";
                case OSVersion.Windows2008:
                    return "Windows Server 2008";
                case OSVersion.Windows2008R2:
                    return "Windows Server 2008 R2";
                case OSVersion.Windows7:
                    return "Windows 7";
                case OSVersion.Windows8:
                    return "Windows 8";
                case OSVersion.Windows2012:
                    return "Windows Server 2012";
                case OSVersion.FUTURE:
                    return "Future Versions of Windows";
            }
            throw new NotImplementedException("Unknown OSVersion value: " + version);
        }

        /// <summary>
        /// Return the path to the common desktop directory 
        /// (AllUsersDesktop, CommonDesktopDirectory...)
        /// </summary>
        public static string GetCommonDesktopDir()
        {            
            // The folder name is passed by reference as an object because the WSH
            // SpecialFolders.Item COM method takes a VARIANT. The returned object is turned into a
            // path string with ToString.
            object specialFolderName = "AllUsersDesktop";            
            IWshRuntimeLibrary.WshShell oWS = new IWshRuntimeLibrary.WshShell();
            return oWS.SpecialFolders.Item(ref specialFolderName).ToString();
        }

        /// <summary>
        /// Return the path to the common start menu directory 
        /// (AllUsersStartMenu, CommonStartMenu...)
        /// </summary>
        public static string GetCommonStartMenuDir()
        {           
            object specialFolderName = "AllUsersStartMenu";                        
            IWshRuntimeLibrary.WshShell oWS = new IWshRuntimeLibrary.WshShell();
            return oWS.SpecialFolders.Item(ref specialFolderName).ToString();
        }

        /// <summary>
        /// Figures out which OS we are running on.
        /// </summary>
        private static OSVersion DetermineOSVersion()
        {
            // The 9x family (Win32Windows) and Win32NT are decoded separately. Any other platform
            // yields Unsupported.
            PlatformID id = Environment.OSVersion.Platform;
            switch (id)
            {
                case PlatformID.Win32Windows:
                    return GetWin9x(Environment.OSVersion.Version);
                case PlatformID.Win32NT:
                    return GetWinNT(Environment.OSVersion);
                default:
                    break;
            }

            return OSVersion.Unsupported;
        }

        private static OSVersion GetWinNT(System.OperatingSystem os)
        {
            OsVersionInfoEx osVersionInfo = new OsVersionInfoEx();
            // GetVersionEx uses this size to recognise which structure it was given, so it has to
            // be set before the call.
            osVersionInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OsVersionInfoEx));

            // If GetVersionEx fails, productType stays 0, which is not VER_NT_WORKSTATION, so the
            // server branch is taken. For example, version 6.1 then maps to Windows2008R2 rather
            // than Windows7.
            byte productType = 0;

            if (GetVersionEx(ref osVersionInfo))
            {
                productType = osVersionInfo.wProductType;
            }

            // Major and minor come from Environment.OSVersion; the native structure supplies only
            // the product type.
            switch (os.Version.Major)
            {
                case 0:
                case 1:
                case 2:
                    return OSVersion.Unsupported;
                case 3:
                    return OSVersion.WindowsNT3;
                case 4:
                    return OSVersion.WindowsNT4;
                case 5:
                    switch (os.Version.Minor)
                    {
                        case 0:
                            return OSVersion.Windows2000;
                        case 1:
                            return OSVersion.WindowsXP;
                        case 2:
                            // For version 5.2, a workstation product type gives WindowsXP64 and
                            // any other product type gives Windows2003.
                            if (productType == VER_NT_WORKSTATION)
                            {
                                return OSVersion.WindowsXP64;
                            }
                            else
                            {
                                return OSVersion.Windows2003;
                            }
                        default:
                            return OSVersion.Unsupported;
                    }
                case 6:
                    switch (os.Version.Minor)
                    {
                        case 0:
                            if (productType == VER_NT_WORKSTATION)
                            {
                                return OSVersion.WindowsVista;
                            }
                            else
                            {
                                return OSVersion.Windows2008;
                            }
                        case 1:
                            if (productType == VER_NT_WORKSTATION)
                            {
                                return OSVersion.Windows7;
                            }
                            else
                            {
                                return OSVersion.Windows2008R2;
                            }
                        case 2:
                            if (productType == VER_NT_WORKSTATION)
                            {
                                return OSVersion.Windows8;
                            }
                            else
                            {
                                return OSVersion.Windows2012;
                            }
                        // A 6.x minor above 2, and any major above 6 in the outer switch, is
                        // reported as FUTURE rather than Unsupported.
                        default:
                            return OSVersion.FUTURE;
                    }
                default:
                    return OSVersion.FUTURE;
            }
        }

        private static int DetermineOSSP()
        {
            // Example: "Service Pack 3" loses its prefix to become "3", which parses to 3. An
            // empty or null string means no service pack and gives 0.
            String csdVersion = Environment.OSVersion.ServicePack;

            if (string.IsNullOrEmpty(csdVersion))
            {
                return 0;
            }

            csdVersion = csdVersion.Replace("Service Pack ", "");

            if (!string.IsNullOrEmpty(csdVersion))
            {
                int sp = 0;

                // With the invariant culture and NumberStyles.Integer, only an optionally signed
                // whole number with surrounding whitespace parses. A value such as "3a", or a
                // string whose prefix differs from "Service Pack ", fails and leads to -1.
                if (Int32.TryParse(csdVersion, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out sp))
                {
                    return sp;
                }
            }

            return -1;
        }

        private static OSVersion GetWin9x(Version ver)
        {
            // Only major version 4 counts as 9x here: minors 0, 10 and 90 map to Windows95,
            // Windows98 and WindowsME, and anything else maps to Unsupported.
            return ver.Major == 4 ? 
                (ver.Minor == 0 ? OSVersion.Windows95 :
                (ver.Minor == 10 ? OSVersion.Windows98 :
                (ver.Minor == 90 ? OSVersion.WindowsME : OSVersion.Unsupported))) : OSVersion.Unsupported;
        }
        #endregion

        #region Registry

        /// <summary>
        /// Reads the default value of the CurVer key under HKCR, a dotted name whose third part is
        /// the major version, then looks for a Bitness value under the matching versioned key in
        /// HKLM. The result is true only when that value is exactly "x64". A missing key, a
        /// malformed value or a parse failure is logged and gives false.
        /// </summary>
        public static bool IsOutlookx64()
        {
            bool result = false;

            string appVer = null;
            RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"Outlook.Application\CurVer");
            if (key == null)
            {
                Logger.Instance.Info("Couldn't find outlook version key in registry. Take it as 32 bitness.");
            }
            else
            {
                appVer = key.GetValue(null) as string;
                // The key is closed as soon as the value is read, since nothing below needs it.
                key.Close();

                if (string.IsNullOrEmpty(appVer))
                {
                    Logger.Instance.Info("Couldn't find outlook version value in registry. Take it as 32 bitness.");
                }
                else
                {
                    int version = 0;
                    string[] sp = appVer.Split('.');

                    // Exactly three dot-separated parts are required, so a name with no trailing
                    // version number is rejected here.
                    if (sp.Length != 3)
                    {
                        Logger.Instance.Info(String.Format("Malformed outlook version value in registy: {0}. Take it as 32 bitness.", appVer));
                    }
                    else if (!Int32.TryParse(sp[2], out version))
                    {
                        Logger.Instance.Info(String.Format("Couldn't parse outlook version value in registy: {0}.", appVer));
                    }
                    else
                    {
                        Logger.Instance.Info(String.Format("Current Outlook version is: {0}", version.ToString("0.0")));
                        // The integer is formatted with one decimal place, for example 16 becomes
                        // 16.0, to build the versioned subkey name.
                        string desktopKey = "SOFTWARE\\Microsoft\\Office\\" + version.ToString("0.0") + "\\Outlook";
                        string clickToRunKey = "SOFTWARE\\Microsoft\\Office\\ClickToRun\\REGISTRY\\MACHINE\\Software\\Microsoft\\Office\\" + version.ToString("0.0") + "\\Outlook";
                        // check for traditional desktop outlook installed
                        object bitness = GetRegistryValue(desktopKey, "Bitness");

                        // The desktop-install path is tried first. Only when it has no Bitness
                        // value is the ClickToRun mirror path consulted.
                        if (bitness == null)
                        {
                            // check for click to run office installed
                            bitness = GetRegistryValue(clickToRunKey, "Bitness");
                        }

                        if (bitness == null)
                        {
                            Logger.Instance.Info("Couldn't find outlook version key in registry. Take it as 32 bitness.");
                        }
                        else
                        {
                            string strBitness = bitness.ToString();
                            Logger.Instance.Info(String.Format("Bitness value is: {0}", strBitness));

                            // String == is ordinal and case-sensitive, so only the exact text x64
                            // counts; x86 or any other value gives false.
                            result = ("x64" == strBitness);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Performs the same Bitness lookup as the parameterless overload but skips the CurVer
        /// read. The enum's integer value is used as the version number, and nothing is logged.
        /// </summary>
        public static bool IsOutlookx64(OutlookVersion ov)
        {
            bool result = false;

            string desktopKey = "SOFTWARE\\Microsoft\\Office\\" + ((int)ov).ToString("0.0") + "\\Outlook";
            string clickToRunKey = "SOFTWARE\\Microsoft\\Office\\ClickToRun\\REGISTRY\\MACHINE\\Software\\Microsoft\\Office\\" + ((int)ov).ToString("0.0") + "\\Outlook";
            
            object bitness = GetRegistryValue(desktopKey, "Bitness");
            if (bitness == null)
            {
                bitness = GetRegistryValue(clickToRunKey, "Bitness");
            }

            if (bitness != null)
            {
                string strBitness = bitness.ToString();

                if ("x64" == strBitness)
                {
                    result = true;
                }
            }

            return result;
        }

        public static RegistryKey GetRegistryKey(string keyPath)
        {
            // The view follows the OS bitness, so on a 64-bit OS a 32-bit process reads the native
            // 64-bit keys instead of the redirected 32-bit ones.
            var localMachineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

            // With no path, the open root key itself is returned and the caller must close it.
            // Otherwise the using block disposes the root after the subkey is opened, and the
            // subkey is returned, or null when it does not exist.
            if (string.IsNullOrEmpty(keyPath))
            {
                return localMachineRoot;
            }
            else
            {
                using (localMachineRoot)
                {
                    return localMachineRoot.OpenSubKey(keyPath);
                }
            }
        }

        /// <summary>
        /// Returns null when either the key or the named value is missing. The key is closed before
        /// returning, so the caller receives only the value.
        /// </summary>
        public static object GetRegistryValue(string keyPath, string keyName)
        {
            object res = null;
            var key = GetRegistryKey(keyPath);
            if (key != null)
            {
                res = key.GetValue(keyName);
                key.Close();
            }

            return res;
        }

        #endregion
    }
    #endregion
}
