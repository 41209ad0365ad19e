/*
 * Copies a stream byte by byte until ReadByte returns -1 and returns the number of bytes copied.
 * The path overload creates or truncates the file and copies into it.
 */
using System.IO;

namespace talvivia.utils
{
    public static class StreamUtils
    {
        public static long Pipe(Stream input, Stream output)
        {
            long written = 0;
            int b = -1;
            while ((b = input.ReadByte()) != -1)
            {
                output.WriteByte((byte)b);
                ++written;
            }

            return written;
        }

        public static long Pipe(Stream input, string outputpath)
        {
            using (FileStream fs = new FileStream(outputpath, FileMode.Create))
            {
                return Pipe(input, fs);
            }
        }
    }
}
