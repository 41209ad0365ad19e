/*
 * Dialog that asks for a server address, lets the user test it or save it, and ends with
 * DialogResult.OK only after a save succeeds. Every edit of the address re-runs the empty check
 * that enables or disables OK and Try. Each button opens a Progress window, disables this form and
 * hands the trimmed address to a BackgroundWorker. Save or TryConnection then runs off the UI
 * thread, and its completion handler runs back on the UI thread to report the outcome. mProgress
 * is shared by both flows and is rebuilt on each click.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;
using talvivia.delta4n.env;
using talvivia.delta4n.transfer;

namespace talvivia.delta4n.gui {
  public class ConfigUI : Form {
    /// <summary>
    /// Progress window of the current OK or Try run; set to null once a completion handler has
    /// closed it.
    /// </summary>
    protected Progress mProgress;

    protected char mPwordMask = '●';
    /// <summary>
    /// Directory handed to ServerAddressConfig when saving.
    /// </summary>
    protected string mConfigDir;

    public ConfigUI(string pConfigDir) {
      mConfigDir = pConfigDir;
      InitializeComponent();
    }

    public string ServerAddress {
      get { return mAddressInput.Text.Trim(); }
    }

    /// <summary>
    /// Returns whether the input holds non-whitespace text; on failure it also colours the label
    /// and disables both buttons, but on success it only restores the label colour and leaves
    /// enabling to the caller.
    /// </summary>
    protected bool CheckNonEmpty(
      TextBox pInput, Label pLabel, Button pOKButton, Button pTryButton,
      Color pAttention, Color pNormal)  {
      
      string text = pInput.Text;
      // Whitespace-only text counts as empty, e.g. "   " trims to "" and fails.
      if (text == null || text.Trim().Equals(string.Empty)) {
        pLabel.ForeColor = pAttention;
        pOKButton.Enabled = false;
        pTryButton.Enabled = false;
        return false;
      } else {
        pLabel.ForeColor = pNormal;
        return true;
      }
    }
    
    protected void HandleTextChanged(object sender, EventArgs e) {
      Color attention = Color.Crimson;
      Color normal = Color.Black;
      
      bool hasAddress = CheckNonEmpty(
        mAddressInput, mAddressLabel, mOKButton, mTryButton, attention, normal);
        
      if (hasAddress) {
        mOKButton.Enabled = true;
        mTryButton.Enabled = true;
      } else {
        mOKButton.Enabled = false;
        mTryButton.Enabled = false;
      }
    }

    protected override void OnLoad(EventArgs e) {
      base.OnLoad(e);
      // Runs the check once with null arguments, which the handler never reads, so buttons and
      // label match the initial text.
      HandleTextChanged(null, null);
      mAddressInput.Focus();
    }

    protected void HandleOKClicked(object sender, EventArgs e) {
      mProgress = new Progress();
      mProgress.TopMost = true;
      mProgress.StartPosition = this.StartPosition;
      mProgress.Text = "Saving...";
      mProgress.Show(this);
      
      BackgroundWorker progressMonitor = new BackgroundWorker();
      progressMonitor.WorkerReportsProgress = true;
      progressMonitor.WorkerSupportsCancellation = false;
      progressMonitor.DoWork += new DoWorkEventHandler(Save);
      progressMonitor.ProgressChanged += new
        ProgressChangedEventHandler(ProgressChanged);
      progressMonitor.RunWorkerCompleted += new
        RunWorkerCompletedEventHandler(SaveCompleted);
        
      // The address is read here on the UI thread because Save runs on a worker thread and must
      // not touch the TextBox.
      progressMonitor.RunWorkerAsync(
        new string[] { mAddressInput.Text.Trim() });
      // Disabling the form blocks further clicks and edits while the worker runs.
      Enabled = false;
    }

    protected void Save(object pSender, DoWorkEventArgs pArgs) {
      BackgroundWorker bgw = (BackgroundWorker) pSender;
      string[] args = (string[]) pArgs.Argument;
      ServerAddressConfig config = new ServerAddressConfig(mConfigDir);
      // ProgressChanged applies 50 and then 100 to the bar on the UI thread.
      bgw.ReportProgress(50);
      // An exception from Init or Write reaches SaveCompleted as pArgs.Error.
      config.Server.Init();
      config.ServerAddress = args[0];
      config.Server.Write();
      bgw.ReportProgress(100);
      // Keeps the full bar on screen briefly before the dialog closes.
      Thread.Sleep(300);
    }
    
    protected void HandleTryClicked(object sender, EventArgs e) {
      mProgress = new Progress();
      mProgress.TopMost = true;
      mProgress.StartPosition = this.StartPosition;
      mProgress.Text = "Trying connection...";
      // Marquee style, since TryConnection reports no percentages.
      mProgress.Bar.Style = ProgressBarStyle.Marquee;
      mProgress.Show(this);

      BackgroundWorker worker = new BackgroundWorker();
      worker.WorkerReportsProgress = false;
      worker.WorkerSupportsCancellation = false;
      worker.DoWork += new DoWorkEventHandler(TryConnection);
      worker.RunWorkerCompleted += new
        RunWorkerCompletedEventHandler(TryConnectionCompleted);

      worker.RunWorkerAsync(new string[] { mAddressInput.Text.Trim() });
      Enabled = false;
    }
    
    protected void TryConnection(object sender, DoWorkEventArgs pArgs) {
      string[] args = (string[]) pArgs.Argument;
      string serverAddress = args[0];

      // Only whether GetList throws matters here; its exception becomes pArgs.Error in
      // TryConnectionCompleted.
      Downloader.GetList(serverAddress, "config_ui");
    }
    
    private void ProgressChanged(
      object sender, ProgressChangedEventArgs pArgs) {
      
      mProgress.Bar.Value = pArgs.ProgressPercentage;
    }
    
    private void SaveCompleted(
      object sender, RunWorkerCompletedEventArgs pArgs) {
      
      // On error the progress window is closed and the form re-enabled so the user can edit and
      // retry.
      if (pArgs.Error != null) {
        MessageBox.Show(
          this,
          "Failed to save data.  Please contact Quillon.",
          "Quillon: Error",
          MessageBoxButtons.OK,
          MessageBoxIcon.Error,
          MessageBoxDefaultButton.Button1);
        mProgress.Close();
        mProgress.Dispose();
        mProgress = null;
        Enabled = true;
        return;
      }

      if (pArgs.Cancelled) {
        return;
      }
      
      // Setting OK before Close lets HandleClosing skip its exit prompt.
      DialogResult = DialogResult.OK;
      Close();
    }

    private void TryConnectionCompleted(
      object sender, RunWorkerCompletedEventArgs pArgs) {
      
      mProgress.Close();
      mProgress.Dispose();
      mProgress = null;
      
      string title = "Quillon: Success";
      string msg = "Configuration data was validated.";
      // Focus goes to OK after success so Enter saves, or back to the address box after a failure.
      Control focus = mOKButton;
      if (pArgs.Error != null) {
        Transfer.HandleError(
          pArgs.Error, null, "Try connection failed", false);
        title = "Quillon: Fail";
        msg = "Connection failed.  Ensure route to RMS server exists, and " +
          "the server address is correct.";
        focus = mAddressInput;
      } 

      MessageBox.Show(
        this, msg, title, MessageBoxButtons.OK, MessageBoxIcon.Information,
        MessageBoxDefaultButton.Button1);
      Enabled = true;
      // Comes after re-enabling the form, since a disabled form's controls cannot take focus.
      focus.Focus();
    }

    
    /// <summary>
    /// Selects all text on entry or click so typing replaces the old address; an empty box is left
    /// alone.
    /// </summary>
    private void HandleTextBoxEnter(object pSender, EventArgs e) {
      TextBox tb = (TextBox) pSender;
      if (tb.Text.Length > 0) {
        tb.SelectionStart = 0;
        tb.SelectionLength = tb.Text.Length;
      }
    }

    private void HandleClosing(object sender, CancelEventArgs e)  {
      // Any close except after a successful save, including Cancel, which sets
      // DialogResult.Cancel, asks for confirmation.
      if (DialogResult != DialogResult.OK) {
        DialogResult result = MessageBox.Show(
          this,
          "Quillon will not work until it is properly configured.  " +
            "Really exit?    ",
          "Quillon",
          MessageBoxButtons.YesNo,
          MessageBoxIcon.Question,
          MessageBoxDefaultButton.Button1);
        if (result != DialogResult.Yes) {
          // Clearing the result and cancelling the event keeps the dialog open, so a later close
          // asks again.
          DialogResult = DialogResult.None;
          e.Cancel = true;
        }
      }
    }

    #region IDisposable

    protected override void Dispose(bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #endregion

    #region Window Visual Design

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Button mOKButton;
    private System.Windows.Forms.Button mCancelButton;
    private System.Windows.Forms.Label mInfoLabel;
    private System.Windows.Forms.Label mAddressLabel;
    private System.Windows.Forms.TextBox mAddressInput;
    private System.Windows.Forms.Button mTryButton;

    /// <summary>
    /// OK and Try start disabled; Enter presses OK and Escape presses Cancel through AcceptButton
    /// and CancelButton.
    /// </summary>
    private void InitializeComponent() {
      System.ComponentModel.ComponentResourceManager resources =
        new System.ComponentModel.ComponentResourceManager(
          typeof(ConfigUI));

      this.mOKButton = new System.Windows.Forms.Button();
      this.mCancelButton = new System.Windows.Forms.Button();
      this.mInfoLabel = new System.Windows.Forms.Label();
      this.mAddressLabel = new System.Windows.Forms.Label();
      this.mAddressInput = new System.Windows.Forms.TextBox();
      this.mTryButton = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // mOKButton
      // 
      this.mOKButton.Enabled = false;
      this.mOKButton.Location = new System.Drawing.Point(124, 81);
      this.mOKButton.Name = "mOKButton";
      this.mOKButton.Size = new System.Drawing.Size(75, 23);
      this.mOKButton.TabIndex = 7;
      this.mOKButton.Text = "OK";
      this.mOKButton.UseVisualStyleBackColor = true;
      this.mOKButton.Click += new System.EventHandler(this.HandleOKClicked);
      // 
      // mCancelButton
      // 
      this.mCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.mCancelButton.Location = new System.Drawing.Point(205, 81);
      this.mCancelButton.Name = "mCancelButton";
      this.mCancelButton.Size = new System.Drawing.Size(75, 23);
      this.mCancelButton.TabIndex = 8;
      this.mCancelButton.Text = "Cancel";
      this.mCancelButton.UseVisualStyleBackColor = true;
      // 
      // mInfoLabel
      // 
      this.mInfoLabel.AutoSize = true;
      this.mInfoLabel.Location = new System.Drawing.Point(12, 9);
      this.mInfoLabel.Name = "mInfoLabel";
      this.mInfoLabel.Size = new System.Drawing.Size(212, 13);
      this.mInfoLabel.TabIndex = 3;
      this.mInfoLabel.Text = "Information needed for RMS server access.";
      // 
      // mAddressLabel
      // 
      this.mAddressLabel.AutoSize = true;
      this.mAddressLabel.Location = new System.Drawing.Point(12, 49);
      this.mAddressLabel.Name = "mAddressLabel";
      this.mAddressLabel.Size = new System.Drawing.Size(103, 13);
      this.mAddressLabel.TabIndex = 4;
      this.mAddressLabel.Text = "RMS server address";
      // 
      // mAddressInput
      // 
      this.mAddressInput.Location = new System.Drawing.Point(124, 46);
      this.mAddressInput.Name = "mAddressInput";
      this.mAddressInput.Size = new System.Drawing.Size(156, 20);
      this.mAddressInput.TabIndex = 1;
      this.mAddressInput.TextChanged += new System.EventHandler(this.HandleTextChanged);
      this.mAddressInput.Click += new System.EventHandler(this.HandleTextBoxEnter);
      this.mAddressInput.Enter += new System.EventHandler(this.HandleTextBoxEnter);
      // 
      // mTryButton
      // 
      this.mTryButton.Enabled = false;
      this.mTryButton.Location = new System.Drawing.Point(15, 81);
      this.mTryButton.Name = "mTryButton";
      this.mTryButton.Size = new System.Drawing.Size(75, 23);
      this.mTryButton.TabIndex = 6;
      this.mTryButton.Text = "Try";
      this.mTryButton.UseVisualStyleBackColor = true;
      this.mTryButton.Click += new System.EventHandler(this.HandleTryClicked);
      // 
      // ConfigUI
      // 
      this.AcceptButton = this.mOKButton;
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
      this.CancelButton = this.mCancelButton;
      this.ClientSize = new System.Drawing.Size(292, 109);
      this.ControlBox = false;
      this.Controls.Add(this.mTryButton);
      this.Controls.Add(this.mAddressInput);
      this.Controls.Add(this.mAddressLabel);
      this.Controls.Add(this.mInfoLabel);
      this.Controls.Add(this.mCancelButton);
      this.Controls.Add(this.mOKButton);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Name = "ConfigUI";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "Quillon: Configuration";
      this.Closing += new System.ComponentModel.CancelEventHandler(this.HandleClosing);
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    #endregion
  }
}
