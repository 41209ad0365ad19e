using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using Microsoft.Win32;

namespace talvivia.utils
{
	public class FileUtil
	{
    #region Constants

    /// <summary>
    /// Kept below the usual Windows 260-character path limit, with room left for a file name.
    /// </summary>
    public const int MAX_DIR_LENGTH = 238; 
    public const int MAX_FILEPATH_LENGTH = 250;
    #endregion


		private static string[] m_imageTypes = {".jpg", ".jpeg", ".gif", ".bmp", ".png"};
		private static string ELLIPSIS = "...";

    /// <summary>
    /// Turns a file URI into a local path; if that file does not exist, rewrites a "X:rest" path as
    /// "\\Xrest".
    /// </summary>
    public static string TranslateSharedDrivePaths(string pFilePath)
    {
        // If it's already in uri format, transform it back to a path
        try
        {
            var uri = new Uri(pFilePath);
            if (uri.IsFile)
                pFilePath = uri.LocalPath;
        }
        catch (UriFormatException)
        {
            // Expected for local paths.
        }
        
        // Test to see if the path is valid
        try
        {
            var fi = new FileInfo(pFilePath);
            if (fi.Exists) return pFilePath;
        }
        catch (Exception)
        {
            // File doesn't exist on a local path. Try network path.
        }

        // Only the first two pieces are used, so any further colons and the text after them are
        // dropped.
        var components = pFilePath.Split(":".ToCharArray());
        if (components.Length > 1)
        {
            // slice off the first component, which should be a drive letter
            string driveId = components[0];
            string path = components[1];
            if (driveId == null || driveId.Length == 0) return pFilePath;
            return "\\\\" + driveId + path;
        }

        return pFilePath;
    }

    public static bool IsImageType(string pExt)
    {
        foreach (string type in m_imageTypes)
        {
            if (type.Equals(pExt,StringComparison.InvariantCultureIgnoreCase))
                return true;

        }

        return false;
    }
    
    /// <summary>
		/// Creates a unique path by appended numbers to the end of filename until there's no matching file in
		/// the provided directory. Slow, but thorough.
		/// </summary>
		/// <param name="directory">Path to directory.</param>
		/// <param name="filename">String with optional path to file.</param>
		/// <returns>string with full unique path </returns>
		private static string GenerateUniquePath(string directory, string filename, string ext, int maxLength)
		{
            // some protection 
            const int MaxIncrementalPathFix = 10000;

            // Ensure max length is not out of bounds. 
            if (maxLength > MAX_FILEPATH_LENGTH) maxLength = MAX_FILEPATH_LENGTH;

            // Calculate cleaned path to see if filename needs cleaning
            int testPathLength = 2 + directory.Length + ext.Length;

            // filename -> "[filename].[extension]"
            string targetPath = Path.Combine(directory, filename + ext);

            // Start at 1 just to make "filename1" be cooler.
            int num = 1;

            // Keep incrementing the number while the file exists or the path is too long
            while (File.Exists(targetPath) || ((maxLength >= testPathLength) && targetPath.Length > maxLength))
            {
					// Chop off filename if needed and append num and ext
					string numNExt = string.Format("{0}{1}", num, ext);
						// Cuts the name so that directory + separator + name + number + extension
						// fits in maxLength. Example: maxLength 20, directory length 10, "1.txt"
						// gives 20 - (5 + 10 + 1) = 4 characters of name.
						string trimmedFileName = (maxLength >= testPathLength) && targetPath.Length > maxLength ? filename.Substring(0, (maxLength - (numNExt.Length + directory.Length + 1))) : filename;
					
					// Complete name = filename + num + extension
                string numberedFileName = trimmedFileName + numNExt;

                // Replaces the filename at the end of targetPath.
                targetPath = Path.Combine(directory, numberedFileName);

                // Length of the shortest candidate, counting the digits of the next number.
                testPathLength = 1 + directory.Length + ext.Length + (num + 1).ToString().Length;

                // Safety check.
                if (num++ > MaxIncrementalPathFix) break;
            }
            return targetPath;
        }

    /// Ensures that the path doesn't exceed the maximum allowable file size. 
    /// <param name="path"> The path to scrub.</param>
    /// <returns> The resulting path for the file. </returns>  
    /// <see cref="MAX_FILEPATH_LENGTH"/>
    public static string GetCleanedPath(string path)
    {
        // Calculate cleaned path to see if filename needs cleaning
        string dir = Path.GetDirectoryName(path);
        string ext = System.IO.Path.GetExtension(path);
        string fileNameOnly = System.IO.Path.GetFileNameWithoutExtension(path);
        string filename = fileNameOnly + ext;
        int testPathLength = 2 + dir.Length + ext.Length;

        // Truncates only when the file name by itself is longer than the limit and the directory
        // leaves room; a long directory with a short name is passed through unchanged.
        if (MAX_FILEPATH_LENGTH >= testPathLength && filename.Length > MAX_FILEPATH_LENGTH)
        {
            // Chop off filename if needed and append num and ext
            string newFileName = (MAX_FILEPATH_LENGTH >= testPathLength && filename.Length > MAX_FILEPATH_LENGTH) ? fileNameOnly.Substring(0, (MAX_FILEPATH_LENGTH - (ext.Length + dir.Length + 1))) : fileNameOnly;
            path = Path.Combine(dir, (newFileName + ext));
        }
        return path;
    }

		/// Creates a unique path by appended numbers to the end of filename until there's no matching file in
		/// the provided directory. This variation truncates the file name. 
		/// <param name="dir">Path to directory.</param>
		/// <param name="filename">String with optional path to file.</param>
		/// <returns>string with full unique path </returns>
        /// <see cref="MAX_FILEPATH_LENGTH"/>
		public static string GenerateUniquePath(string dir, string filename)
		{
        return GenerateUniquePath(dir, filename, MAX_FILEPATH_LENGTH);
		}


		/// Creates a unique path by appended numbers to the end of filename until there's no matching file in
		/// the provided directory. This variation truncates the file name to the maxLength.
		/// <param name="dir">Path to directory.</param>
		/// <param name="filename">String with optional path to file.</param>
		/// <returns>string with full unique path </returns>
						
		public static string GenerateUniquePath(string dir, string filename, int maxLength)
        {
            // The extension is split off so the number goes before it, giving "report1.txt".
            return GenerateUniquePath(dir, Path.GetFileNameWithoutExtension(filename), Path.GetExtension(filename), maxLength);
        }

    /// <summary>
    /// A GUID name in the temp folder; the file itself is not created.
    /// </summary>
    public static string GetRandomFileFullName()
    {
        Guid guid = Guid.NewGuid();
        string tempFile = guid.ToString();
        tempFile = Path.Combine(Path.GetTempPath(), tempFile);
        return tempFile;
    }

    /// <summary>
    /// Parses a url path of a file located in the one drive relative to the default one drive directory on the user's computer.
    /// </summary>
    /// <param name="rawPath">URL path to be parsed</param>
    /// <returns></returns>
    public static string GetOneDriveFileLocalPath(string rawPath)
    {
        try
        {
            // If the url is a file url, that means we can directly use the file.
            var uri = new Uri(rawPath);
            if (uri.IsFile)
                return rawPath;

            string returnString = string.Empty;

            // If the file is being accessed via HTTP or HTTPS, then we need to figure out how to locate the actual file.

            // Here we're listing out the default keys where the one drive root location can be stoed in the registry.
            var keyPossibilities = new List<string>()
            {
                "OneDriveCommercial",
                "OneDrive",
                "onedrive"
            };


            // Keys are tried in list order, so the commercial folder is preferred when both exist.
            foreach (var key in keyPossibilities)
            {
                using (var environmentalKey = Registry.CurrentUser.OpenSubKey("Environment", false))
                {
                    string oneDriveRoot = environmentalKey?.GetValue(key)?.ToString();
                    if (!string.IsNullOrEmpty(oneDriveRoot) && Directory.Exists(oneDriveRoot) && uri.LocalPath.IndexOf("Documents") >= 0)
                    {
                        // Drops the part of the url up to and including "Documents/", keeping the path below it.
                        var checkPrefix = uri.LocalPath.Substring(uri.LocalPath.IndexOf("Documents") + "Documents/".Length);

                        // Make sure we have a valid return path.
                        if (checkPrefix.Length > 1)
                        {
                            return Path.Combine(oneDriveRoot, checkPrefix.Replace("/", "\\"));
                        }
                    }
                }
            }

            return returnString;
        }
        catch (Exception e)
        {
            Logger.Instance.Error("Error getting local path of the file in one drive.", e);
            return rawPath;
        }
    }

    /// <summary>
    /// Cleans a string by replacing invalid characters in the provided object.
    /// </summary>
    public static string CleanString(string pDirtyString, ICollection<char> pInvalidChars)
    {
      // A null input gives null; each invalid character is replaced by '_', so the length stays
      // the same.
      if (pDirtyString == null) return null;

      StringBuilder outpath = new StringBuilder(pDirtyString);

      for (int i = 0; i < outpath.Length; i++)
      {
        char c = outpath[i];
        if (pInvalidChars.Contains(c))
          outpath[i] = '_';
      }

      return outpath.ToString();
    }

    /// <summary>
    /// Cleans a file path by replacing invalid characters in the provided object.
    /// </summary>
    public static string CleanPathString(string pDirtyPathString)
    {
			// Converts a file URI to a local path first; anything else is cleaned as a plain path.
			try
			{
				var uri = new Uri(pDirtyPathString);
				if (uri.IsFile)
					pDirtyPathString = uri.LocalPath;
			}
			catch (UriFormatException)
			{
				// Expected for local paths.
			}
				
                    string cleanedPath = CleanString(pDirtyPathString, Path.GetInvalidPathChars());

                    // The directory part is only cleaned of invalid path characters; only the file
                    // name gets the stricter file-name set.
                    string directory = Path.GetDirectoryName(cleanedPath);

                    string filename = CleanFileName(Path.GetFileName(cleanedPath));
                    filename = CleanFileName(filename);

                    return Path.Combine(directory, filename);
    }

    /// <summary>
    /// Cleans a file name by replacing invalid characters in the provided object.
    /// </summary>
    public static string CleanFileName(string pDirtyFileName)
    {
      return CleanString(pDirtyFileName, Path.GetInvalidFileNameChars());
    }

    /// <summary>
    /// Deletes every file inside the directory.
    /// </summary>
    /// <param name="path"></param>
    public static void PurgeDirectory(string path)
    {
      PurgeDirectory(path, null, null);
    }

    /// <summary>
    /// Deletes files in a directory older than a certain date.
    /// </summary>
    /// <param name="path"></param>
    /// <param name="deletionWindowEnd"></param>
    public static void PurgeDirectory(string path, DateTime deletionWindowEnd)
    {
      PurgeDirectory(path, deletionWindowEnd, null);
    }

    /// <summary>
    /// Deletes files in a directory older than a certain date, specifiying certain subDirs that should
    /// not be deleted.
    /// </summary>
    /// <param name="path"></param>
    /// <param name="deletionWindowEnd"></param>
    public static void PurgeDirectory(string path, DateTime? deletionWindowEnd, params string[] keepSubDirs)
    {
      if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path", "path provided to PurgeDirectory is null or empty");

      DirectoryInfo dirInfo = new DirectoryInfo(path);

      // A missing directory is not an error; nothing is logged or deleted.
      if (!dirInfo.Exists) return;

      Logger.Instance.Info("Purging " + dirInfo);
      PurgeDirectory(dirInfo, deletionWindowEnd, keepSubDirs);
    }

    private static void PurgeDirectory(DirectoryInfo dir, DateTime? deletionWindowEnd, ICollection<string> keepSubDirs)
    {
      try
      {
        // Recursively delete all files.
        FileInfo[] files = dir.GetFiles("*.*", SearchOption.AllDirectories);
        foreach (FileInfo file in files)
        {
          try
          {
            if (deletionWindowEnd == null || file.LastWriteTime < deletionWindowEnd)
            {
              DeleteFileWithReadOnly(file);
            }
          }
          catch (UnauthorizedAccessException uae)
          {
            Logger.Instance.Info("Unable to access file '" + file + "' to purge it: " + uae);
          }
          catch (Exception e)
          {
            Logger.Instance.Error("Unexpected error trying to purge file '" + file + "' : " + e);
          }
        }
        // Now delete all directories in reverse order (so deepest sub directories first)
        DirectoryInfo[] dirs = dir.GetDirectories("*", SearchOption.AllDirectories);
        // GetDirectories lists parents before their children, so reversing deletes the deepest
        // directories first; Delete() without recursion fails on any directory that still holds
        // files.
        Array.Reverse(dirs);
        foreach (DirectoryInfo subDir in dirs)
        {
          try
          {
            if (keepSubDirs == null || !keepSubDirs.Contains(subDir.FullName))
            {
              subDir.Delete();
            }
          }
          catch (UnauthorizedAccessException uae)
          {
            Logger.Instance.Info("Unable to delete directory '" + subDir + "' : " + uae);
          }
          catch (Exception)
          {
            // There's no good way to check if the directory is empty in advance, and if we do do
            // that then we're racing against other possible creators of other files in the dir, so
            // suppress exceptions here.
          }
        }
      }
      catch (Exception e)
      {
        Logger.Instance.Error("Unable to purge dir '" + dir + "' : " + e);
      }
    }

    /// <summary>
    /// Clears the read-only flag and tries once more only if the first try was refused and the flag
    /// was set. Otherwise, or if the retry fails, the original exception is rethrown.
    /// </summary>
    private static void DeleteFileWithReadOnly(FileInfo file)
    {
      try
      {
        file.Delete();
      }
      catch (UnauthorizedAccessException)
      {
        FileAttributes attributes = file.Attributes;
        if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
        {
          attributes &= ~FileAttributes.ReadOnly;
          file.Attributes = attributes;
          try
          {
            file.Delete();
            return; // delete worked!
          }
          catch
          {
            // (There could be multiple reasons for the fail... we don't care.)
            // Fall through to rethrow the original exception
          }
        }
        throw;
      }
    }

    /// <summary>
    /// Deletes all files in the given directory.
    /// </summary>
    /// <param name="pDirName"></param>
    public static void DeleteDirectoryFiles(string pDirName)
    {
      DeleteDirectoryFiles(new DirectoryInfo(pDirName));
    }

    /// <summary>
    /// Deletes all files in the given directory.
    /// </summary>
    /// <param name="pDir"></param>
    public static void DeleteDirectoryFiles(DirectoryInfo pDir)
    {
      if ((pDir != null) && (pDir.Exists))
      {
        FileInfo[] files = pDir.GetFiles("*", SearchOption.TopDirectoryOnly);
        // Only the top level is affected; subdirectories and their files remain.
        DeleteDirectoryFiles(files);
      }
    }

    /// <summary>
    /// Deletes all files in the given directory.
    /// </summary>
    /// <param name="pFiles"></param>
    public static void DeleteDirectoryFiles(params FileInfo[] pFiles)
    {
      if (pFiles != null)
      {
        foreach (FileInfo file in pFiles)
        {
          try
          {
            DeleteFileWithReadOnly(file);
          }
          catch (Exception e)
          {
            Logger.Instance.Error(String.Format("DeleteDirectoryFiles error deleting file '{0}': {1}", file.FullName, e));
          }
        }
      }
    }

    /// <summary>
    /// Shortens an overlong path to the limit, keeping the extension, and deletes any existing file
    /// at the shortened name, which will be overwritten.
    /// </summary>
    public static string CheckPathLength(string pFileName)
    {
      if (pFileName.Length > MAX_FILEPATH_LENGTH)
      {
        var ext = Path.GetExtension(pFileName);
        // Example: a limit of 250 and ".txt" keep 243 characters, then "...", then ".txt".
        pFileName = pFileName.Substring(0, (MAX_FILEPATH_LENGTH - ext.Length - ELLIPSIS.Length)) + ELLIPSIS + ext;
        if (File.Exists(pFileName)) File.Delete(pFileName);
      }
      return pFileName;
    }

    /// <summary>
    /// Checks the provided filename for duplicate extensions.
    ///  Currently fixes/removes duplicates of 
    ///   #.htm
    ///   #.html
    /// </summary>
    /// <param name="pFileName"></param>
    /// <returns></returns>
    public static string CheckDuplicateExtensionName(string pFileName)
    {
      try
      {
        string ext = Path.GetExtension(pFileName);
        string fname = Path.GetFileNameWithoutExtension(pFileName);
        if (ext.ToLower() == ".html")
        {
          if (fname.ToLower().EndsWith(".htm"))
          {
            fname = fname.Substring(0, fname.Length - 4);
          }
          else if (fname.ToLower().EndsWith(".html"))
          {
            fname = fname.Substring(0, fname.Length - 5);
          }
        }
        else if (fname.ToLower().EndsWith(ext.ToLower()))
        {
          fname = fname.Substring(0, fname.Length - ext.Length);
        }
        return fname + ext;
      }
      catch (Exception exc)
      {
        Logger.Instance.Error("Error checking file extension.", exc);
        return pFileName;
      }
    }

    public static string FileNameTimeStamp
		{
			get
			{
        DateTime timeStamp = DateTime.Now;
        // An ISO sortable timestamp with ':' replaced, since colons are not allowed in Windows
        // file names. The milliseconds are not zero-padded.
        string stamp = timeStamp.ToString("s", DateTimeFormatInfo.InvariantInfo) + "." + timeStamp.Millisecond.ToString();
				stamp = stamp.Replace(':','-');
				
				return stamp;
			}
		}
	}
}
