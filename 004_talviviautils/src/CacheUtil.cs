/*
 * Holds one public static unsigned limit that other code can set and read.
 */
using System.Security.Cryptography;
using IWshRuntimeLibrary;
using Microsoft.Win32;

namespace talvivia.utils
{
    public class CacheUtil
    {
        public static ulong Max_Incremental_Refresh_Range;
    }
}
