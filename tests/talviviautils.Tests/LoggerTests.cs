/*
 * Tests the Logger singleton's file handling: the main log file, including a missing parent folder
 * and a relative name, and a side usage log redirected by its own setter under a log4net
 * configuration. The main log test clears LogFile again because the singleton keeps its setting
 * across tests.
 */
using System.IO;
using System.Xml;
using log4net.Config;
using Xunit;

namespace talvivia.utils.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LogMessageWritesToLogFileAndGetLastErrorReadsItBack()
        {
            using (var dir = new TestDir())
            {
                // The sub folder does not exist yet, so logging has to create it.
                string log = Path.Combine(dir.Path, "sub", "app.log");
                Logger.Instance.LogFile = log;
                Logger.Instance.LogMessage("first entry", "INFO");
                string last = Logger.Instance.GetLastError();
                Logger.Instance.LogFile = null;

                // Entries carry the level in brackets followed by " - ".
                Assert.Contains("[INFO] - ", File.ReadAllText(log));
                Assert.Contains("first entry", last);

                string cwd = System.Environment.CurrentDirectory;
                // The working folder is moved into the temp folder so a relative log file lands
                // there; the name itself is kept as given rather than expanded.
                System.Environment.CurrentDirectory = dir.Path;
                try
                {
                    Logger.Instance.LogFile = "bare.log";
                    Assert.Equal("bare.log", Logger.Instance.LogFile);
                    Logger.Instance.LogFile = null;
                }
                finally
                {
                    System.Environment.CurrentDirectory = cwd;
                }
            }
        }

        [Fact]
        public void SideLogsFollowTheirFileSetters()
        {
            using (var dir = new TestDir())
            {
                var doc = new XmlDocument();
                doc.LoadXml("<log4net><appender name='Usage' type='log4net.Appender.RollingFileAppender'>"
                    + "<file value='" + Path.Combine(dir.Path, "ignored.log") + "'/><layout type='log4net.Layout.PatternLayout'><conversionPattern value='%message%newline'/></layout></appender>"
                    + "<logger name='Usage'><level value='ALL'/><appender-ref ref='Usage'/></logger></log4net>");
                // UsageFile overrides the configured file, so the message has to appear in
                // usage.log.
                XmlConfigurator.Configure(doc.DocumentElement);
                string usage = Path.Combine(dir.Path, "usage.log");

                Logger.Instance.UsageFile = usage;
                Logger.Instance.Usage("clicked send");
                // Shutdown flushes and closes the appenders, so the file is complete before it is
                // read.
                log4net.LogManager.Shutdown();

                Assert.Contains("clicked send", File.ReadAllText(usage));
            }
        }
    }
}
