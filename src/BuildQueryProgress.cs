using System;
using System.Drawing;
using System.Windows.Forms;

namespace TaldaRio
{
  /// <summary>
  /// Shown modally while DoWork loads the query builder's metadata on its worker thread.
  /// setStatus, setErrored and RunComplete come from that thread and are handed to the dialog's
  /// own thread. A RunComplete that comes before the dialog is on screen ends it once it shows.
  /// </summary>
  public class BuildQueryProgress : Form
  {
    public volatile bool bCancelled = false;
    public volatile bool bErrored = false;
    private volatile bool m_bComplete = false;

    private System.ComponentModel.IContainer components = null;
    Label labelStatus;
    Button buttonCancel;

    public BuildQueryProgress(Point pt)
    {
      InitializeComponent();
      // Manual has to be set after InitializeComponent, or the Location below is ignored.
      this.StartPosition = FormStartPosition.Manual;
      this.Location = new Point(pt.X - this.Width/2, pt.Y - this.Height/2);
    }

    public void setStatus(string strStatus)
    {
      RunOnDialogThread(delegate { labelStatus.Text = strStatus; });
    }

    public void setErrored()
    {
      bErrored = true;
    }

    public void RunComplete()
    {
      // Set before the handle is looked at, so OnShown sees it if the dialog is not up yet.
      m_bComplete = true;
      RunOnDialogThread(delegate { Close(); });
    }

    protected override void OnShown(EventArgs e)
    {
      base.OnShown(e);
      if (m_bComplete)
      {
        Close();
      }
    }

    /// <summary>
    /// Before the dialog has a window there is nothing to hand to; after it has gone the call is
    /// dropped.
    /// </summary>
    private void RunOnDialogThread(MethodInvoker work)
    {
      try
      {
        if (IsHandleCreated)
        {
          BeginInvoke(work);
        }
      }
      catch (InvalidOperationException)
      {
      }
    }

    private void buttonCancel_Click(object sender, EventArgs e)
    {
      // DoWork notices this within a second, stops the load and calls RunComplete.
      bCancelled = true;
      buttonCancel.Enabled = false;
      labelStatus.Text = "Cancelling...";
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
        components.Dispose();
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.labelStatus = new System.Windows.Forms.Label();
      this.buttonCancel = new System.Windows.Forms.Button();
      this.SuspendLayout();

      this.labelStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.labelStatus.Location = new Point(9, 12);
      this.labelStatus.Name = "labelStatus";
      this.labelStatus.Size = new Size(296, 13);
      this.labelStatus.TabIndex = 0;
      this.labelStatus.Text = "Loading Tables...";

      this.buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      this.buttonCancel.Location = new Point(230, 40);
      this.buttonCancel.Name = "buttonCancel";
      this.buttonCancel.Size = new Size(75, 23);
      this.buttonCancel.TabIndex = 1;
      this.buttonCancel.Text = "Cancel";
      this.buttonCancel.UseVisualStyleBackColor = true;
      this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);

      this.AutoScaleDimensions = new SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.ClientSize = new Size(314, 72);
      this.ControlBox = false;
      this.Controls.Add(this.buttonCancel);
      this.Controls.Add(this.labelStatus);
      this.FormBorderStyle = FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "BuildQueryProgress";
      this.ShowInTaskbar = false;
      this.StartPosition = FormStartPosition.CenterParent;
      this.Text = "Loading Metadata";
      this.ResumeLayout(false);
    }
  }
}
