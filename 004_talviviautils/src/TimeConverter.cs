/*
 * Converts between Java epoch milliseconds and DateTime: one millisecond is 10000 ticks, offset by
 * the ticks of JAVA_BIRTH. Conversion to Java time goes through UTC, and conversion back yields
 * local time.
 */
using System;

namespace talvivia.utils
{
    public class TimeConverter
    {
        public static readonly DateTime JAVA_BIRTH = new DateTime(1970, 1, 1);
        public static readonly DateTime JAVA_BIRTH_LOCAL_TIME = JavaTimeToMicrosoftTime(0);

        public static long JavaTimeNow()
        {
            return MicrosoftTimeToJavaTime(DateTime.Now);
        }

        public static DateTime JavaTimeToMicrosoftTime(long javaMilliSecs)
        {
            // Example: 1000 ms becomes 10,000,000 ticks, one second after JAVA_BIRTH.
            long msTime = javaMilliSecs * 10000L;
            long javaBirthTicks = msTime + JAVA_BIRTH.Ticks;
            DateTime msBirthTime = new DateTime(javaBirthTicks);

            // local adjust
            msBirthTime = msBirthTime.ToLocalTime();

            return msBirthTime;
        }

        public static long MicrosoftTimeToJavaTime(DateTime msTime)
        {
            msTime = msTime.ToUniversalTime();
            long msTicksToBirth = msTime.Ticks - JAVA_BIRTH.Ticks;
            long msTicksToJavaMSecs = msTicksToBirth / 10000;

            return msTicksToJavaMSecs;
        }
    }
}
