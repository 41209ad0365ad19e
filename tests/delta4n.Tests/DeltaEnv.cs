using System;
using System.ComponentModel;
using System.IO;
using talvivia.delta4n;
using talvivia.rms;

namespace talvivia.delta4n.Tests
{
    /// <summary>
    /// LANLABEX_DELTA set to a temp folder, server-conf.xml there pointing at 127.0.0.1, and the
    /// RMS stand-in serving a data folder of apps made by the test.
    /// </summary>
    public class DeltaEnv : IDisposable, IHost, ISynchronizeInvoke
    {
        public readonly string Base = Path.Combine(Path.GetTempPath(), "delta-" + Guid.NewGuid().ToString("N"));
        public readonly string Data;
        public readonly RmsServer Server;
        public IDeltaMap Delta { get; set; }

        public DeltaEnv()
        {
            Data = Path.Combine(Base, "rms");
            Directory.CreateDirectory(Path.Combine(Base, "Conf"));
            File.WriteAllText(Path.Combine(Base, "Conf", "server-conf.xml"), "<ServerConfig><Server>127.0.0.1</Server></ServerConfig>");
            Environment.SetEnvironmentVariable("LANLABEX_DELTA", Base);
            Server = new RmsServer(Data);
            Server.Start();
        }

        /// <summary>
        /// An app folder on the RMS stand-in whose bootstrap for pHost is pBootstrap; added again,
        /// its file is a second newer, so the app has a new version.
        /// </summary>
        public void AddApp(string pHost, string pID, string pBootstrap)
        {
            string dir = Path.Combine(Data, pHost, pID);
            string file = Path.Combine(dir, "bootstrap_" + pHost + ".py");
            Directory.CreateDirectory(dir);
            DateTime before = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.MinValue;
            File.WriteAllText(file, pBootstrap);
            if (before != DateTime.MinValue) File.SetLastWriteTimeUtc(file, before.AddSeconds(1));
        }

        public string LogConfig
        {
            get { return Path.Combine(Base, "Conf", Common.LOG4NET_CONFIG_FILE_NAME); }
        }

        public void Dispose()
        {
            Server.Stop();
            log4net.LogManager.Shutdown();
            try { Directory.Delete(Base, true); } catch (IOException) { }
        }

        public bool InvokeRequired { get { return false; } }
        public IAsyncResult BeginInvoke(Delegate pMethod, object[] pArgs) { throw new NotSupportedException(); }
        public object EndInvoke(IAsyncResult pResult) { throw new NotSupportedException(); }
        public object Invoke(Delegate pMethod, object[] pArgs) { return pMethod.DynamicInvoke(pArgs); }
    }
}
