using System;
using System.Drawing;
using System.Collections;
using System.Runtime.InteropServices;

namespace talvivia.utils
{
    /// <summary>
    /// Icon, type and display name helper class
    /// </summary>
    public class ShellHandler
    {
        /// <summary>
        /// Both caches are keyed by extension. The Hashtable indexer returns null for a missing
        /// key, and that null is read as "not cached".
        /// </summary>
        static Hashtable sIconTable = new Hashtable();
        static Hashtable sBitmapTable = new Hashtable();

        /// <summary>
        /// Return the bitmap for the specified file icon.
        /// </summary>
        /// <param name="pExtension"></param>
        /// <param name="pFilename"></param>
        /// <returns>null on failure</returns>
        public static Bitmap GetFileBitmap(string pExtension, string pFilename)
        {
            // The file name is ignored, so lookup is by extension only.
            return GetFileBitmap(pExtension);
        }

        public static Bitmap GetFileBitmap(string extension)
        {
            object cachedBitmap = sBitmapTable[extension];

            if (cachedBitmap != null)
                return (cachedBitmap as Bitmap);

            Icon icon = GetFileIcon(extension);

            if (icon != null)
            {
                // ToBitmap produces a separate image, so the bitmap stays usable after the icon is
                // disposed.
                Bitmap bitmap = icon.ToBitmap();

                // Hashtable.Add throws on a duplicate key, so any existing entry is removed first.
                if (sBitmapTable.Contains(extension))
                    sBitmapTable.Remove(extension);

                sBitmapTable.Add(extension,
                               bitmap);

                // The icon is dropped from the icon cache too, so GetFileIcon never returns it disposed.
                sIconTable.Remove(extension);
                icon.Dispose();

                return bitmap;
            }

            return null;
        }

        /// <summary>
        /// Returns the icon of the specified file.
        /// </summary>
        /// <param name="pExtension"></param>
        /// <param name="pFilename"></param>
        /// <returns>null if unexpected</returns>
        public static Icon GetFileIcon(string pExtension, string pFilename)
        {
            return GetFileIcon(pExtension);        
        }

        /// <summary>
        /// Returns the icon of the specified file.
        /// </summary>
        /// <param name="extension"></param>
        /// <returns>null if unexpected</returns>
        public static Icon GetFileIcon(string extension)
        {
            // check to see if we have the icon cached.
            object cachedIcon = sIconTable[extension];

            if (cachedIcon != null)
                return (cachedIcon as Icon);
            
            Win32.SHFILEINFO shf = new Win32.SHFILEINFO();

            // With SHGFI_USEFILEATTRIBUTES the file does not have to exist, so an extension such
            // as ".txt" is enough. SHGFI_SMALLICON selects the small icon size.
            uint flags = Win32.SHGFI_USEFILEATTRIBUTES | Win32.SHGFI_ICON | Win32.SHGFI_SMALLICON;

            int res = (Win32.SHGetFileInfo(extension, Win32.FILE_ATTRIBUTE_NORMAL,
                            ref shf,
                            Marshal.SizeOf(shf),
                            flags
                          ));

            // A zero result means failure. Nothing is cached, so a later call retries.
            if (res == 0)
            {
                return null;
            }

            Icon myIcon = System.Drawing.Icon.FromHandle(shf.hIcon);

            if (sIconTable.ContainsKey(extension))
                sIconTable.Remove(extension);

            sIconTable.Add(extension,
                            myIcon);

            return myIcon;
        }

        /// <summary>
        /// Return the display name of the specified file/folder. 
        /// On folders this is usually the name of folder as it appears in 
        /// explorer and on files this additionaly includes the file 
        /// extension based on the values from of the registry.
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        public static string GetDisplayName(string extension)
        {
            Win32.SHFILEINFO shf = new Win32.SHFILEINFO();
            // This is the same request as GetTypeName, which reads szTypeName instead.
            uint flags = Win32.SHGFI_TYPENAME | Win32.SHGFI_DISPLAYNAME | Win32.SHGFI_USEFILEATTRIBUTES;
            int res = (Win32.SHGetFileInfo(extension, Win32.FILE_ATTRIBUTE_NORMAL,
                ref shf,
                Marshal.SizeOf(shf),
                flags
              ));

            if (res == 0)
            {
                // Returns an empty string, never null, on failure.
                return "";
            }

            return shf.szDisplayName;
        }

        /// <summary>
        /// Return the type name of the specified file. This is the 
        /// same value that is displayed in the Type column in 
        /// explorer and is composed using values from the registry.
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        public static string GetTypeName(string extension)
        {
            Win32.SHFILEINFO shf = new Win32.SHFILEINFO();
            // This is the same request as GetDisplayName, which reads szDisplayName instead.
            uint flags = Win32.SHGFI_TYPENAME | Win32.SHGFI_DISPLAYNAME | Win32.SHGFI_USEFILEATTRIBUTES;
            int res = (Win32.SHGetFileInfo(extension, Win32.FILE_ATTRIBUTE_NORMAL,
                ref shf,
                Marshal.SizeOf(shf),
                flags
              ));

            if (res == 0)
            {
                return "";
            }

            return shf.szTypeName;
        }
    }
}
