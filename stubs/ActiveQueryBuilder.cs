// Stand-in for the commercial ActiveQueryBuilder component (ActiveDatabaseSoftware), which no
// package registry serves. It holds only what BuildQuery.cs and DoWork.cs use: the metadata
// providers open and close their connection for real, RefreshMetadata reads the tables and views
// through INFORMATION_SCHEMA.TABLES, and the "visual" part is an editable text box holding the
// query.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace ActiveDatabaseSoftware.ActiveQueryBuilder
{
    public class AstException : Exception
    {
        public AstException(string strMessage) : base(strMessage) { }
    }

    public class MetadataObject
    {
        public string NameStr;
        public bool IsView;
        public bool IsSystem;
    }

    public delegate void MetadataObjectEventHandler(MetadataContainer sender, MetadataObject metadataObject);

    public class MetadataContainer
    {
        public event MetadataObjectEventHandler MetadataObjectAdded;
        internal List<MetadataObject> m_objects = new List<MetadataObject>();

        internal void Add(MetadataObject metadataObject)
        {
            m_objects.Add(metadataObject);
            if (MetadataObjectAdded != null)
                MetadataObjectAdded(this, metadataObject);
        }
    }

    public class MetadataProvider
    {
        public IDbConnection Connection;

        public bool Connected
        {
            get { return Connection != null && Connection.State == ConnectionState.Open; }
        }

        public void Connect()
        {
            if (!Connected)
                Connection.Open();
        }

        public void Disconnect()
        {
            Connection.Close();
        }
    }

    public class ODBCMetadataProvider : MetadataProvider { }
    public class OracleMetadataProvider : MetadataProvider { }
    public class OLEDBMetadataProvider : MetadataProvider { }

    public class BaseSyntaxProvider { }
    public class MSAccessSyntaxProvider : BaseSyntaxProvider { }
    public class OracleSyntaxProvider : BaseSyntaxProvider { }
    public class DB2SyntaxProvider : BaseSyntaxProvider { }
    public class MSSQLSyntaxProvider : BaseSyntaxProvider { }
    public class MySQLSyntaxProvider : BaseSyntaxProvider { }
    public class SQL92SyntaxProvider : BaseSyntaxProvider { }
    public class SybaseSyntaxProvider : BaseSyntaxProvider { }
    public class PostgreSQLSyntaxProvider : BaseSyntaxProvider { }
    public class AutoSyntaxProvider : BaseSyntaxProvider { }

    public class AddObjectFormOptions
    {
        public int Height { get; set; }
        public int Width { get; set; }
        public Size MinimumSize { get; set; }
    }

    public class MetadataTreeOptions
    {
        public int DatabaseImageIndex { get; set; }
        public ImageList ImageList { get; set; }
        public int ProceduresNodeImageIndex { get; set; }
        public string ProceduresNodeText { get; set; }
        public int SchemaImageIndex { get; set; }
        public int SystemProceduresImageIndex { get; set; }
        public int SystemTablesImageIndex { get; set; }
        public int SystemViewsImageIndex { get; set; }
        public int TablesNodeImageIndex { get; set; }
        public string TablesNodeText { get; set; }
        public int TreeWidth { get; set; }
        public int UserProceduresImageIndex { get; set; }
        public int UserTablesImageIndex { get; set; }
        public int UserViewsImageIndex { get; set; }
        public int ViewsNodeImageIndex { get; set; }
        public string ViewsNodeText { get; set; }
    }

    public class QueryStructureTreeOptions
    {
        public int FieldImageIndex { get; set; }
        public int FieldsImageIndex { get; set; }
        public string FieldsNodeText { get; set; }
        public int FromImageIndex { get; set; }
        public string FromNodeText { get; set; }
        public int FromObjImageIndex { get; set; }
        public ImageList ImageList { get; set; }
        public int QueriesImageIndex { get; set; }
        public int TreeWidth { get; set; }
        public bool TreeVisible { get; set; }
        public string UnionsNodeText { get; set; }
    }

    public class QueryBuilder : UserControl
    {
        private static readonly string[] m_systemSchemas = { "information_schema", "pg_catalog", "pg_toast", "mysql", "performance_schema", "sys" };

        private TextBox m_textSQL = new TextBox();
        private AddObjectFormOptions m_addObjectFormOptions = new AddObjectFormOptions();
        private MetadataTreeOptions m_metadataTreeOptions = new MetadataTreeOptions();
        private QueryStructureTreeOptions m_queryStructureTreeOptions = new QueryStructureTreeOptions();
        private MetadataContainer m_metadataContainer = new MetadataContainer();

        public QueryBuilder()
        {
            m_textSQL.Multiline = true;
            m_textSQL.ScrollBars = ScrollBars.Both;
            m_textSQL.Dock = DockStyle.Fill;
            Controls.Add(m_textSQL);
        }

        public AddObjectFormOptions AddObjectFormOptions { get { return m_addObjectFormOptions; } }
        public MetadataTreeOptions MetadataTreeOptions { get { return m_metadataTreeOptions; } }
        public QueryStructureTreeOptions QueryStructureTreeOptions { get { return m_queryStructureTreeOptions; } }
        public MetadataContainer MetadataContainer { get { return m_metadataContainer; } }
        public MetadataProvider MetadataProvider { get; set; }
        public BaseSyntaxProvider SyntaxProvider { get; set; }
        /// <summary>
        /// OfflineMode is stored and never read in this stub, so metadata is always read from the
        /// live connection. In the library, offline mode has the builder work from loaded metadata
        /// instead.
        /// </summary>
        public bool OfflineMode { get; set; }
        public Color DiagramObjectColor { get; set; }
        public Font DiagramObjectFont { get; set; }
        public Font TreeFont { get; set; }

        /// <summary>
        /// Reads the tables and views of the connected database, raising MetadataObjectAdded once
        /// for each; a handler may stop the load by throwing.
        /// </summary>
        public void RefreshMetadata()
        {
            m_metadataContainer.m_objects.Clear();
            using (IDbCommand cmd = MetadataProvider.Connection.CreateCommand())
            {
                cmd.CommandText = "SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES ORDER BY TABLE_SCHEMA, TABLE_NAME";
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        MetadataObject metadataObject = new MetadataObject();
                        string strSchema = reader.IsDBNull(0) ? "" : reader.GetString(0);
                        metadataObject.NameStr = strSchema == "" ? reader.GetString(1) : strSchema + "." + reader.GetString(1);
                        metadataObject.IsView = reader.GetString(2).IndexOf("VIEW", StringComparison.OrdinalIgnoreCase) >= 0;
                        metadataObject.IsSystem = Array.IndexOf(m_systemSchemas, strSchema.ToLowerInvariant()) >= 0;
                        m_metadataContainer.Add(metadataObject);
                    }
                }
            }
        }

        public void GetTableNames(ArrayList arrNames, bool bSystem)
        {
            GetNames(arrNames, bSystem, false);
        }

        public void GetViewNames(ArrayList arrNames, bool bSystem)
        {
            GetNames(arrNames, bSystem, true);
        }

        /// <summary>
        /// INFORMATION_SCHEMA has no synonyms, so the list comes back empty.
        /// </summary>
        public void GetSynonymNames(ArrayList arrNames, bool bSystem)
        {
            arrNames.Clear();
        }

        private void GetNames(ArrayList arrNames, bool bSystem, bool bViews)
        {
            arrNames.Clear();
            foreach (MetadataObject metadataObject in m_metadataContainer.m_objects)
            {
                if (metadataObject.IsView == bViews && (bSystem || !metadataObject.IsSystem))
                    arrNames.Add(metadataObject.NameStr);
            }
        }

        /// <summary>
        /// An empty query clears the builder; a statement that begins with SELECT is taken; anything
        /// else cannot be parsed.
        /// </summary>
        public string SyncSQL
        {
            set
            {
                // SyntaxProvider is never consulted here, so any text beginning with SELECT is
                // accepted whatever dialect is set. The library parses the text with the chosen
                // syntax provider and can reject a SELECT that dialect does not allow.
                string strSQL = value == null ? "" : value;
                string strTrimmed = strSQL.TrimStart();
                if (strTrimmed.Length != 0 && !strTrimmed.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                {
                    string strWord = strTrimmed.Split(new char[] { ' ', '\t', '\r', '\n' })[0];
                    throw new AstException("Unable to parse \"" + strWord + "\": a query must begin with SELECT");
                }
                m_textSQL.Text = strSQL;
            }
        }

        public string SQL
        {
            get { return m_textSQL.Text; }
        }
    }
}
