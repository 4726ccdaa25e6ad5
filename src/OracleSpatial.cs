/*
 * Collects a TNS data source, user name and password in a fixed-layout dialog and joins them into
 * strOCI_Connection when OK is pressed; the caller reads that field once ShowDialog returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TaldaRio
{
  /// <summary>
  /// Asks for an Oracle connection. OK gives "user/password@datasource", the form that BuildQuery
  /// and TestDatabaseConnections parse after the "oci:" prefix; Cancel leaves it "".
  /// </summary>
  public class OracleSpatial : Form
  {
    public string strOCI_Connection;

    private System.ComponentModel.IContainer components = null;
    Label labelDataSource;
    Label labelUserName;
    Label labelPassword;
    TextBox textBoxDataSource;
    TextBox textBoxUser;
    TextBox textBoxPassword;
    Button buttonOK;
    Button buttonCancel;

    public OracleSpatial(string strBits, Icon icon, Point pt)
    {
      InitializeComponent();
      // Manual has to be set after InitializeComponent, or the Location below is ignored. The
      // dialog is centred on pt.
      this.StartPosition = FormStartPosition.Manual;
      this.Location = new Point(pt.X - this.Width/2, pt.Y - this.Height/2);
      this.Text = strBits + " Oracle Spatial Connection";
      this.Icon = icon;
      strOCI_Connection = "";
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
        components.Dispose();
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.labelDataSource = new System.Windows.Forms.Label();
      this.labelUserName = new System.Windows.Forms.Label();
      this.labelPassword = new System.Windows.Forms.Label();
      this.textBoxDataSource = new System.Windows.Forms.TextBox();
      this.textBoxUser = new System.Windows.Forms.TextBox();
      this.textBoxPassword = new System.Windows.Forms.TextBox();
      this.buttonOK = new System.Windows.Forms.Button();
      this.buttonCancel = new System.Windows.Forms.Button();
      this.SuspendLayout();

      this.labelDataSource.AutoSize = true;
      this.labelDataSource.Location = new Point(3, 9);
      this.labelDataSource.Name = "labelDataSource";
      this.labelDataSource.Size = new Size(133, 13);
      this.labelDataSource.TabIndex = 0;
      this.labelDataSource.Text = "Data Source (TNS Name)";

      this.textBoxDataSource.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.textBoxDataSource.Location = new Point(3, 25);
      this.textBoxDataSource.Name = "textBoxDataSource";
      this.textBoxDataSource.Size = new Size(266, 20);
      this.textBoxDataSource.TabIndex = 1;

      this.labelUserName.AutoSize = true;
      this.labelUserName.Location = new Point(3, 55);
      this.labelUserName.Name = "labelUserName";
      this.labelUserName.Size = new Size(60, 13);
      this.labelUserName.TabIndex = 2;
      this.labelUserName.Text = "User Name";

      this.labelPassword.AutoSize = true;
      this.labelPassword.Location = new Point(145, 55);
      this.labelPassword.Name = "labelPassword";
      this.labelPassword.Size = new Size(53, 13);
      this.labelPassword.TabIndex = 3;
      this.labelPassword.Text = "Password";

      this.textBoxUser.Location = new Point(3, 70);
      this.textBoxUser.Name = "textBoxUser";
      this.textBoxUser.Size = new Size(131, 20);
      this.textBoxUser.TabIndex = 4;

      this.textBoxPassword.Location = new Point(145, 70);
      this.textBoxPassword.Name = "textBoxPassword";
      this.textBoxPassword.PasswordChar = '*';
      this.textBoxPassword.Size = new Size(124, 20);
      this.textBoxPassword.TabIndex = 5;

      this.buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      this.buttonOK.DialogResult = DialogResult.OK;
      this.buttonOK.Location = new Point(116, 109);
      this.buttonOK.Name = "buttonOK";
      this.buttonOK.Size = new Size(75, 23);
      this.buttonOK.TabIndex = 6;
      this.buttonOK.Text = "OK";
      this.buttonOK.UseVisualStyleBackColor = true;
      this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);

      this.buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      this.buttonCancel.DialogResult = DialogResult.Cancel;
      this.buttonCancel.Location = new Point(197, 109);
      this.buttonCancel.Name = "buttonCancel";
      this.buttonCancel.Size = new Size(75, 23);
      this.buttonCancel.TabIndex = 7;
      this.buttonCancel.Text = "Cancel";
      this.buttonCancel.UseVisualStyleBackColor = true;

      this.AcceptButton = this.buttonOK;
      this.AutoScaleDimensions = new SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.CancelButton = this.buttonCancel;
      this.ClientSize = new Size(284, 140);
      this.Controls.Add(this.buttonCancel);
      this.Controls.Add(this.buttonOK);
      this.Controls.Add(this.textBoxPassword);
      this.Controls.Add(this.textBoxUser);
      this.Controls.Add(this.labelPassword);
      this.Controls.Add(this.labelUserName);
      this.Controls.Add(this.textBoxDataSource);
      this.Controls.Add(this.labelDataSource);
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.MinimumSize = new Size(300, 176);
      this.Name = "OracleSpatial";
      this.ShowInTaskbar = false;
      this.SizeGripStyle = SizeGripStyle.Hide;
      this.StartPosition = FormStartPosition.CenterParent;
      this.Text = "Oracle Spatial Connection";
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    /// <summary>
    /// buttonOK's DialogResult closes the form only after this handler runs, so strOCI_Connection
    /// is set before ShowDialog returns OK.
    /// </summary>
    private void buttonOK_Click(object sender, EventArgs e)
    {
      // Fields are joined as typed, with no escaping: user "u", password "p" and data source "db"
      // give "u/p@db", and a "/" or "@" typed into a field stays in the string.
      strOCI_Connection = textBoxUser.Text + "/" + textBoxPassword.Text + "@" + textBoxDataSource.Text;
    }
  }
}
