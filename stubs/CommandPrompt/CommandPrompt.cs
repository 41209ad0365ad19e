// Stand-in for the third-party CommandPrompt WinForms control, which is not served. It holds only
// what delta4n's ConsoleWindow uses: a display of the earlier commands with their messages, an
// input line after the prompt, and the Command event raised on Enter.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CommandPrompt
{
    public class CommandEventArgs : EventArgs
    {
        private readonly string mCommand;
        private readonly string[] mParameters;

        public CommandEventArgs(string pCommand, string[] pParameters)
        {
            mCommand = pCommand;
            mParameters = pParameters;
        }

        public string Command
        {
            get { return mCommand; }
        }

        public string[] Parameters
        {
            get { return mParameters; }
        }

        public string Message { get; set; }
    }

    public class CommandPrompt : UserControl
    {
        public delegate void CommandEventHandler(object sender, CommandEventArgs e);

        public event CommandEventHandler Command;

        private readonly RichTextBox mMessages = new RichTextBox();
        private readonly Label mPrompt = new Label();
        private readonly TextBox mInput = new TextBox();

        public CommandPrompt()
        {
            mMessages.ReadOnly = true;
            mMessages.Dock = DockStyle.Fill;
            mPrompt.AutoSize = true;
            mPrompt.Dock = DockStyle.Left;
            mInput.Dock = DockStyle.Fill;
            mInput.KeyDown += new KeyEventHandler(HandleKeyDown);
            Panel inputLine = new Panel();
            inputLine.Dock = DockStyle.Bottom;
            inputLine.Height = mInput.PreferredHeight;
            inputLine.Controls.Add(mInput);
            inputLine.Controls.Add(mPrompt);
            Controls.Add(mMessages);
            Controls.Add(inputLine);
            Delimiters = new char[] { ' ' };
            PromptString = ">";
        }

        public string PromptString
        {
            get { return mPrompt.Text; }
            set { mPrompt.Text = value; }
        }

        public Color PromptColor
        {
            get { return mPrompt.ForeColor; }
            set { mPrompt.ForeColor = value; }
        }

        public Color MessageColor { get; set; }

        public char[] Delimiters { get; set; }

        /// <summary>Puts the text at the prompt, where the caret is.</summary>
        public void InsertCommand(string pText)
        {
            mInput.SelectedText = pText;
            mInput.Focus();
        }

        public void ClearMessages()
        {
            mMessages.Clear();
        }

        public void SaveMessages(string pPath)
        {
            File.WriteAllText(pPath, mMessages.Text);
        }

        private void HandleKeyDown(object pSender, KeyEventArgs pArgs)
        {
            if (pArgs.KeyCode != Keys.Enter)
                return;
            pArgs.SuppressKeyPress = true;
            string command = mInput.Text;
            mInput.Clear();
            CommandEventArgs args = new CommandEventArgs(command, command.Split(Delimiters, StringSplitOptions.RemoveEmptyEntries));
            Append(PromptString + " " + command + Environment.NewLine, PromptColor);
            if (Command != null)
                Command(this, args);
            if (!string.IsNullOrEmpty(args.Message))
                Append(args.Message + Environment.NewLine, MessageColor);
        }

        private void Append(string pText, Color pColor)
        {
            mMessages.SelectionStart = mMessages.TextLength;
            mMessages.SelectionColor = pColor;
            mMessages.AppendText(pText);
        }
    }
}
