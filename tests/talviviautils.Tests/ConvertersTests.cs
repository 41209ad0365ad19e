/*
 * Exercises the static helpers of talvivia.utils with one behaviour per assertion: hex and hash
 * conversion, XML and binary serialization, file-size grouping and text, epoch time conversion, a
 * nested scope flag, stream piping, finalizer waiting and URL patterns. Checks that touch files
 * run inside a TestDir, so their files are removed with it. The hash and copy checks use the same
 * file, which ties CopyFile's return value to what HashFile gives.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace talvivia.utils.Tests
{
    /// <summary>
    /// Marked serializable for the binary path; public fields and the implicit parameterless
    /// constructor let XmlSerializer handle it too.
    /// </summary>
    [Serializable]
    public class Sample
    {
        public string Name;
        public int Count;
    }

    public class ConvertersTests
    {
        [Fact]
        public void HexBothWays()
        {
            byte[] bytes = { 0x00, 0x7F, 0xAB, 0xFF };
            Assert.Equal("007FABFF", HexByteConverter.ByteArrayToUndelimitedHex(bytes));
            // The delimiter follows every byte, including the last, so four bytes give four
            // dashes.
            Assert.Equal("00-7F-AB-FF-", HexByteConverter.ByteArrayToHex(bytes, '-'));
            // Parsing accepts mixed-case digits, while the formatters above emit upper case.
            Assert.Equal(bytes, HexByteConverter.HexToByteArray("007fabFF"));
            Assert.Equal("80", HexByteConverter.ByteToHexBroken(0x00));
        }

        [Fact]
        public void HashesOfFilesStreamsAndStrings()
        {
            using (var dir = new TestDir())
            {
                string file = dir.File("a.txt", "abc");
                Assert.Equal("900150983CD24FB0D6963F7D28E17F72", FileHash.HashFile(file));
                // CopyFile returns the digest of what it copied, which must match hashing the
                // source.
                Assert.Equal(FileHash.HashFile(file), FileHash.CopyFile(file, Path.Combine(dir.Path, "b.txt")));
                Assert.Equal("abc", File.ReadAllText(Path.Combine(dir.Path, "b.txt")));
            }
            // The digest is the same as for the file holding abc, so the parts are hashed joined
            // with no separator and the empty part adds nothing.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", MD5StringHash.ComputeHash("a", "b", "c", ""));
            // A null params array gives an empty string, not an exception.
            Assert.Equal("", MD5StringHash.ComputeHash(null));
        }

        [Fact]
        public void SerializersRoundTrip()
        {
            var item = new Sample { Name = "n", Count = 3 };
            Assert.Equal(3, Serializers.XmlDeserialize<Sample>(Serializers.XmlSerialize(item)).Count);
            Assert.Equal("n", Serializers.BinaryDeserialize<Sample>(Serializers.BinarySerialize(item)).Name);
            using (var dir = new TestDir())
            {
                string path = Path.Combine(dir.Path, "s.xml");
                Serializers.XmlSerializeToFile(item, path);
                Assert.Equal("n", Serializers.XmlDeserializeFromFile<Sample>(path).Name);
                // Serializing null fails, and the next line shows the failure leaves the earlier
                // file readable and unchanged.
                Assert.ThrowsAny<Exception>(() => Serializers.XmlSerializeToFile(null, path));
                Assert.Equal("n", Serializers.XmlDeserializeFromFile<Sample>(path).Name);
            }
        }

        [Fact]
        public void FileSizeThresholdsAndStrings()
        {
            // The lower group keeps its boundary: 50000 is still Small and one byte more is
            // Medium.
            Assert.Equal(FileSizeValue.Small, FileSizeHandler.AssignToFileGroup(50000));
            Assert.Equal(FileSizeValue.Medium, FileSizeHandler.AssignToFileGroup(50001));
            Assert.Equal(FileSizeValue.Large, FileSizeHandler.AssignToFileGroup(1000000));
            // Likewise 2000000 is the last Very Large size.
            Assert.Equal("Very Large", FileSizeHandler.GetFileSizeDisplayName(2000000));
            Assert.Equal("Huge", FileSizeHandler.GetFileSizeDisplayName(2000001));
            // Sizes below a kilobyte still read as 1 KB, and units step by 1000, not 1024: 1500000
            // bytes gives 1.5 MB.
            Assert.Equal("1 KB", FileSizeHandler.GetFileSizeString(1));
            Assert.Equal("2 KB", FileSizeHandler.GetFileSizeString(2500));
            Assert.Equal("1.5 MB", FileSizeHandler.GetFileSizeString(1500000));
            Assert.Equal("2 GB", FileSizeHandler.GetFileSizeString(2000000000));
            // The long literal needs an overload that takes a long, and at a trillion bytes the
            // text switches to the capped form.
            Assert.Equal("> 1 TB", FileSizeHandler.GetFileSizeString(1000000000000));
        }

        [Fact]
        public void TimeFlagsStreamsFinalizersAndPatterns()
        {
            DateTime now = new DateTime(2020, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            // Milliseconds since the Unix epoch for a UTC instant.
            Assert.Equal(1588334400000L, TimeConverter.MicrosoftTimeToJavaTime(now));
            // The reverse conversion is brought to UTC before comparing, so the check holds
            // whether it returns local or UTC time.
            Assert.Equal(now, TimeConverter.JavaTimeToMicrosoftTime(1588334400000L).ToUniversalTime());

            var flag = new DisposableBool();
            // Leaving the nested scope keeps the flag set and only disposing the outer scope
            // clears it, so Begin has to track depth rather than flip a bool.
            using (flag.Begin())
            {
                using (flag.Begin()) { }
                Assert.True(flag);
            }
            Assert.False(flag);

            var output = new MemoryStream();
            // Pipe returns the number of bytes copied.
            Assert.Equal(3, StreamUtils.Pipe(new MemoryStream(Encoding.ASCII.GetBytes("xyz")), output));
            // True means pending finalizers finished within the 5000 ms timeout.
            Assert.True(GCFinalizer.WaitForPendingFinalizers(5000));
            // A thousand zero-timeout waits, each followed by a one-millisecond sleep, give that
            // race many chances; an interrupt landing here would throw ThreadInterruptedException
            // from Sleep.
            for (int i = 0; i < 1000; i++)
            {
                GCFinalizer.WaitForPendingFinalizers(0); // its timer races the wait: no interrupt may reach the sleep
                System.Threading.Thread.Sleep(1);
            }

            // Anchored, so the whole link must match; the domain check below is unanchored and
            // only needs a match somewhere in the URL.
            Assert.Matches("^" + NetworkHelper.TAMALELINK + "$", "lanlabex://app?id=7");
            Assert.True(Regex.IsMatch("http://127.0.0.1:8080/tweb", "^" + NetworkHelper.URLINIPFORMAT + "$"));
            Assert.True(Regex.IsMatch("https://rms.example.com/tweb", NetworkHelper.URLINDOMAINNAMEFOMRAT));
        }
    }
}
