/*
 * Small window with a single progress bar and no control box, shown over ConfigUI while it saves
 * or tests a connection; callers set the bar's value or style through Bar.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace talvivia.delta4n.gui {
  public class Progress : Form {
    private System.ComponentModel.IContainer components;
    protected System.Windows.Forms.ProgressBar mProgress;

    public Progress() {
      InitializeComponent();
    }

    public ProgressBar Bar {
      get { return mProgress; }
    }

    #region IDisposable

    protected override void Dispose(bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #endregion

    #region Progress Bar Visual Design

    private void InitializeComponent() {
      System.ComponentModel.ComponentResourceManager
        resources = new System.ComponentModel.ComponentResourceManager(
          typeof(Progress));
      mProgress = new System.Windows.Forms.ProgressBar();
      SuspendLayout();

      // mProgress:
      mProgress.Location = new System.Drawing.Point(12, 12);
      mProgress.Name = "mProgress";
      mProgress.Size = new System.Drawing.Size(217, 12);
      mProgress.TabIndex = 0;

      // Progress:
      AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
      ClientSize = new System.Drawing.Size(241, 36);
      ControlBox = false;
      Controls.Add(this.mProgress);
      Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      MaximizeBox = false;
      MinimizeBox = false;
      Name = "Progress";
      ShowIcon = false;
      ShowInTaskbar = false;
      StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      Text = "Making steady progress...";
      ResumeLayout(false);

    }
    #endregion
  }
}
