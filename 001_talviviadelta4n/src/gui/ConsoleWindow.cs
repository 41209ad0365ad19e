/*
 * Windows Forms console window that sends each prompt command to a built-in shortcut or, failing
 * that, to subscribers of the Evaluate event, and shows the formatted EvalResult as the prompt's
 * message. The Insert menu lets the user pick files or folders and inserts them into the prompt as
 * Python string literals, an execfile call or a sys.path.append call. PersistentData keeps the
 * window bounds and the last file-dialog directory in a small binary file in the temp directory,
 * read in OnLoad and written in OnClosing; the menu handlers rely on OnLoad having created it.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.ComponentModel;

using System.IO;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;

using System.Drawing;
using System.Windows.Forms;

namespace talvivia.delta4n.gui {

    public class ConsoleWindow : Form, IConsoleView {

        /// <summary>
        /// Returns true when the command was handled, which keeps it from reaching Evaluate.
        /// </summary>
        protected delegate bool ExecuteShortcutCommand(CommandPrompt.CommandEventArgs pArgs);

        /// <summary>
        /// Pairs a shortcut word with the help line printed by \? and the delegate that runs it.
        /// </summary>
        protected class ShortcutCommand {
            private String mCommand;
            private String mDescription;
            private ExecuteShortcutCommand mCommandHandler;

            public ShortcutCommand(String pCommand, String pDescription, ExecuteShortcutCommand pCommandHandler) {
                mCommand = pCommand;
                mDescription = pDescription;
                mCommandHandler = pCommandHandler;
            }

            public String Command { get { return mCommand; } }
            public String Description { get { return mDescription; } }

            public bool Execute(CommandPrompt.CommandEventArgs pArgs) {
                return mCommandHandler(pArgs);
            }
        }

        private MenuStrip mMainMenu;
        private ToolStripMenuItem mInsertMenu;
        private CommandPrompt.CommandPrompt mPrompt;
        private ToolStripMenuItem mRunMenu;
        private ToolStripMenuItem mAddToPathMenu;
        private ToolStripMenuItem mFilePathMenu;
        private ToolStripMenuItem mDirPathMenu;

        protected ShortcutCommand[] mShortcutCommands;

        public event CommandHandler Evaluate;

        public ConsoleWindow() {
            // The shortcut delegates capture this and read mPrompt only when run, so they may be
            // created before InitializeComponent builds the prompt.
            this.mShortcutCommands = this.CreateShortcutCommands();
            this.InitializeComponent();
        }

        [Serializable]
        protected class PersistentData {

            public String mOpenInitDir;
            public Point mLocation;
            public Size mSize;

            public PersistentData() { }

            /// <summary>
            /// A null ID gives the shared file name; an ID such as "main" gives
            /// tml_delta_pyconsole_main.dat, so windows with different IDs keep separate settings.
            /// </summary>
            public static String GetFilePath(String pID) {
                String lFileName = (pID == null)
                                   ? "tml_delta_pyconsole.dat"
                                   : String.Format("tml_delta_pyconsole_{0}.dat", pID);

                return Path.Combine(
                    Path.GetTempPath(),
                    lFileName
                );
            }

            /// <summary>
            /// Fields are read in the exact order Write emits them: a flag, the directory string
            /// only when the flag is true, then X, Y, Width and Height. A missing, truncated or
            /// unreadable file makes this return null.
            /// </summary>
            public static PersistentData Read(String pID) {
                String lFilePath = GetFilePath(pID);
                try {
                    using (FileStream lStream = File.Open(lFilePath, FileMode.Open, FileAccess.Read))
                    using (BinaryReader lReader = new BinaryReader(lStream)) {
                        PersistentData lData = new PersistentData();
                        lData.mOpenInitDir = lReader.ReadBoolean() ? lReader.ReadString() : null;
                        lData.mLocation = new Point(lReader.ReadInt32(), lReader.ReadInt32());
                        lData.mSize = new Size(lReader.ReadInt32(), lReader.ReadInt32());
                        return lData;
                    }
                }
                catch (Exception) {
                    return null;
                }
            }

            public void Write(String pID) {
                String lFilePath = GetFilePath(pID);

                try {
                    using (FileStream lStream = File.Open(lFilePath, FileMode.Create, FileAccess.Write))
                    using (BinaryWriter lWriter = new BinaryWriter(lStream)) {
                        // The flag lets a null directory round-trip, since BinaryWriter throws on
                        // a null string.
                        lWriter.Write(mOpenInitDir != null);
                        if (mOpenInitDir != null) lWriter.Write(mOpenInitDir);
                        lWriter.Write(mLocation.X);
                        lWriter.Write(mLocation.Y);
                        lWriter.Write(mSize.Width);
                        lWriter.Write(mSize.Height);
                    }
                }
                catch (Exception) { }
            }
        }

        protected PersistentData mData;

        protected bool mPersistSettings = true;
        protected String mPersistenceID;

        public bool PersistSettings {
            get { return mPersistSettings; }
            set { mPersistSettings = value; }
        }

        public String PersistenceID {
            get { return mPersistenceID; }
            set { mPersistenceID = value; }
        }

        /// <summary>
        /// With no Evaluate subscriber the command is left without a message.
        /// </summary>
        protected void HandleCommand(object pSender, CommandPrompt.CommandEventArgs pArgs) {
            if (this.HandleShortcutCommand(pArgs)) return;

            if (this.Evaluate != null) {
                EvalResult lResult = this.Evaluate(pSender, new CommandArgs(pArgs.Command));
                pArgs.Message = FormatResult(lResult);
            }
        }

        /// <summary>
        /// Only the first parameter is compared, exactly and case-sensitively, with each shortcut
        /// word; a command with no parameters goes straight to evaluation.
        /// </summary>
        protected bool HandleShortcutCommand(CommandPrompt.CommandEventArgs pArgs) {
            if (pArgs.Parameters != null
                && pArgs.Parameters.Length > 0
                && pArgs.Parameters[0] != null) {

                String lCommand = pArgs.Parameters[0];
                foreach (ShortcutCommand lShortcutCommand in mShortcutCommands) {
                    if (lCommand.Equals(lShortcutCommand.Command)) {
                        return lShortcutCommand.Execute(pArgs);
                    }
                }
            }

            return false;
        }

        protected void HandleFilePaths(object pSender, EventArgs pArgs) {
            String lPathsString = null;

            // mData is created in OnLoad, so this handler assumes the form has loaded.
            List<String> lPaths = QueryFiles(this, mData.mOpenInitDir);
            // Example: picking C:\a\x.py and C:\b\y.py inserts 'C:\\a\\x.py', 'C:\\b\\y.py' and
            // remembers C:\b for the next dialog; a cancelled dialog returns no paths and inserts
            // nothing.
            if (lPaths.Count > 1) {
                String lLastDir = lPaths[lPaths.Count - 1];
                mData.mOpenInitDir = Path.GetDirectoryName(lLastDir);

                lPathsString = ToPathsString(lPaths);
            }
            else if (lPaths.Count == 1) {
                lPathsString = lPaths[0];
                mData.mOpenInitDir = Path.GetDirectoryName(lPathsString);

                lPathsString = ToPyString(lPathsString);
            }

            if (lPathsString != null) mPrompt.InsertCommand(lPathsString);
        }

        /// <summary>
        /// Joins each path's literal with a comma and a space, giving text that fits inside a
        /// Python tuple or list.
        /// </summary>
        protected String ToPathsString(List<String> pPaths) {
            StringBuilder lBuffer = new StringBuilder();
            bool lbFirst = true;
            foreach (String lPath in pPaths) {
                if (lbFirst) {
                    lbFirst = false;
                    lBuffer.Append(ToPyString(lPath));
                }
                else {
                    lBuffer.Append(", " + ToPyString(lPath));
                }
            }
            return lBuffer.ToString();
        }

        /// <summary>
        /// A python string literal of the path: a quote or a final backslash would end or break
        /// a raw literal, so both are escaped.
        /// </summary>
        internal static String ToPyString(String pPath) {
            // Example: C:\it's becomes 'C:\\it\'s'.
            return "'" + pPath.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        }

        protected void HandleDirPath(object pSender, EventArgs pArgs) {
            // Unlike the file handlers, this leaves mOpenInitDir unchanged; a cancelled dialog
            // inserts nothing.
            String lPath = QueryDir(this);
            if (lPath != null) {
                mPrompt.InsertCommand(ToPyString(lPath));
            }
        }

        protected void HandleExecFile(object pSender, EventArgs pArgs) {
            String lPath = QueryFile(this, mData.mOpenInitDir);
            if (lPath != null) {
                // Only the chosen file's directory is remembered, so the next file dialog opens
                // there.
                mData.mOpenInitDir = Path.GetDirectoryName(lPath);

                mPrompt.InsertCommand("execfile(" + ToPyString(lPath) + ")");
            }
        }

        protected void HandleAddToPath(object sender, EventArgs e) {
            String lPath = QueryDir(this);
            if (lPath != null) {
                // Two statements are inserted, separated by CR LF: the import, then the append of
                // the chosen folder's literal.
                mPrompt.InsertCommand("import sys\r\nsys.path.append(" + ToPyString(lPath) + ")");
            }
        } 

        protected override void OnLoad(EventArgs e) {
            // When persistence is off or no readable file exists, a fresh PersistentData is still
            // created, since the Insert menu handlers read and write mData.
            if (this.mPersistSettings) {
                mData = PersistentData.Read(this.mPersistenceID);
                if (mData == null) {
                    mData = new PersistentData();
                }
                else {
                    if (mData.mLocation != null) this.Location = mData.mLocation;
                    if (mData.mSize != null) this.Size = mData.mSize;
                }
            }
            else {
                mData = new PersistentData();
            }
            base.OnLoad(e);
        }

        protected override void OnClosing(CancelEventArgs e) {
            if (this.mPersistSettings && this.mData != null) {
                // A minimized window's own bounds lie off screen; the ones it restores to are kept.
                Rectangle lBounds = (this.WindowState == FormWindowState.Minimized) ? this.RestoreBounds : this.Bounds;
                mData.mLocation = lBounds.Location;
                mData.mSize = lBounds.Size;

                mData.Write(this.mPersistenceID);
            }
            base.OnClosing(e);
        }
        
        protected override void Dispose(bool disposing) {
            if (disposing) {
                mPrompt = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the message as output, then error, then value, with a null value printed as None.
        /// Example: a failed evaluation with no output shows the formatted error followed by None.,
        /// because ConsoleModel leaves mValue null on errors, while a statement shows only its
        /// output, since its value is empty.
        /// </summary>
        internal static String FormatResult(EvalResult pResult) {
            StringBuilder lBuffr = new StringBuilder();
            
            if (pResult.mOutput != null) lBuffr.Append(pResult.mOutput);
            if (pResult.mError != null) lBuffr.Append(pResult.mError);
            
            if (pResult.mValue == null) lBuffr.Append("None.");
            else                        lBuffr.Append(pResult.mValue.ToString());
            
            return lBuffr.ToString();
        }

        internal static String QueryDir(IWin32Window pOwner) {
            String lDir = null;
            using (FolderBrowserDialog lChooser = new FolderBrowserDialog()) {
                lChooser.Description = "Choose a folder to add to python path";
                lChooser.ShowNewFolderButton = true;

                // Returns null when the dialog is cancelled.
                if (lChooser.ShowDialog(pOwner) == DialogResult.OK) {
                    lDir = lChooser.SelectedPath;
                }
            }
            return lDir;
        }

        internal static List<String> QueryFiles(IWin32Window pOwner, String pInitDir) {
            List<String> lFiles = new List<string>();
            
            using (OpenFileDialog lChooser = new OpenFileDialog()) {
                lChooser.Title = "Choose File(s)";
                lChooser.Filter = "Python Scripts (*.py)|*.py|All Files (*.*)|*.*";
                lChooser.CheckFileExists = true;
                lChooser.RestoreDirectory = true;
                lChooser.Multiselect = true;

                // Falls back to the desktop when no directory is remembered or it no longer
                // exists; RestoreDirectory keeps the dialog from changing the process's current
                // directory.
                if (pInitDir != null && Directory.Exists(pInitDir)) {
                    lChooser.InitialDirectory = pInitDir;
                }
                else {
                    lChooser.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                }

                // A cancelled dialog leaves the list empty, which HandleFilePaths treats as
                // nothing to insert.
                if (lChooser.ShowDialog(pOwner) == DialogResult.OK) {
                    lFiles.AddRange(lChooser.FileNames);
                }
            }

            return lFiles;
        }
        internal static String QueryFile(IWin32Window pOwner, String pInitDir) {
            String lExecFilePath = null;

            using (OpenFileDialog lChooser = new OpenFileDialog()) {
                lChooser.Title = "Run Python Script";
                lChooser.Filter = "Python Scripts (*.py)|*.py|All Files (*.*)|*.*";
                lChooser.CheckFileExists = true;
                lChooser.RestoreDirectory = true;
                lChooser.Multiselect = false;

                if (pInitDir != null && Directory.Exists(pInitDir)) {
                    lChooser.InitialDirectory = pInitDir;
                }
                else {
                    lChooser.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                }

                // Returns null on cancel, which HandleExecFile checks before inserting.
                if (lChooser.ShowDialog(pOwner) == DialogResult.OK) {
                    lExecFilePath = lChooser.FileName;
                }
            }

            return lExecFilePath;
        }

        /// <summary>
        /// Builds the four shortcut commands; \? calls this again to list their descriptions, so an
        /// entry added here also appears in the help.
        /// </summary>
        protected ShortcutCommand[] CreateShortcutCommands() {
            return new List<ShortcutCommand>() { 

                new ShortcutCommand(
                    "\\c",
                    "\\c: clears the screen (and buffer)", 
                    delegate(CommandPrompt.CommandEventArgs pArgs) {
                        // BeginInvoke defers the clear until this command's handling has returned
                        // to the message loop; the empty message shows no output for the command
                        // itself.
                        this.BeginInvoke(new VoidDelegate(this.mPrompt.ClearMessages));

                        pArgs.Message = String.Empty;
                        return true;
                    }
                ),

                new ShortcutCommand(
                    "\\s",
                    "\\s FILE_PATH: saves the buffer to a file",
                    delegate(CommandPrompt.CommandEventArgs pArgs) {
                        // The path is taken from the second parameter; a save error is reported as
                        // the message instead of being thrown.
                        if (pArgs.Parameters.Length > 1) {
                            String lSavePath = pArgs.Parameters[1];

                            try {
                                mPrompt.SaveMessages(lSavePath);

                                pArgs.Message = "Buffer saved to: " + lSavePath;
                            }
                            catch (Exception ex) {
                                pArgs.Message = "Error: " + ex.Message;
                            }

                        }
                        else {
                            pArgs.Message = "Error: file path not specified";
                        }

                        return true;
                    }
                ),

                new ShortcutCommand(
                    "\\q",
                    "\\q: quits", 
                    delegate(CommandPrompt.CommandEventArgs pArgs) {
                        // Close is posted through BeginInvoke so the window closes only after this
                        // command's handling has returned.
                        this.BeginInvoke(new VoidDelegate(this.Close));

                        return true;
                    }
                ),

                new ShortcutCommand(
                    "\\?",
                    "\\?: prints this help message",
                    delegate(CommandPrompt.CommandEventArgs pArgs) {
                        StringBuilder lHelpMessage = new StringBuilder();
                        foreach (ShortcutCommand lCommand in this.CreateShortcutCommands()) {
                            lHelpMessage.AppendLine(lCommand.Description);
                        }
                        pArgs.Message = lHelpMessage.ToString();
                        return true;
                    }
                )

            }.ToArray();
        }

        /// <summary>
        /// Designer-style layout: the prompt fills the area under the Insert menu, its Command
        /// event drives HandleCommand, and each Insert item is wired to its handler.
        /// </summary>
        private void InitializeComponent() {
            ComponentResourceManager lResources = new ComponentResourceManager(typeof(ConsoleWindow));
            this.mMainMenu = new MenuStrip();
            this.mInsertMenu = new ToolStripMenuItem();
            this.mFilePathMenu = new ToolStripMenuItem();
            this.mDirPathMenu = new ToolStripMenuItem();
            this.mRunMenu = new ToolStripMenuItem();
            this.mAddToPathMenu = new ToolStripMenuItem();
            this.mPrompt = new CommandPrompt.CommandPrompt();
            this.mMainMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // mMainMenu
            // 
            this.mMainMenu.Items.AddRange(new ToolStripItem[] {
                this.mInsertMenu});
            this.mMainMenu.Location = new Point(0, 0);
            this.mMainMenu.Name = "mMainMenu";
            this.mMainMenu.Size = new Size(592, 24);
            this.mMainMenu.TabIndex = 0;
            this.mMainMenu.Text = "menuStrip1";
            // 
            // mInsertMenu
            // 
            this.mInsertMenu.DropDownItems.AddRange(new ToolStripItem[] {
                this.mFilePathMenu,
                this.mDirPathMenu,
                this.mRunMenu,
                this.mAddToPathMenu});
            this.mInsertMenu.Name = "mInsertMenu";
            this.mInsertMenu.Size = new Size(48, 20);
            this.mInsertMenu.Text = "&Insert";
            // 
            // mFilePathMenu
            // 
            this.mFilePathMenu.Name = "mFilePathMenu";
            this.mFilePathMenu.Size = new Size(165, 22);
            this.mFilePathMenu.Text = "&File paths...";
            this.mFilePathMenu.Click += new EventHandler(this.HandleFilePaths);
            // 
            // mDirPathMenu
            // 
            this.mDirPathMenu.Name = "mDirPathMenu";
            this.mDirPathMenu.Size = new Size(165, 22);
            this.mDirPathMenu.Text = "&Dir path...";
            this.mDirPathMenu.Click += new EventHandler(this.HandleDirPath);
            // 
            // mRunMenu
            // 
            this.mRunMenu.Name = "mRunMenu";
            this.mRunMenu.Size = new Size(165, 22);
            this.mRunMenu.Text = "&Exec file...";
            this.mRunMenu.Click += new EventHandler(this.HandleExecFile);
            // 
            // mAddToPathMenu
            // 
            this.mAddToPathMenu.Name = "mAddToPathMenu";
            this.mAddToPathMenu.Size = new Size(165, 22);
            this.mAddToPathMenu.Text = "&Add to sys.path...";
            this.mAddToPathMenu.Click += new EventHandler(this.HandleAddToPath);
            // 
            // mPrompt
            // 
            this.mPrompt.AutoSize = true;
            this.mPrompt.BackColor = SystemColors.Window;
            this.mPrompt.Delimiters = new char[] { ' ', '\0' };
            this.mPrompt.Dock = DockStyle.Fill;
            this.mPrompt.Location = new Point(0, 24);
            this.mPrompt.MessageColor = SystemColors.HotTrack;
            this.mPrompt.MinimumSize = new Size(0, 17);
            this.mPrompt.Name = "mPrompt";
            this.mPrompt.PromptColor = SystemColors.ControlText;
            this.mPrompt.PromptString = ">>>";
            this.mPrompt.Size = new Size(592, 251);
            this.mPrompt.TabIndex = 0;
            this.mPrompt.Command += new CommandPrompt.CommandPrompt.CommandEventHandler(this.HandleCommand);
            // 
            // ConsoleWindow
            // 
            this.ClientSize = new Size(592, 274);
            this.Controls.Add(this.mPrompt);
            this.Controls.Add(this.mMainMenu);
            this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            this.Icon = (Icon)lResources.GetObject("$this.Icon");
            this.MainMenuStrip = this.mMainMenu;
            this.MinimumSize = new Size(300, 300);
            this.Name = "ConsoleWindow";
            this.Text = "Python Console";
            this.mMainMenu.ResumeLayout(false);
            this.mMainMenu.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
