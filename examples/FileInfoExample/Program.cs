/*
 * For each path argument, prints the file's hash, size group, size string, cleaned path and a
 * unique path in the same directory; returns 1 when no path is given.
 */
using System;
using System.IO;
using talvivia.utils;

namespace talvivia.examples
{
    /// <summary>
    /// Prints what talviviautils computes for each file path given on the command line.
    /// </summary>
    public class Program
    {
        public static int Main(string[] pArgs)
        {
            if (pArgs.Length == 0)
            {
                Console.WriteLine("usage: mono FileInfoExample.exe FILE...");
                return 1;
            }
            foreach (string path in pArgs)
            {
                // FileInfo.Length throws for a missing file, so one bad path ends the run, and the
                // paths after it are never printed.
                long size = new FileInfo(path).Length;
                Console.WriteLine(path);
                Console.WriteLine("  MD5:          " + FileHash.HashFile(path));
                Console.WriteLine("  size group:   " + FileSizeHandler.GetFileSizeDisplayName(size));
                Console.WriteLine("  size:         " + FileSizeHandler.GetFileSizeString(size));
                Console.WriteLine("  cleaned path: " + FileUtil.GetCleanedPath(FileUtil.CleanPathString(path)));
                // The directory is taken from the full path, so a bare file name resolves against
                // the current directory instead of giving an empty directory.
                Console.WriteLine("  unique copy:  " + FileUtil.GenerateUniquePath(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFileName(path)));
            }
            return 0;
        }
    }
}
