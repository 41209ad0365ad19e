/*
 * Runs the delta runtime end to end against the local RMS server that DeltaEnv starts. Each test
 * creates apps on the server, builds a delta through DeltaFactory, pulls the apps with the
 * ITransfer and then runs their Python bootstraps through the Deployer. The bootstraps call back
 * into the deployer through t_host.Delta and log through t_logger. The tests therefore read the
 * deployer's 'cat' data and the guest.log under the host folder to see which deploy and undeploy
 * hooks ran, and in what order. Every path the tests check lies under the temp folder that
 * DeltaEnv puts in LANLABEX_DELTA, so DeltaEnv has to exist before the config and base directories
 * are looked up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using talvivia.delta4n.deployer;
using talvivia.delta4n.env;
using talvivia.delta4n.transfer;
using talvivia.schema.delta;
using Xunit;

namespace talvivia.delta4n.Tests
{
    public class DeltaTests
    {
        /// <summary>
        /// On deploy, stores 'data of &lt;ID&gt;' under category 'cat' keyed by the app ID, and on
        /// undeploy removes that entry, so GetData and GetAllData show which of these apps are
        /// deployed.
        /// </summary>
        const string BOOTSTRAP =
            "from talvivia.delta4n import IDeployer\n" +
            "def deploy():\n" +
            "    t_host.Delta.Get[IDeployer]().AddData('cat', t_app_info.ID, 'data of ' + t_app_info.ID)\n" +
            "    t_logger.Info('deployed ' + t_app_info.ID)\n" +
            "def undeploy():\n" +
            "    t_host.Delta.Get[IDeployer]().RemoveData('cat', t_app_info.ID)\n" +
            "    t_logger.Info('undeployed ' + t_app_info.ID)\n";

        [Fact]
        public void TransferLandsTheAppsAndTheDeployerRunsThem()
        {
            using (var env = new DeltaEnv())
            {
                // Three apps for one host; broken raises in deploy, so after Start it is expected
                // on the blacklist, leaving two 'cat' entries and two apps in UpdateComplete.
                env.AddApp("testhost", "hello", BOOTSTRAP);
                env.AddApp("testhost", "other", BOOTSTRAP);
                env.AddApp("testhost", "broken", "def deploy():\n    raise Exception('no')\ndef undeploy():\n    pass\n");
                IConfig config = new ServerAddressConfig(Common.GetConfigDirectory(true));
                // A log config path below server-conf.xml, which is a file, so the path cannot
                // exist; CreateDelta is expected to fail with an inner exception rather than a
                // bare one.
                string underAFile = Path.Combine(env.Base, "Conf", "server-conf.xml", "log.xml");
                Assert.NotNull(Assert.ThrowsAny<Exception>(() => DeltaFactory.CreateDelta(Common.GetBaseDirectory(true), "testhost", config, underAFile, env, env, null)).InnerException);
                // env serves as both the host and the ISynchronizeInvoke; its Invoke runs
                // delegates inline on the calling thread.
                env.Delta = DeltaFactory.CreateDelta(Common.GetBaseDirectory(true), "testhost", config, env.LogConfig, env, env, null);
                ITransfer transfer = env.Delta.Get<ITransfer>();
                IDeployer deployer = env.Delta.Get<IDeployer>();
                SyncCompleteEventArgs synced = null;
                // Keeps the args of the latest SyncComplete so each Sync below can be checked.
                transfer.SyncComplete += (s, e) => synced = e;

                Assert.True(transfer.Sync());

                string home = Path.Combine(env.Base, "testhost");
                Assert.True(synced.Success);
                // CurrentList holds all three apps, broken included, because transfer only copies
                // and does not run anything.
                Assert.Equal(3, synced.CurrentList.Count);
                Assert.True(File.Exists(Path.Combine(home, "Archives", "hello", "hello.tml")));
                Assert.True(File.Exists(Path.Combine(home, "Archives", "hello", "hello.sig")));
                TSSDeltaApp hello = Common.Find(synced.CurrentList, "hello");
                // hello.Path is the app's production folder with its bootstrap, and the folder
                // signature sits beside it as Path + ".sig".
                Assert.True(File.Exists(Path.Combine(hello.Path, "bootstrap_testhost.py")));
                Assert.True(File.Exists(hello.Path + ".sig"));
                Assert.Equal(3, Common.Read(Path.Combine(home, "manifest_server.xml")).Count);
                // A second Sync with nothing changed on the server reports false and leaves the
                // manifest alone.
                Assert.False(transfer.Sync());
                Assert.False(synced.WroteManifest);
                // AddApp on an existing app moves the file time one second later, which gives
                // other a new version, so Sync reports true and rewrites the manifest.
                env.AddApp("testhost", "other", BOOTSTRAP);
                Assert.True(transfer.Sync());
                Assert.True(synced.WroteManifest);

                List<TSSDeltaApp> updated = null;
                deployer.UpdateComplete += (s, e) => updated = e.CurrentList;
                // Start deploys what the manifest lists: hello and other succeed, and broken lands
                // on the blacklist.
                deployer.Start();
                Assert.Equal("data of hello", deployer.GetData("cat", "hello"));
                Assert.Equal(2, deployer.GetAllData("cat").Count);
                Assert.Equal("broken", deployer.GetBlackList()[0].ID);
                Assert.Equal(2, updated.Count);

                // Rewriting the manifest without hello and forcing an update undeploys hello and
                // removes its data, leaving only other deployed.
                Common.Write(Path.Combine(home, "manifest_server.xml"), Common.Remove(synced.CurrentList, "hello"));
                ((Deployer)deployer).StartUpdate();
                Assert.Null(deployer.GetData("cat", "hello"));
                Assert.Single(deployer.GetDeltaApplications());
                // Stop undeploys every running app, and each undeploy hook empties its 'cat'
                // entry.
                deployer.Stop();
                Assert.Empty(deployer.GetAllData("cat"));

                // guest.log collects t_logger output from the bootstraps, while host.log holds the
                // runtime's own log.
                string guest = File.ReadAllText(Path.Combine(home, "guest.log"));
                Assert.Contains("deployed hello", guest);
                Assert.Contains("undeployed hello", guest);
                Assert.Contains("START", File.ReadAllText(Path.Combine(home, "host.log")));
            }
        }

        /// <summary>
        /// String.Format puts a revision label in for {0}, so the stored data and log lines show
        /// which revision ran, e.g. 'v1 deployed' and data 'v1'.
        /// </summary>
        const string LABELLED =
            "from talvivia.delta4n import IDeployer\n" +
            "def deploy():\n" +
            "    t_host.Delta.Get[IDeployer]().AddData('cat', t_app_info.ID, '{0}')\n" +
            "    t_logger.Info('{0} deployed')\n" +
            "def undeploy():\n" +
            "    t_host.Delta.Get[IDeployer]().RemoveData('cat', t_app_info.ID)\n" +
            "    t_logger.Info('{0} undeployed')\n";

        [Fact]
        public void AChangedAppReplacesTheRunningOneAndAFailedOneIsRolledBack()
        {
            using (var env = new DeltaEnv())
            {
                env.AddApp("updated", "app", String.Format(LABELLED, "v1"));
                IConfig config = new ServerAddressConfig(Common.GetConfigDirectory(true));
                env.Delta = DeltaFactory.CreateDelta(Common.GetBaseDirectory(true), "updated", config, env.LogConfig, env, env, null);
                ITransfer transfer = env.Delta.Get<ITransfer>();
                var deployer = (Deployer)env.Delta.Get<IDeployer>();
                string guest = Path.Combine(env.Base, "updated", "guest.log");
                Assert.True(transfer.Sync());
                deployer.Start();
                Assert.Equal("v1", deployer.GetData("cat", "app"));

                // Re-adding the app gives it a newer file time and so a new version; Update
                // retries until the running copy reports v2.
                env.AddApp("updated", "app", String.Format(LABELLED, "v2"));
                Assert.True(transfer.Sync());
                Update(deployer, () => "v2".Equals(deployer.GetData("cat", "app")));
                deployer.StartUpdate(); // nothing changed: v2 must not deploy again
                string log = File.ReadAllText(guest);
                // The index of 'v1 undeployed' must be at least 0 and no greater than that of 'v2
                // deployed', so the old revision comes down before the new one goes up.
                Assert.InRange(log.IndexOf("v1 undeployed"), 0, log.IndexOf("v2 deployed"));
                // Keeps the v2 record so its version can be compared after the v3 attempt fails.
                TSSDeltaApp v2 = deployer.GetDeltaApplications()[0].Application;

                env.AddApp("updated", "app", "def deploy():\n    raise Exception('v3')\ndef undeploy():\n    pass\n");
                Assert.True(transfer.Sync());
                // v3 raises in deploy, so the deployer blacklists v3 by its own version and brings
                // v2 back, with its data again reading v2.
                Update(deployer, () => deployer.GetBlackList().Count == 1);
                Assert.NotEqual(v2.Version, deployer.GetBlackList()[0].Version);
                Assert.Equal(v2.Version, deployer.GetDeltaApplications()[0].Application.Version);
                Assert.Equal("v2", deployer.GetData("cat", "app"));
                log = File.ReadAllText(guest);
                // Splitting on 'v2 deployed' and subtracting one counts its occurrences: one
                // deploy from the update and one from the rollback.
                Assert.Equal(2, log.Split(new[] { "v2 deployed" }, StringSplitOptions.None).Length - 1);
                // The last 'v2 undeployed', from taking v2 down for v3, must come before the last
                // 'v2 deployed', from the rollback.
                Assert.InRange(log.LastIndexOf("v2 undeployed"), 0, log.LastIndexOf("v2 deployed"));
                deployer.Stop();
            }
        }

        /// <summary>
        /// Updates the deployer until pDone holds; an update the manifest watcher already runs
        /// makes StartUpdate skip.
        /// </summary>
        static void Update(Deployer pDeployer, Func<bool> pDone)
        {
            // Up to 100 tries at 100 ms, about 10 seconds, after which the assert below fails the
            // test.
            for (int i = 0; i < 100 && !pDone(); i++)
            {
                pDeployer.StartUpdate();
                System.Threading.Thread.Sleep(100);
            }
            Assert.True(pDone());
        }

        [Fact]
        public void StopWaitsForAnUpdateInFlightAndTheTimerOutlivesAFailingTick()
        {
            using (var env = new DeltaEnv())
            {
                // The deploy hook sleeps for two seconds, so Stop can be called while that deploy
                // is still running.
                env.AddApp("stopped", "slow", "import time\ndef deploy():\n    t_logger.Info('slow deploying')\n    time.sleep(2)\ndef undeploy():\n    t_logger.Info('slow undeployed')\n");
                IConfig config = new ServerAddressConfig(Common.GetConfigDirectory(true));
                env.Delta = DeltaFactory.CreateDelta(Common.GetBaseDirectory(true), "stopped", config, env.LogConfig, env, env, null);
                var deployer = (Deployer)env.Delta.Get<IDeployer>();
                string guest = Path.Combine(env.Base, "stopped", "guest.log");
                // Start comes before Sync here, so the deployer itself must notice the new
                // manifest.
                deployer.Start();
                Assert.True(env.Delta.Get<ITransfer>().Sync()); // the manifest watcher deploys it
                // Waits up to 200 × 50 ms, 10 seconds, for the deploy hook to have started.
                for (int i = 0; i < 200 && !(File.Exists(guest) && File.ReadAllText(guest).Contains("slow deploying")); i++)
                {
                    System.Threading.Thread.Sleep(50);
                }
                // Stop is called mid-deploy; after IsBusy clears, within up to 5 seconds, the app
                // must be gone and its undeploy hook must have run.
                deployer.Stop();
                for (int i = 0; i < 100 && deployer.IsBusy; i++) System.Threading.Thread.Sleep(50);
                Assert.Empty(deployer.GetDeltaApplications());
                Assert.Contains("slow undeployed", File.ReadAllText(guest));
            }

            // The handler throws on the second tick; a third tick still has to arrive within 100 ×
            // 50 ms, so the timer keeps running after a failing handler.
            int ticks = 0;
            var timer = new UpdateTimer(50, null);
            timer.UpdateNow += (s, e) => { if (++ticks == 2) throw new Exception("tick"); };
            timer.Start();
            for (int i = 0; i < 100 && ticks < 3; i++) System.Threading.Thread.Sleep(50);
            timer.Stop();
            Assert.True(ticks >= 3);
        }

        [Fact]
        public void PollingTransferSyncsOnItsTimerAndAnEmptyAddressFails()
        {
            using (var env = new DeltaEnv())
            {
                env.AddApp("polled", "hello", BOOTSTRAP);
                IConfig config = new ServerAddressConfig(Common.GetConfigDirectory(true));
                env.Delta = DeltaFactory.CreateDelta(Common.GetBaseDirectory(true), "polled", config, env.LogConfig, env, env, null);
                // Cast to the polling type to shorten its interval to 200 ms, so Start alone
                // triggers a sync soon enough to wait for.
                var transfer = (PollingTransfer)env.Delta.Get<ITransfer>();
                var synced = new System.Threading.ManualResetEvent(false);
                transfer.SyncComplete += (s, e) => { if (e.Success) synced.Set(); };
                transfer.mInterval = 200;

                transfer.Start();
                Assert.True(synced.WaitOne(10000));
                transfer.Stop();

                // An empty Server element is written to the config file; the next Sync is expected
                // to read it and report failure through both its return value and SyncComplete.
                File.WriteAllText(Path.Combine(env.Base, "Conf", "server-conf.xml"), "<ServerConfig><Server></Server></ServerConfig>");
                SyncCompleteEventArgs failed = null;
                transfer.SyncComplete += (s, e) => failed = e;
                Assert.False(transfer.Sync());
                Assert.False(failed.Success);
            }
        }
    }
}
