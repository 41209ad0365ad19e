/*
 * Gives each test its own temp folder, named with a GUID so parallel tests don't share one, and a
 * helper to seed files in it.
 */
using System;
using System.IO;

namespace talvivia.utils.Tests
{
    /// <summary>
    /// A temp folder of the test's own, deleted on dispose.
    /// </summary>
    public class TestDir : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tv-" + Guid.NewGuid().ToString("N"));

        public TestDir()
        {
            Directory.CreateDirectory(Path);
        }

        public string File(string pName, string pText)
        {
            string path = System.IO.Path.Combine(Path, pName);
            // pName may contain subfolders, so the parent folder is created first.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, pText);
            return path;
        }

        public void Dispose()
        {
            // A folder that is still locked is left behind rather than failing the test.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
