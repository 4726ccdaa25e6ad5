/*
 * Holds an ODBC data-source picker dialog and a wrapper that runs the query builder either
 * in-process or through a separate 32-bit helper. ODBC_DataSources lists DSN names from the system
 * and user registry hives, optionally keeping only Teradata ones, and builds a
 * "DSN=...;UID=...;PWD=..." string into a public field when OK is clicked. Its admin button
 * launches the ODBC administrator, waits for it to close and reloads the list. CallBuildQuery does
 * all its work in the constructor and leaves its results in two public fields.
 */
using System;
using System.Runtime.InteropServices;
using ActiveDatabaseSoftware.ActiveQueryBuilder;
using System.Windows.Forms;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Drawing;
using System.Data.OracleClient;


namespace TaldaRio
{
  public class ODBC_DataSources : Form
  {
    /// <summary>
    /// Stays empty until OK is clicked on a real DSN. buttonOK carries DialogResult.OK, so choosing
    /// the placeholder still closes the dialog with OK but leaves this empty.
    /// </summary>
    public string strODBC_Connection;
    /// <summary>
    /// Combo-box item whose ToString supplies the visible text, e.g. "Sales  (System)". A None
    /// entry shows its name alone.
    /// </summary>
    public class DSNInfo
    {
        internal string strName;
        internal DataSourceType dsType;
        public DSNInfo(string name, DataSourceType type)
        {
          strName = name;
          dsType = type;
        }

        public override string ToString()
        {
          string strInfo = strName;
          if (dsType == DataSourceType.System)
          {
            strInfo += "  (System)";
          }
          else if (dsType == DataSourceType.User)
          {
            strInfo += "  (User)";
          }
          return strInfo;
        }
    }

    private System.ComponentModel.IContainer components;
    Label labelDSN;
    ComboBox comboBoxDSN;
    Label labelUserName;
    Label labelPassword;
    TextBox textBoxUser;
    TextBox textBoxPassword;
    Button button_Admin;
    Button buttonOK;
    Button buttonCancel;

    /// <summary>
    /// Set only for the "tdbl:" type. The constructor sets it before calling LoadDataSources
    /// because GetDataSourceNames filters on it.
    /// </summary>
    private bool m_bIsTeradata;
    
    public enum DataSourceType
    {
      System = 0,
      User,
      None
    }

    /// <summary>
    /// pt is the desired centre. For a form 300 by 176, pt (400,300) puts the corner at (250,212).
    /// bIs32bit only changes the title.
    /// </summary>
    public ODBC_DataSources(string strType, bool bIs32bit, Icon icon, Point pt)
    {
      InitializeComponent();
      // Manual placement overrides the CenterParent set in InitializeComponent.
      this.StartPosition = FormStartPosition.Manual;
      this.Location = new Point(pt.X - this.Width/2, pt.Y - this.Height/2);
      string strTitle = "ODBC";
      if (strType == "sdbc:")
      {
        strTitle = "Spatial ODBC";
      }
      else if (strType == "tdbl:")
      {
        m_bIsTeradata = true;
        strTitle = "Teradata Bulk";
        labelPassword.Text = "Password";
        labelUserName.Text = "User Name";
        labelDSN.Text = "Teradata Data Source Name";
      }

      if (bIs32bit)
      {
        this.Text = "32 Bit " + strTitle + " Connection";
      }
      else
      {
        this.Text = strTitle + " Connection";
      }

      this.Icon = icon;

      LoadDataSources();
      strODBC_Connection = "";
    }

    /// <summary>
    /// System DSNs are listed before user DSNs. The None placeholder keeps the list non-empty, so
    /// selecting index 0 is always valid.
    /// </summary>
    public void LoadDataSources()
    {
      comboBoxDSN.Items.Clear();

      GetDataSourceNames(true);
      GetDataSourceNames(false);

      if (comboBoxDSN.Items.Count == 0)
      {
        comboBoxDSN.Items.Add(new DSNInfo("No ODBC DSNs Available", DataSourceType.None));
      }
      comboBoxDSN.SelectedIndex = 0;
    }

    /// <summary>
    /// Each value name under the key is a DSN, and its value data is the driver description. A
    /// missing key adds nothing. In Teradata mode, a DSN is kept only when its description starts
    /// with "Teradata", compared case-insensitively.
    /// </summary>
    private void GetDataSourceNames(bool bSystem)
    {
      // time to do some registry hacking
      DataSourceType cType = DataSourceType.User;
      string strRegKey = "SOFTWARE\\ODBC\\ODBC.INI\\ODBC Data Sources";
      Microsoft.Win32.RegistryKey rkDSN = null;
      if (bSystem)
      {
        rkDSN = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strRegKey);
        cType = DataSourceType.System;
      }
      else
      {
        rkDSN = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(strRegKey);
      }

      if (rkDSN == null)
      {
        return;
      }
      
      string[] strDSNs = rkDSN.GetValueNames();
      foreach (string strDSN in strDSNs)
      {
        Object oDSN_Type = rkDSN.GetValue(strDSN);
        if (oDSN_Type != null)
        {
          if (m_bIsTeradata)
          {
            string strDBType = oDSN_Type.ToString();
            if (strDBType.IndexOf("Teradata", StringComparison.CurrentCultureIgnoreCase) == 0)
            {
              comboBoxDSN.Items.Add(new DSNInfo(strDSN, cType));
            }
          }
          else
          {
            comboBoxDSN.Items.Add(new DSNInfo(strDSN, cType));
          }
        }
      }

      // Any error while closing the key is swallowed.
      try
      {
        rkDSN.Close();
      }
      catch
      {
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
        components.Dispose();
      base.Dispose(disposing);
    }



    private void InitializeComponent()
    {
      this.labelDSN = new System.Windows.Forms.Label();
      this.comboBoxDSN = new System.Windows.Forms.ComboBox();
      this.labelUserName = new System.Windows.Forms.Label();
      this.labelPassword = new System.Windows.Forms.Label();
      this.textBoxUser = new System.Windows.Forms.TextBox();
      this.textBoxPassword = new System.Windows.Forms.TextBox();
      this.button_Admin = new System.Windows.Forms.Button();
      this.buttonOK = new System.Windows.Forms.Button();
      this.buttonCancel = new System.Windows.Forms.Button();
      this.SuspendLayout();

      this.labelDSN.AutoSize = true;
      this.labelDSN.Location = new Point(3, 9);
      this.labelDSN.Name = "labelDSN";
      this.labelDSN.Size = new Size(98, 13);
      this.labelDSN.TabIndex = 0;
      this.labelDSN.Text = "Data Source Name";
      // 
      // comboBoxDSN
      // 
      this.comboBoxDSN.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.comboBoxDSN.DropDownStyle = ComboBoxStyle.DropDownList;
      this.comboBoxDSN.FormattingEnabled = true;
      this.comboBoxDSN.Location = new Point(3, 25);
      this.comboBoxDSN.Name = "comboBoxDSN";
      this.comboBoxDSN.Size = new Size(266, 21);
      this.comboBoxDSN.TabIndex = 1;

      this.labelUserName.AutoSize = true;
      this.labelUserName.Location = new Point(3, 55);
      this.labelUserName.Name = "labelUserName";
      this.labelUserName.Size = new Size(108, 13);
      this.labelUserName.TabIndex = 2;
      this.labelUserName.Text = "User Name (Optional)";

      this.labelPassword.AutoSize = true;
      this.labelPassword.Location = new Point(145, 55);
      this.labelPassword.Name = "labelPassword";
      this.labelPassword.Size = new Size(101, 13);
      this.labelPassword.TabIndex = 3;
      this.labelPassword.Text = "Password (Optional)";

      this.textBoxUser.Location = new Point(3, 70);
      this.textBoxUser.Name = "textBoxUser";
      this.textBoxUser.Size = new Size(131, 20);
      this.textBoxUser.TabIndex = 4;

      this.textBoxPassword.Location = new Point(145, 70);
      this.textBoxPassword.Name = "textBoxPassword";
      this.textBoxPassword.PasswordChar = '*';
      this.textBoxPassword.Size = new Size(124, 20);
      this.textBoxPassword.TabIndex = 5;

      this.button_Admin.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
      this.button_Admin.Location = new Point(3, 109);
      this.button_Admin.Name = "button_Admin";
      this.button_Admin.Size = new Size(91, 23);
      this.button_Admin.TabIndex = 6;
      this.button_Admin.Text = "ODBC Admin";
      this.button_Admin.UseVisualStyleBackColor = true;
      this.button_Admin.Click += new System.EventHandler(this.button_Admin_Click);

      this.buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      this.buttonOK.DialogResult = DialogResult.OK;
      this.buttonOK.Location = new Point(116, 109);
      this.buttonOK.Name = "buttonOK";
      this.buttonOK.Size = new Size(75, 23);
      this.buttonOK.TabIndex = 7;
      this.buttonOK.Text = "OK";
      this.buttonOK.UseVisualStyleBackColor = true;
      this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);

      this.buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      this.buttonCancel.DialogResult = DialogResult.Cancel;
      this.buttonCancel.Location = new Point(197, 109);
      this.buttonCancel.Name = "buttonCancel";
      this.buttonCancel.Size = new Size(75, 23);
      this.buttonCancel.TabIndex = 8;
      this.buttonCancel.Text = "Cancel";
      this.buttonCancel.UseVisualStyleBackColor = true;

      this.AcceptButton = this.buttonOK;
      this.AutoScaleDimensions = new SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.CancelButton = this.buttonCancel;
      this.ClientSize = new Size(284, 140);
      this.Controls.Add(this.buttonCancel);
      this.Controls.Add(this.buttonOK);
      this.Controls.Add(this.button_Admin);
      this.Controls.Add(this.textBoxPassword);
      this.Controls.Add(this.textBoxUser);
      this.Controls.Add(this.labelPassword);
      this.Controls.Add(this.labelUserName);
      this.Controls.Add(this.comboBoxDSN);
      this.Controls.Add(this.labelDSN);
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.MinimumSize = new Size(300, 176);
      this.Name = "ODBC_DataSources";
      this.ShowInTaskbar = false;
      this.SizeGripStyle = SizeGripStyle.Hide;
      this.StartPosition = FormStartPosition.CenterParent;
      this.Text = "ODBC Connection";
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    /// <summary>
    /// With DSN "Sales", user "u1" and an empty password, the result is "DSN=Sales;UID=u1". Empty
    /// fields are left out, and values go in exactly as typed.
    /// </summary>
    private void buttonOK_Click(object sender, EventArgs e)
    {
      DSNInfo info = comboBoxDSN.SelectedItem as DSNInfo;
      // The placeholder shown when there are no DSNs gives no connection.
      if (info.dsType == DataSourceType.None)
      {
        return;
      }
      strODBC_Connection = "DSN=" + info.strName;
      if (textBoxUser.Text != "")
      {
        strODBC_Connection += ";UID=" + textBoxUser.Text;
      }
      if (textBoxPassword.Text != "")
      {
        strODBC_Connection += ";PWD=" + textBoxPassword.Text;
      }
    }

    /// <summary>
    /// Starts the ODBC administrator through the shell and polls HasExited until it closes, keeping
    /// the UI thread busy. Launch errors are ignored. The finally block reloads the list either
    /// way, so DSNs added there appear.
    /// </summary>
    private void button_Admin_Click(object sender, EventArgs e)
    {
      try
      {
        System.Diagnostics.Process ProcessODBCAD32 = new System.Diagnostics.Process();
        ProcessODBCAD32.StartInfo.FileName = "odbcad32.exe";
        ProcessODBCAD32.StartInfo.UseShellExecute = true;
        ProcessODBCAD32.Start();

        // sit and wait
        bool bWaiting = true;
        while (bWaiting)
        {
          if (ProcessODBCAD32.HasExited)
          {
            bWaiting = false;
          }
        }
        ProcessODBCAD32.Close();
      }
      catch (Exception)
      {
      }
      finally
      {
        LoadDataSources();
      }
    }
  }

  // interface to CBuildQuery.ocx
  public class CallBuildQuery
  {
    /// <summary>
    /// Holds the bare query text returned by the builder, or stays empty when nothing was chosen.
    /// </summary>
    public string m_strQuery;
    /// <summary>
    /// Holds "connection|query", where the connection is the caller's original string, including
    /// any "aka:" or "32bit:" prefix.
    /// </summary>
    public string m_strResult;

    /// <summary>
    /// All the work happens here, and the caller reads the two fields once construction finishes.
    /// </summary>
    public CallBuildQuery(int nFileFormat, string strConnection, string strPrevQuery, string strHelpFile, string strDefaultTempPath, BuildQuery.HelpClickedDelgate helpDelegate, Icon icon, Point pt)
    {
      m_strResult = "";
      m_strQuery = "";

      string strOriginalConnection = strConnection;
      // An "aka:" connection is translated through DataWrapC. An empty translation leaves the
      // original string in place.
      if (strConnection.StartsWith("aka:", StringComparison.CurrentCultureIgnoreCase))
      {
        string strAliasConnection = DataWrapC.SRC_TranslateAlias(strConnection);
        if (strAliasConnection != "")
        {
          strConnection = strAliasConnection;
        }
      }

      // IntPtr.Size 8 means a 64-bit process. There, "32bit:" connections go to CallConnection32
      // with the prefix removed and a command line such as /VQB /HELP="C:\h.chm", matching the
      // switches Program parses.
      if ((System.IntPtr.Size == 8) && (strConnection.StartsWith("32bit:", StringComparison.CurrentCultureIgnoreCase)))
      {
        string strHelpFilePath = "\"" + strHelpFile;

        string strCommandLine = "/VQB /HELP=" + strHelpFilePath + "\"";
        CallConnection32 cc32 = new CallConnection32(strCommandLine, strConnection.Substring("32bit:".Length), strPrevQuery, strDefaultTempPath, pt);
        cc32.Run();
        if (cc32.m_strResult != "")
        {
          this.m_strQuery = cc32.m_strResult;
          this.m_strResult = strOriginalConnection + "|" + this.m_strQuery;
        }
      }
      else
      {
        // In a 32-bit process, or when there is no prefix, the prefix is dropped and the builder
        // runs in-process with the caller's help handler.
        if (strConnection.StartsWith("32bit:", StringComparison.CurrentCultureIgnoreCase))
        {
          strConnection = strConnection.Substring("32bit:".Length);
        }

        BuildQuery bqQuery = new BuildQuery(nFileFormat, strConnection, strPrevQuery, icon, pt);
        bqQuery.SetHelpHandler(helpDelegate);
        if (bqQuery.ShowDialog() == DialogResult.OK)
        {
          this.m_strQuery = bqQuery.GetResult();
          this.m_strResult = strOriginalConnection + "|" + this.m_strQuery;
        }

        // The builder's connection is closed and the builder disposed whatever the dialog
        // returned.
        bqQuery.CloseConnection();
        bqQuery.Dispose();
      }
    }
  }
}
