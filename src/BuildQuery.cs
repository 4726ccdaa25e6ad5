/*
 * Shows a modal dialog where the user can pick a table, build a query visually, fill in
 * stored-procedure arguments or edit SQL text, and GetResult returns the chosen text. The
 * constructor rewrites the incoming connection string according to the numeric file format. It
 * then connects a metadata provider to the query builder, picks a syntax provider from the
 * reported provider or driver name, and fills the table list, falling back to DataWrapC when that
 * path fails. strPreviousSQL is the state shared between tabs: tabControl1_SelectedIndexChanged
 * reads it back from the tab being left and loads it into the tab being entered. Stored-procedure
 * definitions arrive as XML from DataWrapC and are kept in m_nSprocs, in the same order as
 * listBox_Sprocs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using ActiveDatabaseSoftware.ActiveQueryBuilder;
using System.Data.OleDb;
using System.Data.OracleClient;
using System.Data.Odbc;
using System.Collections;
using TaldaRio;
using System.Xml;
using System.Text.RegularExpressions;

namespace TaldaRio
{
    public class BuildQuery : Form
    {
        /// <summary>
        /// One stored-procedure parameter: its name and type come from XML attributes, and strValue
        /// holds the text the user entered, or "NULL" or null when there is none.
        /// </summary>
        public class SprocParamInfo
        {
            public string strParamName;
            public string strParamType;
            public string strValue;
        };
        /// <summary>
        /// One stored procedure and its parameters in XML order; row i of the parameter grid is
        /// filled from param_info[i], and values are saved back by that same index.
        /// </summary>
        public class SprocInfo
        {
            public string strParamName;
            public ArrayList param_info;
            
            public SprocInfo(string param_name)
            {
                strParamName = param_name;
                param_info = new ArrayList();
            }
        };

        /// <summary>
        /// Callback type for the Help button and the F1 key, registered through SetHelpHandler.
        /// </summary>
        public delegate void HelpClickedDelgate();

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button button_Cancel;
        private System.Windows.Forms.Button button_OK;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage_Tables;
        private System.Windows.Forms.TabPage tabPage_VisualQuery;
        private System.Windows.Forms.TabPage tabPage_SQL;
        private ActiveDatabaseSoftware.ActiveQueryBuilder.QueryBuilder queryBuilder1;
        private System.Windows.Forms.ListBox listBox_Tables;
        private System.Windows.Forms.RichTextBox richTextBox_SQL;
        private System.Windows.Forms.Button button_Help;
        private System.Windows.Forms.TabPage tabPage_Sprocs;
        private System.Windows.Forms.ListBox listBox_Sprocs;
        private System.Windows.Forms.DataGridView dataGridView_Sprocs;
        private System.Windows.Forms.DataGridViewTextBoxColumn Col_Param;
        private System.Windows.Forms.DataGridViewTextBoxColumn Column2;
        private System.Windows.Forms.DataGridViewTextBoxColumn Value;

        /// <summary>
        /// Format code passed to the constructor; GetResult uses it to add the "gdb:" prefix back
        /// for format 20, and load_SprocsTabData passes it to DataWrapC.
        /// </summary>
        private int m_nFileFormat;
        /// <summary>
        /// Tab that was selected before the current change, so the tab handler knows which control
        /// to read the query back from; it stays null until the handler first records a tab.
        /// </summary>
        private TabPage nPreviousTab;

        private event HelpClickedDelgate HelpClicked;

        /// <summary>
        /// SprocInfo objects added in the same order as listBox_Sprocs items, so a list index also
        /// indexes this collection.
        /// </summary>
        private ArrayList m_nSprocs = new ArrayList();
        /// <summary>
        /// Index of the procedure whose parameters are in the grid, or -1 before any is shown; its
        /// edited values are saved before the grid is refilled.
        /// </summary>
        int m_nPreviousSprocIndex = -1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.button_Cancel = new System.Windows.Forms.Button();
            this.button_OK = new System.Windows.Forms.Button();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage_Tables = new System.Windows.Forms.TabPage();
            this.listBox_Tables = new System.Windows.Forms.ListBox();
            this.tabPage_VisualQuery = new System.Windows.Forms.TabPage();
            this.queryBuilder1 = new ActiveDatabaseSoftware.ActiveQueryBuilder.QueryBuilder();
            this.tabPage_Sprocs = new System.Windows.Forms.TabPage();
            this.dataGridView_Sprocs = new System.Windows.Forms.DataGridView();
            this.Col_Param = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Column2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Value = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.listBox_Sprocs = new System.Windows.Forms.ListBox();
            this.tabPage_SQL = new System.Windows.Forms.TabPage();
            this.richTextBox_SQL = new System.Windows.Forms.RichTextBox();
            this.button_Help = new System.Windows.Forms.Button();
            this.tabControl1.SuspendLayout();
            this.tabPage_Tables.SuspendLayout();
            this.tabPage_VisualQuery.SuspendLayout();
            this.tabPage_Sprocs.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView_Sprocs)).BeginInit();
            this.tabPage_SQL.SuspendLayout();
            this.SuspendLayout();
            // 
            // button_Cancel
            // 
            this.button_Cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button_Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button_Cancel.Location = new System.Drawing.Point(560, 520);
            this.button_Cancel.Name = "button_Cancel";
            this.button_Cancel.Size = new System.Drawing.Size(75, 23);
            this.button_Cancel.TabIndex = 4;
            this.button_Cancel.Text = "Cancel";
            this.button_Cancel.UseVisualStyleBackColor = true;
            // 
            // button_OK
            // 
            this.button_OK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button_OK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.button_OK.Location = new System.Drawing.Point(480, 520);
            this.button_OK.Name = "button_OK";
            this.button_OK.Size = new System.Drawing.Size(75, 23);
            this.button_OK.TabIndex = 4;
            this.button_OK.Text = "OK";
            this.button_OK.UseVisualStyleBackColor = true;
            // 
            // tabControl1
            // 
            this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl1.Appearance = System.Windows.Forms.TabAppearance.Buttons;
            this.tabControl1.Controls.Add(this.tabPage_Tables);
            this.tabControl1.Controls.Add(this.tabPage_VisualQuery);
            this.tabControl1.Controls.Add(this.tabPage_Sprocs);
            this.tabControl1.Controls.Add(this.tabPage_SQL);
            this.tabControl1.Location = new System.Drawing.Point(7, 10);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(708, 504);
            this.tabControl1.TabIndex = 5;
            this.tabControl1.SelectedIndexChanged += new System.EventHandler(this.tabControl1_SelectedIndexChanged);
            // 
            // tabPage_Tables
            // 
            this.tabPage_Tables.Controls.Add(this.listBox_Tables);
            this.tabPage_Tables.Location = new System.Drawing.Point(4, 25);
            this.tabPage_Tables.Name = "tabPage_Tables";
            this.tabPage_Tables.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage_Tables.Size = new System.Drawing.Size(700, 475);
            this.tabPage_Tables.TabIndex = 0;
            this.tabPage_Tables.Text = "Tables";
            this.tabPage_Tables.UseVisualStyleBackColor = true;
            // 
            // listBox_Tables
            // 
            this.listBox_Tables.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.listBox_Tables.FormattingEnabled = true;
            this.listBox_Tables.Location = new System.Drawing.Point(3, 3);
            this.listBox_Tables.Name = "listBox_Tables";
            this.listBox_Tables.Size = new System.Drawing.Size(610, 459);
            this.listBox_Tables.Sorted = true;
            this.listBox_Tables.TabIndex = 0;
            this.listBox_Tables.SelectedIndexChanged += new System.EventHandler(this.listBox_Tables_SelectedIndexChanged);
            this.listBox_Tables.DoubleClick += new System.EventHandler(this.listBox_Tables_DoubleClick);
            // 
            // tabPage_VisualQuery
            // 
            this.tabPage_VisualQuery.Controls.Add(this.queryBuilder1);
            this.tabPage_VisualQuery.Location = new System.Drawing.Point(4, 25);
            this.tabPage_VisualQuery.Name = "tabPage_VisualQuery";
            this.tabPage_VisualQuery.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage_VisualQuery.Size = new System.Drawing.Size(700, 475);
            this.tabPage_VisualQuery.TabIndex = 1;
            this.tabPage_VisualQuery.Text = "Visual Query Builder";
            this.tabPage_VisualQuery.UseVisualStyleBackColor = true;
            // 
            // queryBuilder1
            // 
            this.queryBuilder1.AddObjectFormOptions.Height = 342;
            this.queryBuilder1.AddObjectFormOptions.MinimumSize = new System.Drawing.Size(430, 430);
            this.queryBuilder1.AddObjectFormOptions.Width = 294;
            this.queryBuilder1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.queryBuilder1.DiagramObjectColor = System.Drawing.SystemColors.Window;
            this.queryBuilder1.DiagramObjectFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.queryBuilder1.Location = new System.Drawing.Point(3, 3);
            this.queryBuilder1.MetadataProvider = null;
            this.queryBuilder1.MetadataTreeOptions.DatabaseImageIndex = 6;
            this.queryBuilder1.MetadataTreeOptions.ImageList = null;
            this.queryBuilder1.MetadataTreeOptions.ProceduresNodeImageIndex = 4;
            this.queryBuilder1.MetadataTreeOptions.ProceduresNodeText = null;
            this.queryBuilder1.MetadataTreeOptions.SchemaImageIndex = 5;
            this.queryBuilder1.MetadataTreeOptions.SystemProceduresImageIndex = 2;
            this.queryBuilder1.MetadataTreeOptions.SystemTablesImageIndex = 0;
            this.queryBuilder1.MetadataTreeOptions.SystemViewsImageIndex = 1;
            this.queryBuilder1.MetadataTreeOptions.TablesNodeImageIndex = 4;
            this.queryBuilder1.MetadataTreeOptions.TablesNodeText = null;
            this.queryBuilder1.MetadataTreeOptions.TreeWidth = 200;
            this.queryBuilder1.MetadataTreeOptions.UserProceduresImageIndex = 2;
            this.queryBuilder1.MetadataTreeOptions.UserTablesImageIndex = 0;
            this.queryBuilder1.MetadataTreeOptions.UserViewsImageIndex = 1;
            this.queryBuilder1.MetadataTreeOptions.ViewsNodeImageIndex = 4;
            this.queryBuilder1.MetadataTreeOptions.ViewsNodeText = null;
            this.queryBuilder1.Name = "queryBuilder1";
            this.queryBuilder1.QueryStructureTreeOptions.FieldImageIndex = 8;
            this.queryBuilder1.QueryStructureTreeOptions.FieldsImageIndex = 7;
            this.queryBuilder1.QueryStructureTreeOptions.FieldsNodeText = "Expressions";
            this.queryBuilder1.QueryStructureTreeOptions.FromImageIndex = 4;
            this.queryBuilder1.QueryStructureTreeOptions.FromNodeText = "Objects";
            this.queryBuilder1.QueryStructureTreeOptions.FromObjImageIndex = 0;
            this.queryBuilder1.QueryStructureTreeOptions.ImageList = null;
            this.queryBuilder1.QueryStructureTreeOptions.QueriesImageIndex = 3;
            this.queryBuilder1.QueryStructureTreeOptions.TreeWidth = 200;
            this.queryBuilder1.QueryStructureTreeOptions.UnionsNodeText = "Unions";
            this.queryBuilder1.Size = new System.Drawing.Size(610, 469);
            this.queryBuilder1.SyntaxProvider = null;
            this.queryBuilder1.TabIndex = 2;
            this.queryBuilder1.TreeFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            // 
            // tabPage_Sprocs
            // 
            this.tabPage_Sprocs.Controls.Add(this.dataGridView_Sprocs);
            this.tabPage_Sprocs.Controls.Add(this.listBox_Sprocs);
            this.tabPage_Sprocs.Location = new System.Drawing.Point(4, 25);
            this.tabPage_Sprocs.Name = "tabPage_Sprocs";
            this.tabPage_Sprocs.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage_Sprocs.Size = new System.Drawing.Size(700, 475);
            this.tabPage_Sprocs.TabIndex = 3;
            this.tabPage_Sprocs.Text = "Stored Procedures";
            this.tabPage_Sprocs.UseVisualStyleBackColor = true;
            // 
            // dataGridView_Sprocs
            // 
            this.dataGridView_Sprocs.AllowUserToAddRows = false;
            this.dataGridView_Sprocs.AllowUserToDeleteRows = false;
            this.dataGridView_Sprocs.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView_Sprocs.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Col_Param,
            this.Column2,
            this.Value});
            this.dataGridView_Sprocs.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnEnter;
            this.dataGridView_Sprocs.Location = new System.Drawing.Point(198, 6);
            this.dataGridView_Sprocs.MultiSelect = false;
            this.dataGridView_Sprocs.Name = "dataGridView_Sprocs";
            this.dataGridView_Sprocs.RowHeadersVisible = false;
            this.dataGridView_Sprocs.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this.dataGridView_Sprocs.Size = new System.Drawing.Size(496, 459);
            this.dataGridView_Sprocs.TabIndex = 1;
            this.dataGridView_Sprocs.CurrentCellDirtyStateChanged += new System.EventHandler(this.dataGridView_Sprocs_CurrentCellDirtyStateChanged);
            // 
            // Col_Param
            // 
            this.Col_Param.HeaderText = "Parameter";
            this.Col_Param.Name = "Col_Param";
            this.Col_Param.ReadOnly = true;
            this.Col_Param.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // Column2
            // 
            this.Column2.HeaderText = "Datatype";
            this.Column2.Name = "Column2";
            this.Column2.ReadOnly = true;
            this.Column2.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // Value
            // 
            this.Value.HeaderText = "Value";
            this.Value.MinimumWidth = 200;
            this.Value.Name = "Value";
            this.Value.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.Value.Width = 200;
            // 
            // listBox_Sprocs
            // 
            this.listBox_Sprocs.FormattingEnabled = true;
            this.listBox_Sprocs.Location = new System.Drawing.Point(6, 6);
            this.listBox_Sprocs.Name = "listBox_Sprocs";
            this.listBox_Sprocs.Size = new System.Drawing.Size(186, 459);
            this.listBox_Sprocs.TabIndex = 0;
            this.listBox_Sprocs.SelectedIndexChanged += new System.EventHandler(this.listBox_Sprocs_SelectedIndexChanged);
            // 
            // tabPage_SQL
            // 
            this.tabPage_SQL.Controls.Add(this.richTextBox_SQL);
            this.tabPage_SQL.Location = new System.Drawing.Point(4, 25);
            this.tabPage_SQL.Name = "tabPage_SQL";
            this.tabPage_SQL.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage_SQL.Size = new System.Drawing.Size(700, 475);
            this.tabPage_SQL.TabIndex = 2;
            this.tabPage_SQL.Text = "SQL Editor";
            this.tabPage_SQL.UseVisualStyleBackColor = true;
            // 
            // richTextBox_SQL
            // 
            this.richTextBox_SQL.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.richTextBox_SQL.Location = new System.Drawing.Point(3, 3);
            this.richTextBox_SQL.Name = "richTextBox_SQL";
            this.richTextBox_SQL.Size = new System.Drawing.Size(694, 469);
            this.richTextBox_SQL.TabIndex = 0;
            this.richTextBox_SQL.Text = " SELECT * FROM";
            // 
            // button_Help
            // 
            this.button_Help.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button_Help.Location = new System.Drawing.Point(640, 520);
            this.button_Help.Name = "button_Help";
            this.button_Help.Size = new System.Drawing.Size(75, 23);
            this.button_Help.TabIndex = 4;
            this.button_Help.Text = "Help";
            this.button_Help.UseVisualStyleBackColor = true;
            // 
            // BuildQuery
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(720, 551);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.button_Help);
            this.Controls.Add(this.button_OK);
            this.Controls.Add(this.button_Cancel);
            this.Name = "BuildQuery";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Choose Table or Specify Query";
            this.tabControl1.ResumeLayout(false);
            this.tabPage_Tables.ResumeLayout(false);
            this.tabPage_VisualQuery.ResumeLayout(false);
            this.tabPage_Sprocs.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView_Sprocs)).EndInit();
            this.tabPage_SQL.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Wires the Help button click and the F1 key to the given callback; KeyPreview lets the
        /// form see F1 even when a child control has focus.
        /// </summary>
        public void SetHelpHandler(HelpClickedDelgate helpDelegate)
        {
            button_Help.Enabled = true;
            KeyPreview = true;
            this.KeyDown += new KeyEventHandler(BuildQuery_KeyDown);
            button_Help.Click += new EventHandler(button_Help_Click);
            HelpClicked += helpDelegate;
        }

        private void button_Help_Click(object sender, EventArgs e)
        {
            // With no registered callback, a click or F1 does nothing.
            if (HelpClicked != null)
                HelpClicked();
        }

        private void BuildQuery_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F1)
                button_Help_Click(sender, e);
        }

        public void CloseConnection()
        {
            // MetadataProvider is null in InitializeComponent and is only set when a connection
            // was attempted, so every link is checked before disconnecting.
            if (queryBuilder1 != null && queryBuilder1.MetadataProvider != null && queryBuilder1.MetadataProvider.Connected)
                queryBuilder1.MetadataProvider.Disconnect();
        }

        public BuildQuery(int nFileFormat, string strConnect, string strQuery, Icon icon, Point pt)
        {
            InitializeComponent();
            // use manual start position to avoid flicking effect
            StartPosition = FormStartPosition.Manual;
            // Location is the top-left corner, so half the form's size is subtracted to centre the
            // form on pt.
            Location = new Point(pt.X - this.Width / 2, pt.Y - this.Height / 2);
            Icon = icon;

            button_Help.Enabled = true;

            m_nFileFormat = nFileFormat;

            bool bIsMSSQLProvider = false;
            bool bConnectionOk = true;
            string strFullConnect = strConnect;
            // Normalises the connection string per format; formats that set bConnectionOk to false
            // skip the metadata connection and later get their table list from DataWrapC.
            switch (nFileFormat)
            {
                // The file formats in this group get an OLE DB string with the path as Data
                // Source, e.g. "x.mdb" becomes "Provider=Microsoft.Jet.OLEDB.4.0;Data
                // Source=x.mdb" for format 1.
                case 1:
                case 24:
                case 32:
                    if (nFileFormat == 1) // FileFormat_MDB
                    {
                        strFullConnect = "Provider=Microsoft.Jet.OLEDB.4.0";
                    }
                    else
                    {
                        strFullConnect = "Provider=Microsoft.ACE.OLEDB.12.0";
                    }
                    strFullConnect += ";Data Source=";
                    strFullConnect += strConnect;
                    strConnect = strFullConnect;
                    break;
                // The spreadsheet formats build a full OLE DB string but still skip the metadata
                // connection; this rewritten string is what DataWrapC receives later.
                case 8:
                case 25:
                case 33:
                    bConnectionOk = false;
                    if (nFileFormat == 8) // FileFormat_XLS
                    {
                        strFullConnect = "Provider=Microsoft.Jet.OLEDB.4.0;Extended Properties=\"Excel 8.0";
                    }
                    else
                    {
                        strFullConnect = "Provider=Microsoft.ACE.OLEDB.12.0;Extended Properties=\"Excel 12.0";
                    }
                    strFullConnect += ";IMEX=1;Locale Identifier=1033\";Data Source=";
                    strFullConnect += strConnect;
                    strConnect = strFullConnect;
                    break;
                // String.Compare on the first 4 characters with ignoreCase true strips the scheme
                // prefix whatever its case.
                case 17: // FileFormat_ORA
                    if (String.Compare("oci:", 0, strConnect, 0, 4, true) == 0)
                        strConnect = strConnect.Substring(4);
                    break;
                case 43: // FileFormat_ORCL_BulkLoad
                    if (String.Compare("ocib:", 0, strConnect, 0, 5, true) == 0)
                        strConnect = strConnect.Substring(5);
                    break;
                // Besides the prefix, two settings are removed from the text; only their exact
                // spelling is matched.
                case 18:
                    if (String.Compare("odb:", 0, strConnect, 0, 4, true) == 0)
                        strConnect = strConnect.Substring(4);
                    if (strConnect.IndexOf("Asynchronous Processing=0") >= 0)
                        strConnect = strConnect.Replace("Asynchronous Processing=0", "");
                    if (strConnect.IndexOf("Integrated Security=\"\"") >= 0)
                        strConnect = strConnect.Replace("Integrated Security=\"\"", "");
                    break;
                // Format 20 never connects and loses the visual builder tab; the "gdb:" prefix is
                // taken off the query here and GetResult adds it back.
                case 20: // FileFormat_GDB
                    bConnectionOk = false;
                    tabControl1.TabPages.Remove(this.tabPage_VisualQuery);
                    if (String.Compare("gdb:", 0, strQuery, 0, 4, true) == 0)
                        strQuery = strQuery.Substring(4);
                    break;
                case 23: // FileFormat_ODBCc
                    if (String.Compare("odbc:", 0, strConnect, 0, 5, true) == 0)
                        strConnect = strConnect.Substring(5);
                    break;
                case 26: // FileFormat_SDBC
                    if (String.Compare("sdbc:", 0, strConnect, 0, 5, true) == 0)
                        strConnect = strConnect.Substring(5);
                    break;
                case 28: // FileFormat_SQS
                    if (String.Compare("sdb:", 0, strConnect, 0, 4, true) == 0)
                        strConnect = strConnect.Substring(4);
                    if (strConnect.IndexOf("Asynchronous Processing=0") >= 0)
                        strConnect = strConnect.Replace("Asynchronous Processing=0", "");
                    if (strConnect.IndexOf("Integrated Security=\"\"") >= 0)
                        strConnect = strConnect.Replace("Integrated Security=\"\"", "");
                    break;
                case 41: // CLOUD TERADATA ODBC
                    if (String.Compare("tdbl:", 0, strConnect, 0, 5, true) == 0)
                        strConnect = strConnect.Substring(5);
                    break;
                // Unlisted formats never connect a metadata provider and rely on DataWrapC for the
                // table list.
                default:
                    bConnectionOk = false;
                    break;
            }
            // Seeds the text that the first selected tab is filled from.
            strPreviousSQL = strQuery;
            BuildQueryProgress dlgProgress = new BuildQueryProgress(pt);
            string prov_name = "";
            if (bConnectionOk)
            {
                int vsi;
                // Drops everything from the last "|" onward, e.g. "DSN=x|y" becomes "DSN=x"; a "|"
                // at position 0 is left alone.
                if ((vsi = strConnect.LastIndexOf("|")) > 0)
                    strConnect = strConnect.Substring(0, vsi);
                try
                {
                    switch (nFileFormat)
                    {
                        case 23: // FileFormat_ODBCc
                        case 26: // FileFormat_SDBC
                        case 41: // CLOUD TERADATA ODBC
                            {
                                // The ODBC formats connect through an ODBC connection, and
                                // prov_name becomes the driver name, which picks the syntax
                                // provider below.
                                ODBCMetadataProvider odbcMetadataProvider = new ODBCMetadataProvider();
                                odbcMetadataProvider.Connection = new OdbcConnection(strConnect);
                                queryBuilder1.MetadataProvider = odbcMetadataProvider;
                                queryBuilder1.MetadataProvider.Connect();
                                OdbcConnection connection = ((IDbConnection)odbcMetadataProvider.Connection) as OdbcConnection;
                                prov_name = connection.Driver;
                            }
                        break;
                    case 17: // FileFormat_ORA
                    {
                        // Parses "user/pass@db": for "u/p@db", ndx is 1 so user is "u", ndx2 is 3,
                        // ndx moves to 2, pass is "p" and dbname is "db"; without "@" the password
                        // and data source stay empty. prov_name stays empty on this path.
                        OracleMetadataProvider oracleMetadataProvider = new OracleMetadataProvider();
                        string user = "";
                        string pass = "";
                        string dbname = "";
                        int ndx;
                        int ndx2; 
                        if ((ndx = strConnect.IndexOf("/")) > 0)
                            user = strConnect.Substring(0, ndx);
                        if ((ndx2 = strConnect.IndexOf("@")) > 0)
                        {
                            ndx++;
                            pass = strConnect.Substring(ndx, ndx2 - ndx);
                            dbname = strConnect.Substring(ndx2 + 1);
                        }
                        string strOraConnect = "User Id="+user+";Password="+pass+";Data Source="+dbname+";";
                        oracleMetadataProvider.Connection = new OracleConnection(strOraConnect);
                        queryBuilder1.MetadataProvider = oracleMetadataProvider;
                        queryBuilder1.MetadataProvider.Connect();
                    }
                    break;
                default:
                    {
                        // Every other connecting format goes through OLE DB, and prov_name becomes
                        // the provider name.
                        OLEDBMetadataProvider oledbMetadataProvider = new OLEDBMetadataProvider();
                        oledbMetadataProvider.Connection = new OleDbConnection(strConnect);
                        queryBuilder1.MetadataProvider = oledbMetadataProvider;
                        queryBuilder1.MetadataProvider.Connect();
                        OleDbConnection connection = ((IDbConnection)oledbMetadataProvider.Connection) as OleDbConnection;
                        prov_name = connection.Provider;
                    }
                    break;
                }
                }
                catch (Exception x)
                {
                    // In a 32-bit process (IntPtr.Size 4) every connection error is rethrown with
                    // a prefix; in a 64-bit process the "provider is not registered" messages for
                    // the two OLE DB providers are swallowed and construction carries on.
                    if (IntPtr.Size == 4 || (IntPtr.Size == 8 && !x.Message.Contains("The 'Microsoft.Jet.OLEDB.4.0' provider is not registered on the local machine") && !x.Message.Contains("The 'Microsoft.ACE.OLEDB.12.0' provider is not registered on the local machine")))
                        throw new Exception("Connection Error:\r\n" + x.Message);
                }
                try
                {
                    // Access and spreadsheet formats get the Access syntax; others are matched on
                    // how prov_name starts, since IndexOf(...) == 0 means a prefix match,
                    // case-sensitive except for the sqlncli10 test.
                    switch (nFileFormat)
                    {
                        case 1: // FileFormat_MDB
                        case 8: // FileFormat_XLS
                        case 24: // FileFormat_MDBODBC
                        case 25: // FileFormat_XLSODBC
                        case 32: // FileFormat_MDB_ACE
                        case 33: // FileFormat_XLS_ACE
                            queryBuilder1.SyntaxProvider = new MSAccessSyntaxProvider();
                            break;
                        default:
                            {
                                if (prov_name.IndexOf("OraOLEDB") == 0 || prov_name.IndexOf("SQORA32.DLL") == 0 || prov_name.IndexOf("MSDAORA") == 0 || nFileFormat == 17)
                                    queryBuilder1.SyntaxProvider = new OracleSyntaxProvider();
                                else if (prov_name.IndexOf("IBMDADB2") == 0 || prov_name.IndexOf("DB2CLI.DLL") == 0)
                                    queryBuilder1.SyntaxProvider = new DB2SyntaxProvider();
                                else if (prov_name.IndexOf("SQLOLEDB") == 0 || prov_name.IndexOf("SQLSRV32.DLL") == 0 || prov_name.IndexOf("sqlncli10", StringComparison.CurrentCultureIgnoreCase) == 0)
                                {
                                    // Only this branch sets bIsMSSQLProvider, and that flag alone
                                    // decides whether the Stored Procedures tab stays.
                                    queryBuilder1.SyntaxProvider = new MSSQLSyntaxProvider();
                                    bIsMSSQLProvider = true;
                                }
                                else if (prov_name.IndexOf("myodbc3.dll") == 0)
                                    queryBuilder1.SyntaxProvider = new MySQLSyntaxProvider();
                                else if (prov_name.IndexOf("TDOLEDB") == 0 || prov_name.IndexOf("TDATA32.DLL") == 0)
                                    queryBuilder1.SyntaxProvider = new SQL92SyntaxProvider();
                                else if (prov_name.IndexOf("NZOLEDB") == 0 || prov_name.IndexOf("nsqlodbc.dll") == 0)
                                    queryBuilder1.SyntaxProvider = new SQL92SyntaxProvider();
                                else if (prov_name.IndexOf("ASEOLEDB") == 0 || prov_name.IndexOf("Adaptive Server Enterprise") == 0 || prov_name.IndexOf("SAOLEDB") == 0 || prov_name.IndexOf("DBODBC10.DLL") == 0)
                                    queryBuilder1.SyntaxProvider = new SybaseSyntaxProvider();
                                else if (prov_name.IndexOf("PSQLODBC.DLL") == 0 || prov_name.IndexOf("PSQLODBC35W.DLL") == 0 || prov_name.IndexOf("PostgreSQL.1") == 0 || prov_name.IndexOf("PGNP.1") == 0)
                                    queryBuilder1.SyntaxProvider = new PostgreSQLSyntaxProvider();
                                else
                                    queryBuilder1.SyntaxProvider = new AutoSyntaxProvider();
                            }
                            break;
                    }

                    // Online mode with the structure tree hidden is set before DoWork.Go receives
                    // the builder.
                    queryBuilder1.OfflineMode = false;
                    queryBuilder1.QueryStructureTreeOptions.TreeVisible = false;

                    // ShowDialog blocks the constructor until the progress dialog closes; its
                    // bCancelled and bErrored flags are checked afterwards.
                    DoWork.Go(dlgProgress, queryBuilder1);
                    dlgProgress.ShowDialog();
                }
                catch (Exception x)
                {
                    // An error saying foreign keys are not a supported schema still counts as a
                    // working connection; any other error sends the form to the fallback path.
                    if (x.Message.Contains("The Foreign_Keys OleDbSchemaGuid is not a supported schema"))
                        bConnectionOk = true;
                    else
                        bConnectionOk = false;
                }
            }
            
            strPreviousConnection = strConnect;
            // A cancelled or failed progress dialog overrides an otherwise good connection.
            if (dlgProgress.bCancelled || dlgProgress.bErrored)
                bConnectionOk = false;
            if (bConnectionOk)
            {
                try
                {
                    ArrayList arrTableNames = new ArrayList();
                    queryBuilder1.GetTableNames(arrTableNames, false);
                    // For one provider-name prefix, a leading schema part equal to "default"
                    // (ignoring case) is quoted, e.g. default.t becomes "default".t.
                    if (prov_name.StartsWith("Simba Hive"))
                    {
                        for (int i = 0; i < arrTableNames.Count; i++)
                        {
                            string strValue = arrTableNames[i].ToString();
                            int ndx = strValue.IndexOf(".");
                            if (ndx > 0)
                            {
                                string name1 = strValue.Substring(0, ndx);
                                string name2 = strValue.Substring(ndx);
                                if (String.Compare(name1, "default", true) == 0)
                                    arrTableNames[i] = "\"" + name1 + "\"" + name2;
                            }
                        }
                    }
                    this.listBox_Tables.Items.AddRange(arrTableNames.ToArray());
                    // Views and synonyms go into the same list as tables; the list box is sorted,
                    // so all names appear in one alphabetical order.
                    queryBuilder1.GetViewNames(arrTableNames, false);
                    this.listBox_Tables.Items.AddRange(arrTableNames.ToArray());
                    queryBuilder1.GetSynonymNames(arrTableNames, false);
                    this.listBox_Tables.Items.AddRange(arrTableNames.ToArray());
                }
                catch (Exception)
                {
                    // Any failure while listing names is treated like a failed connection and uses
                    // the fallback below.
                    bConnectionOk = false;
                }
            }

            // Fallback: the SQL tab gets the incoming query and the visual builder tab is removed;
            // after a cancel the Tables tab goes too, otherwise DataWrapC supplies the table
            // names.
            if (!bConnectionOk)
            {
                richTextBox_SQL.Text = strPreviousSQL;
                this.tabControl1.TabPages.Remove(tabPage_VisualQuery);
                if (dlgProgress.bCancelled)
                {
                    tabControl1.TabPages.Remove(tabPage_Tables);
                }
                else
                {
                    try
                    {
                        foreach (string s in DataWrapC.DWC_GetTableList2(strConnect, nFileFormat))
                            listBox_Tables.Items.Add(s);
                    }
                    catch (Exception x)
                    {
                        // Releases the progress dialog and connection before rethrowing, since the
                        // constructor will not reach its normal cleanup.
                        dlgProgress.Dispose();
                        CloseConnection();
                        throw new Exception("Get Table List Error:\r\n" + x.Message);
                    }
                }
            }
            // The Stored Procedures tab is kept only when an MSSQL syntax provider was chosen.
            if (!bIsMSSQLProvider)
            {
                tabControl1.TabPages.Remove(this.tabPage_Sprocs);
            }

            dlgProgress.Dispose();
            // Picks the start tab: text beginning "SELECT " (any case) goes to the visual builder,
            // unless parsing fails or the builder's SQL differs from the text, in which case the
            // SQL tab shows it as typed.
            if (System.String.Compare("SELECT ", 0, strPreviousSQL, 0, 7, true) == 0)
            {
                bool bShowSQL = false;
                if (tabControl1.TabPages.Contains(tabPage_VisualQuery))
                    bShowSQL = VQB_SyncSQL(strPreviousSQL);
                if (bShowSQL || queryBuilder1.SQL != strPreviousSQL)
                    tabControl1.SelectedTab = tabPage_SQL;
                else if (tabControl1.TabPages.Contains(tabPage_VisualQuery))
                    tabControl1.SelectedTab = tabPage_VisualQuery;
                else
                    tabControl1.SelectedTab = tabPage_SQL;
            }
            else if (tabControl1.TabPages.Contains(tabPage_Sprocs) && System.String.Compare("EXEC ", 0, strPreviousSQL, 0, 5, true) == 0)
            {
                // Text beginning "EXEC " opens the procedure tab, whose list is loaded here first.
                load_SprocsTabData();
                tabControl1.SelectedTab = tabPage_Sprocs;
            }
            else if (tabControl1.TabPages.Contains(tabPage_Tables))
                tabControl1.SelectedTab = tabPage_Tables;
            else
                tabControl1.SelectedTab = tabPage_SQL;

            // Calls the tab handler directly so the chosen tab is filled from strPreviousSQL and
            // the OK button state is set, whether or not the assignment above raised the event.
            tabControl1_SelectedIndexChanged(null, null);
            CloseConnection();
        }

        /// <summary>
        /// Loads SQL into the visual builder; returns true when parsing failed and the error was
        /// shown, telling the caller to use the SQL tab instead.
        /// </summary>
        public bool VQB_SyncSQL(string strPreviousSQL)
        {
            bool bShowSQL = false;
            try
            {
                queryBuilder1.SyncSQL = strPreviousSQL;
            }
            catch (System.Exception x)
            {
                MessageBox.Show(x.Message, "Parsing error");
                bShowSQL = true;
            }
            return bShowSQL;
        }

        /// <summary>
        /// Reads the result from whichever tab is selected; any exception, such as no table
        /// selected on the Tables tab, returns an empty string.
        /// </summary>
        public string GetResult()
        {
            try
            {
                string strResult;
                if (tabControl1.SelectedTab == tabPage_Tables)
                {
                    strResult = listBox_Tables.SelectedItem.ToString();
                }
                else if (tabControl1.SelectedTab == tabPage_VisualQuery)
                {
                    strResult = queryBuilder1.SQL;
                }
                else if (tabControl1.SelectedTab == tabPage_Sprocs)
                {
                    strResult = listBox_Sprocs_SQL();
                }
                else
                {
                    strResult = richTextBox_SQL.Text;
                }
                // Restores the prefix the constructor removed for format 20.
                if (m_nFileFormat == 20) // FileFormat_GDB
                {
                    strResult = "gdb:" + strResult;
                }
                return strResult;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// OK is enabled only with a table selected, and the selection is stored as "SELECT * FROM
        /// name" so other tabs start from it.
        /// </summary>
        private void listBox_Tables_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listBox_Tables.SelectedItem == null)
                button_OK.Enabled = false;
            else
                button_OK.Enabled = true;
            if (listBox_Tables.SelectedItem != null)
            {
                strPreviousSQL = "SELECT * FROM " + listBox_Tables.SelectedItem.ToString();
            }
        }

        /// <summary>
        /// First reads the query back from the tab being left into strPreviousSQL, then loads it
        /// into the tab being entered, then records the new tab and refreshes the OK button.
        /// </summary>
        private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (nPreviousTab == tabPage_VisualQuery)
            {
                // An unchanged builder yields exactly "Select *" (8 characters, any case), which
                // is treated as no query so nothing is carried over.
                if (String.Compare(queryBuilder1.SQL, "Select *", true) == 0 && queryBuilder1.SQL.Length == 8)
                {
                    strPreviousSQL = "";
                }
                else
                {
                    strPreviousSQL = queryBuilder1.SQL;
                }
            }
            else if (nPreviousTab == tabPage_SQL)
            {
                strPreviousSQL = richTextBox_SQL.Text;
            }
            else if (nPreviousTab == tabPage_Sprocs)
            {
                strPreviousSQL = listBox_Sprocs_SQL();
            }
            if (tabControl1.SelectedTab == tabPage_Tables)
            {
                // "SELECT * FROM " is 14 characters: "select * from T" selects item "T";
                // FindStringExact returns -1 when there is no match, which clears the selection.
                if (String.Compare("SELECT * FROM ", 0, strPreviousSQL, 0, 14, true) == 0)
                    listBox_Tables.SelectedIndex = listBox_Tables.FindStringExact(strPreviousSQL.Substring(14));
                else
                    listBox_Tables.SelectedIndex = listBox_Tables.FindStringExact(strPreviousSQL);
            }
            else if (tabControl1.SelectedTab == tabPage_VisualQuery)
            {
                // On a parse failure the text moves to the SQL tab; nPreviousTab is set first so
                // the nested handler call reads back the text box, not the builder.
                if (VQB_SyncSQL(strPreviousSQL))
                {
                    richTextBox_SQL.Text = strPreviousSQL;
                    nPreviousTab = tabPage_SQL;
                    tabControl1.SelectedTab = tabPage_SQL;
                    return;
                }
            }
            else if (tabControl1.SelectedTab == tabPage_SQL)
            {
                richTextBox_SQL.Text = strPreviousSQL;
            }
            else if (tabControl1.SelectedTab == tabPage_Sprocs)
            {
                // The procedure list is loaded on first entry only.
                if (m_nSprocs.Count == 0)
                    load_SprocsTabData();
                string strSave = strPreviousSQL;
                if (String.Compare("EXEC ", 0, strPreviousSQL, 0, 5, true) == 0)
                {
                    // Splits "EXEC name args": for "EXEC p 1, 'a'", strSName is "p", ndx is 1, and
                    // the argument text starts at 6 + ndx (the five characters of "EXEC " plus the
                    // space after the name), giving "1, 'a'"; ndx 0 means no arguments.
                    string strSName = strPreviousSQL.Substring(5);
                    int ndx = strSName.IndexOf(" ");
                    if (ndx != -1)
                    {
                        strSName = strSName.Substring(0, ndx);
                    }
                    else
                    {
                        ndx = 0;
                    }
                    int vsi;
                    if ((vsi = listBox_Sprocs.FindStringExact(strSName)) != -1)
                    {
                        // Values are stored in the SprocInfo before SelectedIndex changes, so the
                        // selection handler fills the grid from them.
                        if (ndx > 0)
                            load_SprocsValues(vsi, strSave.Substring(6 + ndx));
                        else
                            load_SprocsValues(vsi, "");
                        listBox_Sprocs.SelectedIndex = vsi;
                    }
                    else
                    {
                        // An unknown procedure name sends the text back to the SQL tab unchanged.
                        MessageBox.Show("Unable to find Stored Procedure: " + strSName, "Find error");
                        richTextBox_SQL.Text = strSave;
                        nPreviousTab = tabPage_SQL;
                        tabControl1.SelectedTab = tabPage_SQL;
                        return;
                    }
                }
                else if (m_nPreviousSprocIndex == -1)
                {
                    // Without "EXEC " text and with nothing shown before, the selection is
                    // cleared; an empty list shows a message and returns to the previous tab.
                    if (listBox_Sprocs.Items.Count != 0)
                        listBox_Sprocs.SelectedIndex = -1;
                    else
                    {
                        MessageBox.Show("No Stored Procedures", "Find error");
                        tabControl1.SelectedTab = nPreviousTab;
                        return;
                    }
                }
                else
                    listBox_Sprocs.SelectedIndex = m_nPreviousSprocIndex;
            }
            // Recorded before the refresh calls below, which may change strPreviousSQL but read no
            // tab.
            nPreviousTab = tabControl1.SelectedTab;
            if (tabControl1.SelectedTab == tabPage_Tables)
            {
                listBox_Tables_SelectedIndexChanged(sender, e);
            }
            else if (tabControl1.SelectedTab == tabPage_Sprocs)
            {
                listBox_Sprocs_SelectedIndexChanged(sender, e);
            }
            else
            {
                button_OK.Enabled = true;
            }

        }

        /// <summary>
        /// Double-clicking accepts the dialog; GetResult then returns the clicked table's name.
        /// </summary>
        private void listBox_Tables_DoubleClick(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }
        /// <summary>
        /// Query text carried between tabs and across tab changes.
        /// </summary>
        string strPreviousSQL = "";
        /// <summary>
        /// Connection string after the constructor's rewriting, passed later to DataWrapC when
        /// procedures are loaded.
        /// </summary>
        string strPreviousConnection = "";

        /// <summary>
        /// Builds "EXEC name v1, v2" from the Value column, with empty cells as NULL: rows "1" and
        /// empty give "EXEC p 1, NULL"; with no procedure selected the result is "".
        /// </summary>
        private string listBox_Sprocs_SQL()
        {
            string strSQL = "";
            if (listBox_Sprocs.SelectedItem != null)
            {
                strSQL = "EXEC " + listBox_Sprocs.SelectedItem.ToString();

                for (int i = 0; i < dataGridView_Sprocs.Rows.Count; i++)
                {
                    if (i != 0) strSQL += ",";
                    if (dataGridView_Sprocs[2, i].Value != null)
                    {
                        strSQL += " " + dataGridView_Sprocs[2, i].Value.ToString();
                    }
                    else
                    {
                        strSQL += " NULL";
                    }
                }
            }
            return strSQL;
        }
        /// <summary>
        /// When switching procedures, the grid's values are saved into the previous SprocInfo by
        /// row index and copied into parameters of the new one with the same name and type, then
        /// the grid is rebuilt.
        /// </summary>
        private void listBox_Sprocs_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listBox_Sprocs.SelectedItem != null)
            {
                SprocInfo info = (SprocInfo)m_nSprocs[listBox_Sprocs.SelectedIndex];
                if (m_nPreviousSprocIndex != -1 && m_nPreviousSprocIndex != listBox_Sprocs.SelectedIndex)
                {
                    int i = 0;
                    SprocInfo pinfo = (SprocInfo)m_nSprocs[m_nPreviousSprocIndex];
                    foreach (SprocParamInfo p_arg in pinfo.param_info)
                    {
                        if (dataGridView_Sprocs[2, i].Value != null)
                        {
                            p_arg.strValue = dataGridView_Sprocs[2, i].Value.ToString();
                            foreach (SprocParamInfo p_cur in info.param_info)
                            {
                                if (p_arg.strParamName == p_cur.strParamName && p_arg.strParamType == p_cur.strParamType)
                                {
                                    p_cur.strValue = p_arg.strValue;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // A cleared cell resets the saved value to null, which the next grid
                            // fill shows as empty.
                            p_arg.strValue= null;
                        }
                        i++;
                    }
                }
                dataGridView_Sprocs.Rows.Clear();
                foreach (SprocParamInfo x in info.param_info)
                {
                    dataGridView_Sprocs.Rows.Add(x.strParamName, x.strParamType, x.strValue);
                }

                // Fits column widths to the new rows, then stores the index and SQL so the next
                // switch or tab change reads them.
                dataGridView_Sprocs.AutoResizeColumns();
                m_nPreviousSprocIndex = listBox_Sprocs.SelectedIndex;
                strPreviousSQL = listBox_Sprocs_SQL();
                button_OK.Enabled = strPreviousSQL != "";
            }
        }

        /// <summary>
        /// Any pending edit in the parameter grid enables OK, even before the value is committed.
        /// </summary>
        private void dataGridView_Sprocs_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            button_OK.Enabled = true;
        }
        /// <summary>
        /// Reads XML whose root has "Procedure" children (Name attribute), each with "Param"
        /// children (Name and type attributes); any exception ends loading quietly with what was
        /// added so far.
        /// </summary>
        private void load_SprocsTabData()
        {
            try
            {
                string strSprocs = DataWrapC.DWC_GetSprocList2(strPreviousConnection, m_nFileFormat);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strSprocs.ToString());
                foreach (XmlElement xpElement in TelbelorNetXmlUtil.GetChildren(doc.DocumentElement, "Procedure"))
                {
                    string strSname = xpElement.GetAttribute("Name");
                    listBox_Sprocs.Items.Add(strSname);
                    SprocInfo pinfo = new SprocInfo(strSname);
                    foreach (XmlElement pelement in TelbelorNetXmlUtil.GetChildren(xpElement, "Param"))
                    {
                        SprocParamInfo psinfo = new SprocParamInfo();
                        psinfo.strParamName= pelement.GetAttribute("Name");
                        psinfo.strParamType = pelement.GetAttribute("type");
                        pinfo.param_info.Add(psinfo);
                    }
                    m_nSprocs.Add(pinfo);
                }

            }
            catch (Exception) { }
        }

        /// <summary>
        /// Fills a procedure's parameter values from comma-separated argument text, in order;
        /// missing or empty pieces become "NULL" and extra pieces are ignored.
        /// </summary>
        private void load_SprocsValues(int pindex, string strValues)
        {
             SprocInfo info = (SprocInfo)m_nSprocs[pindex];
             // Matches a comma only when an even number of single quotes follows it, so commas
             // inside quoted text do not split: "1, 'a,b'" gives "1" and "'a,b'" after trimming.
             Regex regex = new Regex(",(?=(?:[^']*'[^']*')*(?![^']*'))");
             string[] c = regex.Split(strValues);
             int ndx = 0;
             foreach (SprocParamInfo pinfo in info.param_info)
             {
                 if (ndx < c.Length && c[ndx].Length != 0)
                 {
                     pinfo.strValue = c[ndx].Trim();
                 }
                 else
                 {
                     pinfo.strValue = "NULL";
                 }
                 ndx++;
             }
        }
    }
}
