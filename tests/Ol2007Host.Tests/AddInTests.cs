using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Outlook;
using talvivia.delta4n;
using talvivia.rms;
using Xunit;

namespace Ol2007Host.Tests
{
    /// <summary>
    /// The add-in started once, as the stand-in Outlook starts it, against the RMS stand-in
    /// serving two apps for host ol2007.
    /// </summary>
    public class AddInFixture : IDisposable, IServiceProvider, Microsoft.Office.Interop.Outlook.Application
    {
        /// <summary>
        /// A new random folder for each fixture, so that runs never share delta or RMS files.
        /// </summary>
        public readonly string Base = Path.Combine(Path.GetTempPath(), "ol-" + Guid.NewGuid().ToString("N"));
        public readonly RmsServer Server;
        public readonly ThisAddIn AddIn;
        public readonly Ribbon Ribbon;

        /// <summary>
        /// Written as each app's bootstrap_ol2007.py. deploy() adds a customUI fragment whose group
        /// id and button tag carry the app's ID, so the two apps give groups g_appA and g_appB.
        /// Callback functions are named after the ribbon callback plus the control id, such as
        /// GetLabel_btn. The script expects t_host, t_app_info and t_logger to be set in its scope.
        /// </summary>
        const string APP =
            "from talvivia.delta4n import IDeployer\n" +
            "def deploy():\n" +
            "    t_host.Delta.Get[IDeployer]().AddData('Microsoft.Outlook.Explorer', t_app_info.ID, '<customUI><ribbon><tabs><tab idMso=\"TabMail\"><group id=\"g_{0}\"><button id=\"btn\" tag=\"{0}\" getLabel=\"GetLabel\"/></group></tab></tabs></ribbon></customUI>'.format(t_app_info.ID))\n" +
            "def undeploy():\n" +
            "    t_logger.Info('undeployed ' + t_app_info.ID)\n" +
            "def GetLabel_btn(control):\n" +
            "    return control.Tag + ' label'\n" +
            "def OnAction_tgl(control, pressed):\n" +
            "    t_host.Delta.Get[IDeployer]().AddData('clicks', t_app_info.ID, pressed)\n" +
            "def GetItemLabel_gal(control, index):\n" +
            "    return 'item %d of %s' % (index, control.Tag)\n";

        public AddInFixture()
        {
            foreach (string id in new[] { "appA", "appB" })
            {
                // Laid out as RMS/HOST/APP, so the server lists exactly appA and appB for host
                // ol2007.
                Directory.CreateDirectory(Path.Combine(Base, "rms", "ol2007", id));
                File.WriteAllText(Path.Combine(Base, "rms", "ol2007", id, "bootstrap_ol2007.py"), APP);
            }
            Server = new RmsServer(Path.Combine(Base, "rms"));
            Server.Start();
            // Set before the add-in is made. The tests expect the add-in's files under
            // delta/ol2007.
            Environment.SetEnvironmentVariable("LANLABEX_DELTA", DeltaFolder("delta"));
            AddIn = new ThisAddIn(new Factory(), this);
            AddIn.HostStartup();
            // The tests call the callbacks on this object directly, so the cast fails if the
            // service is of any other type.
            Ribbon = (Ribbon)AddIn.HostRequestService(typeof(IRibbonExtensibility).GUID);
        }

        /// <summary>A delta folder with server-conf.xml pointing at 127.0.0.1.</summary>
        public string DeltaFolder(string pName)
        {
            string dir = Path.Combine(Base, pName);
            Directory.CreateDirectory(Path.Combine(dir, "Conf"));
            File.WriteAllText(Path.Combine(dir, "Conf", "server-conf.xml"), "<ServerConfig><Server>127.0.0.1</Server></ServerConfig>");
            return dir;
        }

        public object GetService(Type pServiceType)
        {
            // The fixture answers every service type with itself, including the Outlook
            // Application it implements.
            return this;
        }

        public void Dispose()
        {
            // The add-in is shut down before the server stops.
            AddIn.HostShutdown();
            Server.Stop();
        }
    }

    public class Control : IRibbonControl
    {
        public string Id { get; set; }
        public string Tag { get; set; }
        public object Context { get { return null; } }
    }

    public class AddInTests : IClassFixture<AddInFixture>
    {
        private readonly AddInFixture mFixture;

        public AddInTests(AddInFixture pFixture)
        {
            mFixture = pFixture;
        }

        [Fact]
        public void StartupCreatesDeltaSyncsAndDeploys()
        {
            IDeltaMap delta = mFixture.AddIn.Delta;
            // One deployed app for each app folder the server lists.
            Assert.Equal(2, delta.Get<IDeployer>().GetDeltaApplications().Count);
            string home = Path.Combine(mFixture.Base, "delta", "ol2007");
            Assert.True(File.Exists(Path.Combine(home, "manifest_server.xml")));
            Assert.Contains("End of start up", File.ReadAllText(Path.Combine(home, "startup.log")));
        }

        [Fact]
        public void GetCustomUIMergesTheAppsXml()
        {
            var doc = new XmlDocument();
            doc.LoadXml(mFixture.Ribbon.GetCustomUI("Microsoft.Outlook.Explorer"));
            Assert.Equal(1, doc.SelectNodes("//tab").Count);
            // Both apps add their group to the same TabMail tab, so one tab holds two groups. A
            // ribbon id no app added data for gives an empty string.
            Assert.Equal(2, doc.SelectNodes("//tab[@idMso='TabMail']/group").Count);
            Assert.Equal(string.Empty, mFixture.Ribbon.GetCustomUI("Microsoft.Outlook.Mail.Read"));
        }

        [Fact]
        public void CallbacksReachTheTaggedAppsFunctions()
        {
            // The tag picks the app and the id picks the function: Tag appB with Id btn runs
            // appB's GetLabel_btn, giving "appB label".
            Assert.Equal("appB label", mFixture.Ribbon.GetLabel(new Control { Id = "btn", Tag = "appB" }));
            mFixture.Ribbon.OnAction(new Control { Id = "tgl", Tag = "appA" }, true);
            // OnAction_tgl stored pressed under "clicks" for appA, so reading it back gives true.
            Assert.Equal(true, mFixture.AddIn.Delta.Get<IDeployer>().GetData("clicks", "appA"));
            // Index 2 and tag appA go through 'item %d of %s' to give "item 2 of appA".
            Assert.Equal("item 2 of appA", mFixture.Ribbon.GetItemLabel(new Control { Id = "gal", Tag = "appA" }, 2));
            // A tag that names no deployed app ends in a NullReferenceException.
            Assert.Throws<NullReferenceException>(() => mFixture.Ribbon.GetLabel(new Control { Id = "btn", Tag = "nobody" }));
        }

        [Fact]
        public void TheHostProgramPrintsTheRibbonClicksAndShutsDown()
        {
            // The child process gets its own delta folder, so it does not share files with the
            // fixture's add-in. It still uses the fixture's server.
            string delta = mFixture.DeltaFolder("hosted");
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OutlookHost.exe") + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            start.EnvironmentVariables["LANLABEX_DELTA"] = delta;
            using (Process host = Process.Start(start))
            {
                // Both apps' buttons have the id "btn" and no onAction, so this click only prints
                // that there is no such control. Closing input afterwards makes the host shut
                // down.
                host.StandardInput.WriteLine("btn");
                host.StandardInput.Close();
                // Output is read to the end before waiting, so a full output pipe cannot block the
                // child process.
                string output = host.StandardOutput.ReadToEnd();
                Assert.True(host.WaitForExit(60000));
                // The host prints a get-callback line for each tagged button, one per app; this
                // checks appA's.
                Assert.Contains("btn getLabel = appA label", output);
                Assert.Contains("== shut down", output);
            }
            // Each app's undeploy() logs through t_logger, and the test expects those lines in
            // guest.log.
            string guest = File.ReadAllText(Path.Combine(delta, "ol2007", "guest.log"));
            Assert.Contains("undeployed appA", guest);
            Assert.Contains("undeployed appB", guest);
        }
    }
}
