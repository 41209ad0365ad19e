/*
 * Turns byte counts into size buckets and display text. AssignToFileGroup picks a FileSizeValue
 * bucket by inclusive upper bounds, and GetFileSizeDisplayName maps that bucket to a label, giving
 * VeryLarge its spaced text. GetFileSizeString separately formats a count with decimal units
 * (1000, not 1024) and uses MakeHumanReadable to round MB and GB values and drop zero fractions.
 */
using System;

namespace talvivia.utils
{
    public class FileSizeHandler
    {
        public static readonly string VERY_LARGE = "Very Large";

        /// <summary>
        /// Assigns the given filesize to a FileSize FileSizeGroup
        /// </summary>
        /// <param name="filesize"></param>
        /// <returns></returns>
        public static FileSizeValue AssignToFileGroup(long filesize)
        {
            // Bounds are inclusive: 50000 is Small and 50001 is Medium. Negative sizes also fall
            // into Small.
            if (filesize <= 50000L)
                return FileSizeValue.Small;
            if (filesize <= 200000L)
                return FileSizeValue.Medium;
            if (filesize <= 1000000L)
                return FileSizeValue.Large;
            if (filesize <= 2000000L)
                return FileSizeValue.VeryLarge;
            return FileSizeValue.Huge;
        }

        public static string GetFileSizeDisplayName(long filesize)
        {
            var fs = AssignToFileGroup(filesize);
            return GetFileSizeDisplayName(fs);
        }
        public static string GetFileSizeDisplayName(FileSizeValue filesize)
        {
            switch (filesize)
            {
                // Only VeryLarge gets a spaced label; every other bucket uses its enum name as
                // text.
                case FileSizeValue.VeryLarge:
                    return VERY_LARGE;
            }
            return filesize.ToString();
        }
        public static string GetFileSizeString(long filesize)
        {
            string suffix = "";
            decimal outbytes;
            if (filesize == 0)
            {
                suffix = " KB";
                outbytes = 0;
            }
            else if (filesize < 1000)
            {
                // Any nonzero size under 1000 bytes, negative counts included, shows as 1 KB, so
                // only an empty file reads 0 KB.
                suffix = " KB";
                outbytes = 1;
            }
            else if (filesize < 1000000)
            {
                suffix = " KB";
                outbytes = (Decimal)filesize / 1000; // make kilobytes
                // Math.Round on a decimal defaults to rounding half to even: 1500 bytes gives 1.5,
                // which rounds to 2 KB, and 2500 gives 2.5, which also rounds to 2 KB.
                outbytes = Math.Round(outbytes);
            }
            else if (filesize < 1000000000)
            {
                suffix = " MB";
                outbytes = (Decimal)filesize / 1000000; // make megabytes
                // Example: 1250000 bytes gives 1.25, which rounds away from zero to one digit,
                // giving 1.3 MB.
                outbytes = MakeHumanReadable(outbytes, 1);
            }
            else if (filesize < 1000000000000)
            {
                suffix = " GB";
                outbytes = (Decimal)filesize / 1000000000; // make gigabytes
                outbytes = MakeHumanReadable(outbytes, 2);
            }
            else
            {
                // Reached for 10^12 bytes or more.
                return "> 1 TB";
            }
            return outbytes.ToString() + suffix;
        }
        /// <summary>
        /// Makes decimals nicer to read
        /// </summary>
        /// <param name="pValue"></param>
        /// <returns>a "nicer" decimal if it's sufficiently close to itself</returns>
        private static decimal MakeHumanReadable(decimal pValue, int pDigits)
        {
            decimal roundedToTwo = Math.Round(pValue, pDigits, MidpointRounding.AwayFromZero);
            // A rounded value with no fraction, such as 2.00, goes through Floor so it prints as
            // "2" instead of "2.00".
            if (decimal.Truncate(roundedToTwo).Equals(roundedToTwo))
            {
                return decimal.Floor(roundedToTwo);
            }
            else
            {
                return roundedToTwo;
            }
        }
    }

}
