/*
 * Tests the delta parts one at a time without a running server. The parts covered are file and
 * folder signatures, the IronPython console model with its window and presenter, the XML config
 * files and their dialog, the list rules in Common, and the manifest and production-folder
 * handling in Deployer, Downloader and Extractor. ConsoleUnderTest subclasses ConsoleWindow so a
 * test can drive HandleCommand and ToPathsString directly. Each test that touches disk uses its
 * own GUID-named temp folder or file and removes it at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using IronPython.Hosting;
using talvivia.delta4n.deployer;
using talvivia.delta4n.env;
using talvivia.delta4n.gui;
using talvivia.delta4n.transfer;
using talvivia.delta4n.utils;
using talvivia.schema.delta;
using Xunit;

namespace talvivia.delta4n.Tests
{
    public class ConsoleUnderTest : ConsoleWindow
    {
        /// <summary>
        /// Builds the args a typed line would produce, the raw line plus its words split on single
        /// spaces, runs the command handler, and returns the Message the handler set.
        /// </summary>
        public string Enter(string pLine)
        {
            var args = new CommandPrompt.CommandEventArgs(pLine, pLine.Split(' '));
            HandleCommand(this, args);
            return args.Message;
        }

        public string Paths(params string[] pPaths)
        {
            return ToPathsString(new List<string>(pPaths));
        }
    }

    public class PartsTests
    {
        /// <summary>
        /// Only the ID and version matter to the list tests; the first argument is the ID with
        /// ".tml" added, and the third is null.
        /// </summary>
        static TSSDeltaApp App(string pID, string pVersion)
        {
            return Common.CreateDeltaApplication(pID + ".tml", pID, null, pVersion);
        }

        [Fact]
        public void IntegrityDetectsAChangedFileAndAMissingSignature()
        {
            string dir = Path.Combine(Path.GetTempPath(), "integrity-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "app", "sub"));
            File.WriteAllText(Path.Combine(dir, "app", "sub", "a.py"), "x = 1");
            IIntegrity integrity = new Integrity();
            try
            {
                // The signature covers the nested sub folder, so a change in sub/a.py has to make
                // the check throw.
                integrity.SaveDirectorySignature(Path.Combine(dir, "app"), Path.Combine(dir, "app.sig"));
                integrity.CheckDirectory(Path.Combine(dir, "app"), Path.Combine(dir, "app.sig"));
                File.WriteAllText(Path.Combine(dir, "app", "sub", "a.py"), "x = 2");
                Assert.Throws<Exception>(() => integrity.CheckDirectory(Path.Combine(dir, "app"), Path.Combine(dir, "app.sig")));

                integrity.SaveFileSignature(Path.Combine(dir, "app", "sub", "a.py"), Path.Combine(dir, "a.sig"));
                integrity.CheckFile(Path.Combine(dir, "app", "sub", "a.py"), Path.Combine(dir, "a.sig"));
                // Checking against a signature file that was never written throws as well.
                Assert.Throws<Exception>(() => integrity.CheckFile(Path.Combine(dir, "app", "sub", "a.py"), Path.Combine(dir, "none.sig")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ConsoleModelEvaluatesCapturesAndKeepsHistory()
        {
            var engine = new PythonEngine(new EngineOptions());
            var model = new ConsoleModel(engine, true);

            // An expression yields its value, an assignment yields an empty string, and print
            // output is returned separately in mOutput with its newline.
            Assert.Equal(3, model.Evaluate("1+2").mValue);
            Assert.Equal(string.Empty, model.Evaluate("x = 5").mValue);
            Assert.Equal("hi\n", model.Evaluate("print('hi')").mOutput);
            model.Evaluate("x * 2");
            model.Evaluate("x * 3");
            // _1 is the latest result (x * 3 = 15); _3 then counts back over 15, 15 and 10,
            // because the _1 lookup itself added a result, giving 10.
            Assert.Equal(15, model.Evaluate("_1").mValue);
            Assert.Equal(10, model.Evaluate("_3").mValue);
            // A failing expression does not throw here; the result carries HasError and the Python
            // error text.
            EvalResult error = model.Evaluate("1/0");
            Assert.True(error.HasError);
            Assert.Contains("ZeroDivisionError", error.mError);
            model.Dispose();
        }

        [Fact]
        public void ConsoleShortcutsAnswerAndExpressionsReachTheEngine()
        {
            string saved = Path.GetTempFileName();
            var engine = new PythonEngine(new EngineOptions());
            using (var console = new ConsoleUnderTest())
            {
                var model = new ConsoleModel(engine, true);
                // Exposes the console to Python, which the t_this_console check below relies on.
                model.EnableThisConsole(console);
                // The presenter wires the console to the model on its own; the reference is not
                // kept.
                new ConsolePresenter(console, model);

                // Backslash commands are console shortcuts: \? lists them, \s saves the buffer to
                // a path, and \s with no path reports an error.
                Assert.Contains("\\s FILE_PATH", console.Enter("\\?"));
                Assert.Equal("4", console.Enter("2+2"));
                Assert.Equal("Buffer saved to: " + saved, console.Enter("\\s " + saved));
                Assert.Equal("Error: file path not specified", console.Enter("\\s"));
                Assert.Equal("True", console.Enter("t_this_console is not None"));
                // ToPathsString must yield a Python literal that evaluates back to the same path,
                // even with an embedded quote or a trailing backslash.
                Assert.Equal("/tmp/it's", console.Enter(console.Paths("/tmp/it's")));
                Assert.Equal("C:\\", console.Enter(console.Paths("C:\\")));
            }
            File.Delete(saved);
        }

        [Fact]
        public void ConsoleKeepsItsPositionAndSizeBetweenRuns()
        {
            string id = Guid.NewGuid().ToString("N");
            // Size is stored per PersistenceID, so a second window with the same ID reads back the
            // first one's 420 × 310; the file is removed afterwards.
            using (var first = new ConsoleWindow { PersistenceID = id })
            {
                first.Show();
                first.Size = new System.Drawing.Size(420, 310);
                first.Close();
            }
            using (var second = new ConsoleWindow { PersistenceID = id })
            {
                second.Show();
                Assert.Equal(new System.Drawing.Size(420, 310), second.Size);
                second.Close();
            }
            File.Delete(Path.Combine(Path.GetTempPath(), "tml_delta_pyconsole_" + id + ".dat"));
        }

        [Fact]
        public void ConfigFilesRoundTrip()
        {
            string dir = Path.Combine(Path.GetTempPath(), "conf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var server = new ServerAddressConfig(dir);
                server.Refresh();
                server.ServerAddress = "127.0.0.1";
                server.Server.Write();
                var again = new ServerAddressConfig(dir);
                again.Refresh();
                Assert.Equal("127.0.0.1", again.ServerAddress);
                again.ServerAddress = "localhost";
                again.SaveAll();
                // again saved through SaveAll; polls up to 5 seconds for the first instance to see
                // the change without a Refresh call.
                for (int i = 0; i < 100 && server.ServerAddress != "localhost"; i++) System.Threading.Thread.Sleep(50);
                Assert.Equal("localhost", server.ServerAddress);

                // Encrypting needs PasswordDeriveBytes.CryptDeriveKey, which Mono does not offer, so
                // only the plain branch of the password runs here.
                File.WriteAllText(Path.Combine(dir, "login-conf.xml"), "<LoginConfig><username>ann</username><password>plain</password></LoginConfig>");
                // TConfig reads user name and password from login-conf.xml and keeps the remoting
                // port, written either through Remoting.Write or SaveAll.
                var config = new TConfig(dir);
                config.Refresh();
                config.RemotingPort = 9000;
                config.Remoting.Write();
                var read = new TConfig(dir);
                read.Refresh();
                Assert.Equal("ann", read.UserName);
                Assert.Equal("plain", read.Password);
                Assert.Equal(9000, read.RemotingPort);
                read.RemotingPort = 9100;
                read.SaveAll();
                var saved = new TConfig(dir);
                saved.Refresh();
                Assert.Equal(9100, saved.RemotingPort);
                server.Dispose(); again.Dispose(); config.Dispose(); read.Dispose(); saved.Dispose();
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ConfigDialogDisablesItsButtonsForAnEmptyAddressAndOkSaves()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ui-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            using (var ui = new ConfigUI(dir))
            {
                ui.Show();
                var ok = (Button)ui.Controls.Find("mOKButton", true)[0];
                Control tryButton = ui.Controls.Find("mTryButton", true)[0];
                // With an empty address both OK and Try are disabled; text with surrounding spaces
                // enables them.
                Assert.False(ok.Enabled);
                Assert.False(tryButton.Enabled);
                ui.Controls.Find("mAddressInput", true)[0].Text = " 127.0.0.1 ";
                Assert.True(ok.Enabled);
                Assert.True(tryButton.Enabled);

                ok.PerformClick();
                // Pumps the message loop for up to 5 seconds so the click can close the dialog
                // with OK.
                for (int i = 0; i < 100 && ui.DialogResult != DialogResult.OK; i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                }
                Assert.Equal(DialogResult.OK, ui.DialogResult);
            }
            var saved = new ServerAddressConfig(dir);
            saved.Refresh();
            // The saved address is trimmed of the spaces typed into the box.
            Assert.Equal("127.0.0.1", saved.ServerAddress);
            saved.Dispose();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ListRulesUnionSubtractEqualsSort()
        {
            var l1 = new List<TSSDeltaApp> { App("b", "2"), App("a", "5") };
            var l2 = new List<TSSDeltaApp> { App("a", "7"), App("b", "2"), App("c", "1") };

            List<TSSDeltaApp> duplicates;
            // a has versions 5 and 7, so it is not a duplicate and the union keeps 7 from l2; only
            // b, with the same ID and version in both lists, is reported as a duplicate.
            List<TSSDeltaApp> union = Common.Union(l1, l2, out duplicates);
            Assert.Equal("7", Common.Find(union, "a").Version);
            Assert.Equal(3, union.Count);
            Assert.Equal("b", Assert.Single(duplicates).ID);
            // Subtract matches by ID alone: a with version 7 is not left over because l1 has an a,
            // whatever its version.
            Assert.Equal(new[] { "c" }, Common.Subtract(l2, l1).ConvertAll(a => a.ID).ToArray());
            Assert.False(Common.Equals(l1, l2));
            // Sort with no options orders by ascending ID; with SortBy.ID and true it orders by
            // descending ID.
            Assert.True(Common.Equals(Common.Sort(l1), new List<TSSDeltaApp> { App("a", "5"), App("b", "2") }));
            Assert.Equal(new[] { "c", "b", "a" }, Common.Sort(l2, SortBy.ID, true).ConvertAll(a => a.ID).ToArray());
        }

        [Fact]
        public void ManifestsMergeAndDownloadRemoveListsDiffer()
        {
            string home = Path.Combine(Path.GetTempPath(), "home-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            try
            {
                Common.Write(Path.Combine(home, "manifest_server.xml"), new List<TSSDeltaApp> { App("b", "1"), App("a", "1") });
                Common.Write(Path.Combine(home, "manifest_dev.xml"), new List<TSSDeltaApp> { App("a", "1"), App("c", "3") });
                // Merges manifest_server.xml and manifest_dev.xml from home: a appears in both and
                // is kept once, and the result is ordered a, b, c.
                List<TSSDeltaApp> merged = Deployer.CompileApplicationList(home, null);
                Assert.Equal(new[] { "a", "b", "c" }, merged.ConvertAll(a => a.ID).ToArray());

                var target = new List<TSSDeltaApp> { App("a", "2"), App("b", "1") };
                var haves = new List<TSSDeltaApp> { App("b", "1"), App("old", "1"), App("a", "1") };
                // Download takes target apps whose version differs from what is held (a 1 to 2);
                // remove takes held apps that are outdated or no longer wanted, in the order they
                // are held (old, then a).
                Assert.Equal(new[] { "a" }, Downloader.GetDownloadList(target, haves).ConvertAll(a => a.ID).ToArray());
                Assert.Equal(new[] { "old", "a" }, Downloader.GetRemoveList(target, haves).ConvertAll(a => a.ID).ToArray());

                string prod = Common.GetProductionBaseDirectory(home, true);
                // Production entries are named <ID>.tml_<version>; a.tml_1 matches merged app a at
                // version 1, while gone.tml_4 matches nothing.
                Directory.CreateDirectory(Path.Combine(prod, "a.tml_1"));
                Directory.CreateDirectory(Path.Combine(prod, "gone.tml_4"));
                File.WriteAllText(Path.Combine(prod, "gone.tml_4.sig"), "x");
                File.WriteAllText(Path.Combine(prod, "lost.sig"), "x");
                Assert.Equal(new[] { "gone.tml_4" }, Deployer.UnusedProductionDirs(merged, home).ToArray());
                // Cleaning removes the unused folder, its .sig and the unmatched lost.sig, leaving
                // only a.tml_1.
                Deployer.CleanProductionDir(merged, home, null);
                Assert.Equal(new[] { "a.tml_1" }, Array.ConvertAll(Directory.GetFileSystemEntries(prod), Path.GetFileName));
                // A missing folder yields a count of 0 instead of an error.
                Assert.Equal(0, Extractor.DeleteAll(Path.Combine(home, "none"), null));
            }
            finally
            {
                Directory.Delete(home, true);
            }
        }
    }
}
