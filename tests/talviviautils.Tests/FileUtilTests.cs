/*
 * Tests FileUtil's path helpers against real folders: unique-name numbering and length capping,
 * name and path cleaning, OneDrive URL mapping through the per-user Environment registry key, and
 * purging and deleting folder contents. Each filesystem check works inside a TestDir. The registry
 * check restores the OneDrive value it overwrote.
 */
using System.IO;
using Xunit;

namespace talvivia.utils.Tests
{
    public class FileUtilTests
    {
        [Fact]
        public void UniquePathNumbersAndTruncates()
        {
            using (var dir = new TestDir())
            {
                // A free name comes back unchanged; once the file exists, a counter is inserted
                // before the extension.
                Assert.Equal(Path.Combine(dir.Path, "report.txt"), FileUtil.GenerateUniquePath(dir.Path, "report.txt"));
                dir.File("report.txt", "x");
                Assert.Equal(Path.Combine(dir.Path, "report1.txt"), FileUtil.GenerateUniquePath(dir.Path, "report.txt"));

                // Capping the path at 20 characters past the folder leaves 19 for the name after
                // the separator: 14 a characters, the counter 1 and .txt. The counter appears even
                // though no file of that name exists.
                string unique = FileUtil.GenerateUniquePath(dir.Path, new string('a', 60) + ".txt", dir.Path.Length + 20);
                Assert.Equal(dir.Path.Length + 20, unique.Length);
                Assert.EndsWith("1.txt", unique);
            }
        }

        [Fact]
        public void CleaningAndShortening()
        {
            Assert.Equal("a_b.txt", FileUtil.CleanFileName("a/b.txt"));
            Assert.Equal(Path.Combine("/tmp/x", "a_b"), FileUtil.CleanPathString("file:///tmp/x/a\0b"));
            string longName = "/tmp/" + new string('n', 300) + ".txt";
            // Both long-path helpers cut to exactly MAX_FILEPATH_LENGTH; CheckPathLength also
            // keeps the extension behind an ellipsis.
            Assert.Equal(FileUtil.MAX_FILEPATH_LENGTH, FileUtil.GetCleanedPath(longName).Length);
            string checkedPath = FileUtil.CheckPathLength(longName);
            Assert.Equal(FileUtil.MAX_FILEPATH_LENGTH, checkedPath.Length);
            Assert.EndsWith("....txt", checkedPath);
            // A doubled extension collapses to the last one even when the first differs, as .htm
            // before .html shows.
            Assert.Equal("page.html", FileUtil.CheckDuplicateExtensionName("page.htm.html"));
            Assert.Equal("a.pdf", FileUtil.CheckDuplicateExtensionName("a.pdf.pdf"));
            // Extension matching ignores case.
            Assert.True(FileUtil.IsImageType(".PNG"));
        }

        [Fact]
        public void OneDrivePathFromTheEnvironmentKey()
        {
            using (var dir = new TestDir())
            using (var env = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Environment"))
            {
                // The previous value is saved so the finally block can restore it, or delete the
                // value if there was none.
                object old = env.GetValue("OneDrive");
                env.SetValue("OneDrive", dir.Path);
                try
                {
                    // The segment after the host and the Documents folder are dropped, and the
                    // rest is placed under the OneDrive folder.
                    Assert.Equal(Path.Combine(dir.Path, "plans\\q1.docx"), FileUtil.GetOneDriveFileLocalPath("https://d.docs.live.net/abc/Documents/plans/q1.docx"));
                    // Non-OneDrive URLs pass through unchanged, while OneDrive URLs outside
                    // Documents map to an empty string.
                    Assert.Equal("file:///tmp/a.txt", FileUtil.GetOneDriveFileLocalPath("file:///tmp/a.txt"));
                    Assert.Equal("", FileUtil.GetOneDriveFileLocalPath("https://d.docs.live.net/abc/Pictures/q1.png"));
                }
                finally
                {
                    if (old == null) env.DeleteValue("OneDrive"); else env.SetValue("OneDrive", old);
                }
            }
        }

        [Fact]
        public void PurgeKeepsListedFoldersAndDeleteTouchesTopLevelOnly()
        {
            using (var dir = new TestDir())
            {
                dir.File("a/old.txt", "1");
                dir.File("keep/k.txt", "2");
                // A listed folder survives the purge but its contents do not; unlisted folders are
                // removed entirely.
                FileUtil.PurgeDirectory(dir.Path, null, Path.Combine(dir.Path, "keep"));
                Assert.False(Directory.Exists(Path.Combine(dir.Path, "a")));
                Assert.True(Directory.Exists(Path.Combine(dir.Path, "keep")));
                Assert.False(File.Exists(Path.Combine(dir.Path, "keep", "k.txt")));

                dir.File("top.txt", "3");
                dir.File("keep/inner.txt", "4");
                // Only files directly in the folder are removed; files in subfolders stay.
                FileUtil.DeleteDirectoryFiles(dir.Path);
                Assert.False(File.Exists(Path.Combine(dir.Path, "top.txt")));
                Assert.True(File.Exists(Path.Combine(dir.Path, "keep", "inner.txt")));
            }
        }
    }
}
