/*
 * Looks up the local file that the WinINet URL cache holds for a web address, through Win32
 * P/Invoke calls. GetURLCacheFileName probes the cache with FindFirstUrlCacheEntry and reads the
 * entry into a global-memory buffer sized by that probe, growing it once if needed. It returns the
 * entry's local file name, or an empty string when nothing is found. FILETIMEtoDateTime formats a
 * FILETIME as dot-separated date and time parts.
 */
#define LOG_ERROR

using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace talvivia.utils
{
	public class IECacheSourceManager
	{
		#region functions

		private static string FILETIMEtoDateTime( System.Runtime.InteropServices.ComTypes.FILETIME time )		
		{
			IntPtr filePtr = Marshal.AllocHGlobal( Marshal.SizeOf( typeof( System.Runtime.InteropServices.ComTypes.FILETIME ) ) );
			IntPtr syssTime = Marshal.AllocHGlobal( Marshal.SizeOf (  typeof( Win32.SYSTEMTIME ) ) );	
			Marshal.StructureToPtr( time, filePtr, true );
			Win32.FileTimeToSystemTime( filePtr,  syssTime );
			Win32.SYSTEMTIME systime = (Win32.SYSTEMTIME ) Marshal.PtrToStructure( syssTime, typeof( Win32.SYSTEMTIME ) );
			// Parts are not zero-padded, so a single-digit month or minute prints as one digit.
			string stime = systime.wYear.ToString() + "." + systime.wMonth.ToString() + "." + systime.wDay.ToString() + "." + systime.wHour.ToString() + "." +  systime.wMinute.ToString() + "." + systime.wSecond.ToString();
			return stime;
		}

		public static string GetURLCacheFileName( string URL )
		{
			string cachedName = "";

			#region check cache for continue
				int cacheSize = 0;
				// This call passes no buffer; it only learns the size of the first cache entry,
				// which becomes the first buffer size.
				Win32.FindFirstUrlCacheEntry(null, IntPtr.Zero, ref cacheSize);
				// ERROR_NO_MORE_ITEMS
				if( Marshal.GetLastWin32Error() == 259 )
				{
					return cachedName;
				}
			#endregion

			#region get cache file for url
				int entrySize = cacheSize;
				IntPtr entry = Marshal.AllocHGlobal( entrySize);
				bool found = Win32.GetUrlCacheEntryInfo( URL, entry, ref cacheSize);
				// ERROR_INSUFFICIENT_BUFFER: the entry is larger than the first one; cacheSize now
				// holds its size.
				if( !found && Marshal.GetLastWin32Error() == 122 )
				{
					entry = Marshal.ReAllocHGlobal( entry, (IntPtr) cacheSize );
					found = Win32.GetUrlCacheEntryInfo( URL, entry, ref cacheSize);
				}

				// A return inside the try still runs the finally, so the buffer is freed on every
				// path after allocation; exceptions are logged and give an empty result.
				try
				{
					// Not in the cache: the buffer holds no entry.
					if( !found )
						return cachedName;
                    Win32.INTERNET_CACHE_ENTRY_INFO cacheEntry = (Win32.INTERNET_CACHE_ENTRY_INFO) Marshal.PtrToStructure(entry, typeof(Win32.INTERNET_CACHE_ENTRY_INFO));
					cachedName = Marshal.PtrToStringAuto( cacheEntry.lpszLocalFileName );
				
					// If the Auto-decoded path lacks that folder name, the same pointer is read
					// again as an ANSI string.
					if( cachedName.IndexOf( "Temporary Internet Files" ) == -1 )
						cachedName = Marshal.PtrToStringAnsi( cacheEntry.lpszLocalFileName );
				}
				catch( Exception ex ) 
				{
					Logger.Instance.Error( "Error in getting IE cache file:" + ex.Message + Environment.NewLine + ex.StackTrace );
				}
				finally
				{
					Marshal.FreeHGlobal(entry);
				}
			#endregion
			
			return cachedName;
		}

		#endregion functions
	}
}
