/*
 * Parses switch arguments into a connection kind and options, then shows the matching connection
 * dialog or runs a test, and hands the outcome back through the file named by /LOG. For the /VQB
 * and /RDBMS modes that same file is first read as input, holding the connection and any previous
 * query, and is then deleted. Any non-empty result overwrites the file as UTF-16 text and the
 * process exits with code 1. Every other path exits with 0. HelpClicked reads the help path that
 * the /HELP switch stores in the shared static field.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using TaldaRio;

namespace NorraNex
{
  class Program
  {
    /// <summary>
    /// Set from "/HELP=path" and read by HelpClicked whenever the query builder's help is clicked;
    /// stays empty when the switch is absent.
    /// </summary>
    internal static string m_strHelpFile = "";

    /// <summary>
    /// Unknown is kept when no connection switch is given, which sends Main into the error branch.
    /// </summary>
    public enum ConnectionTypes
    {
      Unknown = 0,
      OleDB,
      ODBC,
      VQB,
      TestRDBMS,
      OCI
    }

    [STAThread]
    static void Main(string[] args)
    {
      int nSuccess = 0;
      string strConnection = "";
      bool bIsSpatial = false;
      ConnectionTypes cType = ConnectionTypes.Unknown;
      string strLogFile = "";
      int nX = 0;
      int nY = 0;
      int nFileFormat = -1;
      // Each switch matches by case-insensitive prefix, so "/odbc" and "/ODBCX" both select ODBC.
      // When several connection switches appear, the last one wins.
      foreach (string strIn in args)
      {
        if (String.Compare(strIn, 0, "/VQB", 0, "/VQB".Length, true) == 0)
        {
          cType = ConnectionTypes.VQB;
        }
        else if (String.Compare(strIn, 0, "/OLEDB", 0, "/OLEDB".Length, true) == 0)
        {
          cType = ConnectionTypes.OleDB;
        }
        else if (String.Compare(strIn, 0, "/ODBC", 0, "/ODBC".Length, true) == 0)
        {
          cType = ConnectionTypes.ODBC;
        }
        else if (String.Compare(strIn, 0, "/SDBC", 0, "/SDBC".Length, true) == 0)
        {
          cType = ConnectionTypes.ODBC;
          bIsSpatial = true;
        }
        else if (String.Compare(strIn, 0, "/OCI", 0, "/OCI".Length, true) == 0)
        {
          cType = ConnectionTypes.OCI;
        }
        else if (String.Compare(strIn, 0, "/LOG", 0, "/LOG".Length, true) == 0)
        {
          // The value is taken after the "=" with its case kept, so "/log=C:\out.txt" gives
          // "C:\out.txt".
          strLogFile = strIn.Substring("/LOG=".Length);
        }
        else if (String.Compare(strIn, 0, "/HELP", 0, "/HELP".Length, true) == 0)
        {
          m_strHelpFile = strIn.Substring("/HELP=".Length);
        }
        else if (String.Compare(strIn, 0, "/PTX", 0, "/PTX".Length, true) == 0)
        {
          // "/PTX=400" gives nX = 400. A non-numeric value makes Convert.ToInt32 throw, and
          // nothing here catches it.
          string strVal = strIn.Substring("/PTX=".Length);
          nX = Convert.ToInt32(strVal);
        }
        else if (String.Compare(strIn, 0, "/PTY", 0, "/PTY".Length, true) == 0)
        {
          string strVal = strIn.Substring("/PTY=".Length);
          nY = Convert.ToInt32(strVal);
        }
        else if (String.Compare(strIn, 0, "/FMT", 0, "/FMT".Length, true) == 0)
        {
          string strVal = strIn.Substring("/FMT=".Length);
          // nFileFormat stays -1 without /FMT and is passed unchanged to the builder or the
          // tester.
          nFileFormat = Convert.ToInt32(strVal);
        }
        else if (String.Compare(strIn, 0, "/RDBMS", 0, "/RDBMS".Length, true) == 0)
        {
          cType = ConnectionTypes.TestRDBMS;
        }
      }

      // Without a log file there is nowhere to return a result, so the process quits with the
      // failure code before any window opens.
      if (strLogFile == "")
      {
        Environment.Exit(0);
      }
      Assembly assembly = typeof(Program).Assembly;
      // The embedded icon and the point pt are shared by every dialog below. ODBC_DataSources
      // centres itself on pt.
      Stream IconResource = assembly.GetManifestResourceStream("JalroRel.App.ico");
      Icon icon = new Icon(IconResource);
      Point pt = new Point(nX, nY);

      string strResults = "";
      string strPrevQuery = "";
      // Here the log file is input. A "CONNECTION=" line sets the connection, with the last such
      // line winning, and a "PREV=" line starts the previous query. Any other line is appended
      // after a newline, so "PREV=SELECT *" followed by "FROM t" yields "SELECT *\nFROM t".
      if ((cType == ConnectionTypes.VQB) || (cType == ConnectionTypes.TestRDBMS))
      {
        FileInfo fi = new FileInfo(strLogFile);
        if (fi.Exists == true)
        {
          StreamReader srIn = new StreamReader(strLogFile);
          try
          {
            string line = null;
            while ((line = srIn.ReadLine()) != null)
            {
              if (String.Compare(line, 0, "CONNECTION=", 0, "CONNECTION=".Length, true) == 0)
              {
                strConnection = line.Substring("CONNECTION=".Length);
              }
              else if (String.Compare(line, 0, "PREV=", 0, "PREV=".Length, true) == 0)
              {
                strPrevQuery = line.Substring("PREV=".Length);
              }
              else
              {
                strPrevQuery = strPrevQuery + '\n' + line;
              }
            }
          }
          finally
          {
            srIn.Close();
          }
          // Once deleted, the file is absent after exit whenever no result gets written.
          File.Delete(strLogFile);
        }
      }
      if (cType==ConnectionTypes.TestRDBMS)
      {
        // An empty connection skips the test, leaving strResults empty and the exit code 0.
        if (strConnection != "")
        {
          TestDatabaseConnections sql = new TestDatabaseConnections(strConnection, nFileFormat, null);
          sql.TestConnection(ref strResults);
        }
      }
      else if (cType == ConnectionTypes.VQB)
      {
        if (strConnection != "")
        {
          // If building or showing the query builder throws, the log file gets a fixed failure
          // message and the process exits with 0.
          try
          {
            BuildQuery bqQuery = new BuildQuery(nFileFormat, strConnection, strPrevQuery, icon, pt);
            bqQuery.SetHelpHandler(new BuildQuery.HelpClickedDelgate(HelpClicked));
            if (bqQuery.ShowDialog() == DialogResult.OK)
            {
              strResults = bqQuery.GetResult();
            }
            // The connection is closed before the dialog is disposed. Both steps run only when no
            // exception occurred.
            bqQuery.CloseConnection();
            bqQuery.Dispose();
          }
          catch
          {
            StreamWriter wLog = new StreamWriter(strLogFile, false, Encoding.Unicode);
            try
            {
              wLog.Write("Failed at Call Visual Query Builder");
            }
            finally
            {
              wLog.Close();
            }
            Environment.Exit(0);
          }
        }
      }
      else if (cType == ConnectionTypes.OleDB)
      {
        // The whole OLE DB dialog is handled by DataWrapC. Its return value becomes the result,
        // and an empty return means nothing is written.
        strResults = DataWrapC.GUI_NewOLEDBConnection();
      }
      else if (cType == ConnectionTypes.ODBC)
      {
        // The prefix only changes the dialog: "sdbc:" titles it "Spatial ODBC".
        string prepend = "odbc:";
        if (bIsSpatial)
        {
          prepend = "sdbc:";
        }
        ODBC_DataSources dlg = new ODBC_DataSources(prepend, true, icon, pt);
        if (dlg.ShowDialog() == DialogResult.OK)
        {
          strResults = dlg.strODBC_Connection;
        }
        dlg.Dispose();
      }
      else if (cType == ConnectionTypes.OCI)
      {
        // The OCI dialog always receives the fixed "32 Bit" label.
        string strBits = "32 Bit";
        TaldaRio.OracleSpatial dlg = new TaldaRio.OracleSpatial(strBits, icon, pt);
        if (dlg.ShowDialog() == DialogResult.OK)
        {
          strResults = dlg.strOCI_Connection;
        }
        dlg.Dispose();
      }
      else
      {
        MessageBox.Show("Unknown call type: use /RDBMS, /OLEDB, /ODBC, /SDBC, /OCI or /VQB");
        StreamWriter wLog = new StreamWriter(strLogFile, false, Encoding.Unicode);
        try
        {
          wLog.Write("Unknown call type: use /RDBMS, /OLEDB, /ODBC, /SDBC, /OCI or /VQB");
        }
        finally
        {
          wLog.Close();
        }
        Environment.Exit(0);
      }
      // Only a non-empty result replaces the file, and only then is the exit code 1. A cancelled
      // dialog leaves strResults empty and the exit code 0.
      if (strResults != "")
      {
        StreamWriter wLog = new StreamWriter(strLogFile, false, Encoding.Unicode);
        try
        {
          wLog.Write(strResults);
        }
        finally
        {
          wLog.Close();
        }
        nSuccess = 1;
      }
      Environment.Exit(nSuccess);
    } // END "Main"

    /// <summary>
    /// Opens the builder's help topic from m_strHelpFile. Failures are shown in a message box
    /// instead of escaping into the dialog that raised the click.
    /// </summary>
    static void HelpClicked()
    {
      try
      {
        Help.ShowHelp(null, m_strHelpFile, "ChooseTableorSpecifyQuery.htm");
      }
      catch (Exception ex)
      {
        MessageBox.Show("Error opening \"ChooseTableorSpecifyQuery.htm\"\n" + ex.Message);
      }
    }
  }
}
