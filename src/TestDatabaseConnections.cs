/*
 * Checks whether a stored connection string can actually open a database. TestConnection decides
 * where the test runs: a string tagged "32bit:" in a 64-bit process goes to the 32-bit helper
 * through CallConnection32, and every other string is tested in this process by TestLocally.
 * TestLocally first rewrites the string for its file format, either stripping a tag prefix or
 * wrapping a file path in a provider string. It then opens the result with the ODBC, Oracle or OLE
 * DB client chosen by that format, and on failure reports the exception message. Both methods
 * change the stored string, so each call works on whatever earlier calls left there.
 */
using System;

namespace TaldaRio
{
    public class TestDatabaseConnections
    {

        private string m_strConnection, m_strDefaultTempPath;
        /// <summary>
        /// Compared against FILE_FORMAT values to choose both the rewrite and the client in
        /// TestLocally; the helper path does not use it.
        /// </summary>
        private int m_nFileFormat;

        public TestDatabaseConnections(string strConnectionString, int nFileFormat, string strDefaultTempPath)
        {
            m_strConnection = strConnectionString;
            m_strDefaultTempPath = strDefaultTempPath;
            m_nFileFormat = nFileFormat;
        }


        /// <summary>
        /// Test the connection string
        /// </summary>
        /// <param name="strConnectionError"></param>
        /// <returns></returns>
        public bool TestConnection(ref string strConnectionError)
        {
            bool bRtn = true;
            // Pointer size is 8 bytes only in a 64-bit process.
            bool bIs64bit = (IntPtr.Size == 8);

            //if this is a 32-bit connection in a 64-bit environment, run that connection 
            //in a process as 32-bit.  Otherwise connections like the ACE OLEDB won't work.
            if (bIs64bit && m_strConnection.StartsWith("32bit:", StringComparison.CurrentCultureIgnoreCase))
            {
                string strMyArgs = "/RDBMS";
                System.Drawing.Point pt = new System.Drawing.Point(0, 0);

                // The six-character "32bit:" tag is cut off and no previous query is passed, so
                // the log file holds at most a CONNECTION line.
                CallConnection32 call = new CallConnection32(strMyArgs, m_strConnection.Substring(6),
                    "", m_strDefaultTempPath, pt);
                // Run returns true only when the helper exits with code 1. Any non-empty text it
                // logged is taken as the error, so an empty log counts as success. Only exit code 0
                // means the helper found the connection good.
                if (call.Run())
                {
                    if (call.m_strResult != "")
                    {
                        strConnectionError = call.m_strResult;
                        bRtn = false;
                    }
                }
                else if (call.m_nReturnCode != 0)
                {
                    // A helper exit code other than 0 or 1 is reported with its number, including
                    // -1 when the helper could not be started; exit code 0 leaves bRtn true.
                    strConnectionError = "The 32-bit connection test failed with exit code " + call.m_nReturnCode.ToString();
                    bRtn = false;
                }

            }
            else
            {
                // In a 32-bit process the tag is simply dropped and the string is tested here,
                // e.g. "32bit:X" becomes "X".
                if (m_strConnection.StartsWith("32bit:", StringComparison.CurrentCultureIgnoreCase))
                {
                    m_strConnection = m_strConnection.Substring(6);
                }

                bRtn = TestLocally(ref strConnectionError);
            }

            return bRtn;
        }


        /// <summary>
        /// Test the connection string
        /// </summary>
        /// <param name="strConnectionError"></param>
        /// <returns></returns>
        public bool TestLocally(ref string strConnectionError)
        {

            // Stays false unless Open succeeds; the Vertica case can also return false early,
            // before any connection is tried.
            bool bRtn = false;

            // Each case only rewrites m_strConnection; formats without a case reach the OLE DB
            // attempt below unchanged.
            switch (m_nFileFormat)
            {
                case (int)FILE_FORMAT.DWET_MDB:
                case (int)FILE_FORMAT.DWET_ACCDB:
                case (int)FILE_FORMAT.DWET_ACCESSODBC:
                    {
                        // The stored value is a file path here: MDB gets the Jet 4.0 provider and
                        // the other two get ACE 12.0, e.g. "C:\a.mdb" becomes
                        // "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=C:\a.mdb".
                        string strMy = "Provider=Microsoft.Jet.OLEDB.4.0";

                        if (m_nFileFormat != (int)FILE_FORMAT.DWET_MDB)
                        {
                            strMy = "Provider=Microsoft.ACE.OLEDB.12.0";
                        }

                        strMy += ";Data Source=";
                        strMy += m_strConnection;

                        m_strConnection = strMy;
                    }

                    break;
                case (int)FILE_FORMAT.DWET_EXCEL:
                case (int)FILE_FORMAT.DWET_EXCEL2007:
                case (int)FILE_FORMAT.DWET_EXCELODBC:
                    {
                        string strMy;

                        if (m_nFileFormat == (int)FILE_FORMAT.DWET_EXCEL)
                        {
                            // Legacy Excel gets Jet with "Excel 8.0" and the other two Excel
                            // formats get ACE with "Excel 12.0"; the opening quote keeps the
                            // extended properties together as one value.
                            strMy = "Provider=Microsoft.Jet.OLEDB.4.0;Extended Properties=\"Excel 8.0";
                        }
                        else
                        {
                            strMy = "Provider=Microsoft.ACE.OLEDB.12.0;Extended Properties=\"Excel 12.0";
                        }
                        // The quote is closed after the locale, so the tail reads
                        // ...;IMEX=1;Locale Identifier=1033";Data Source=<path>.
                        strMy += ";IMEX=1;Locale Identifier=1033\";Data Source=";
                        strMy += m_strConnection;

                        m_strConnection = strMy;
                    }
                    break;
                case (int)FILE_FORMAT.DWET_ORACLENAT:
                    {
                        // Prefix checks here and below compare case-insensitively, so "OCI:" is
                        // stripped as well as "oci:".
                        if (String.Compare("oci:", 0, m_strConnection, 0, 4, true) == 0)
                        {
                            m_strConnection = m_strConnection.Substring(4);
                        }
                    }

                    break;

                // The big-integer Oracle format is only stripped of "ocib:"; afterwards it is
                // opened through OLE DB, not the Oracle client used for the plain native format.
                case (int)FILE_FORMAT.DWET_ORACLENATBIGINT:
                    {
                        if (String.Compare("ocib:", 0, m_strConnection, 0, 5, true) == 0)
                        {
                            m_strConnection = m_strConnection.Substring(5);
                        }
                    }

                    break;

                case (int)FILE_FORMAT.DWET_SQLSERVER:
                    {
                        //must still check for validate presence of "odb:" and removal/replacement if necessary
                        if (String.Compare("odb:", 0, m_strConnection, 0, 4, true) == 0)
                        {
                            m_strConnection = m_strConnection.Substring(4);
                        }

                        //true odbc working with SqlServer driver can't have Asynchronous Processing=0," 
                        if (m_strConnection.IndexOf("Asynchronous Processing=0") >= 0)
                        {
                            // Removal leaves the surrounding separators in place, e.g.
                            // "A=1;Asynchronous Processing=0;B=2" becomes "A=1;;B=2"; the match is
                            // case-sensitive.
                            m_strConnection = m_strConnection.Replace("Asynchronous Processing=0", "");
                        }

                        // An empty Integrated Security="" entry is dropped the same way.
                        if (m_strConnection.IndexOf("Integrated Security=\"\"") >= 0)
                        {
                            m_strConnection = m_strConnection.Replace("Integrated Security=\"\"", "");
                        }
                    }

                    break;
                case (int)FILE_FORMAT.DWET_ODBCAZURE:
                    {
                        // Both Azure formats are opened with OdbcConnection below; the only
                        // difference between them is the tag stripped here.
                        if (String.Compare("odbc:", 0, m_strConnection, 0, 5, true) == 0)
                        {
                            m_strConnection = m_strConnection.Substring(5);
                        }
                    }

                    break;

                case (int)FILE_FORMAT.DWET_SQLAZURE:
                    {
                        if (String.Compare("sdbc:", 0, m_strConnection, 0, 5, true) == 0)
                        {
                            m_strConnection = m_strConnection.Substring(5);
                        }

                        break;
                    }
                // Same clean-up as the SQL Server case but keyed on the "sdb:" tag; this format is
                // then opened through OLE DB.
                case (int)FILE_FORMAT.DWET_SQLNATIVE:
                    {
                        //must still check for validate presence of "sdb:" and removal/replacement if necessary
                        if (String.Compare("sdb:", 0, m_strConnection, 0, 4, true) == 0)
                        {
                            m_strConnection = m_strConnection.Substring(4);
                        }

                        //true odbc working with SqlServer driver can't have Asynchronous Processing=0," 
                        if (m_strConnection.IndexOf("Asynchronous Processing=0") >= 0)
                        {
                            m_strConnection = m_strConnection.Replace("Asynchronous Processing=0", "");
                        }

                        if (m_strConnection.IndexOf("Integrated Security=\"\"") >= 0)
                        {
                            m_strConnection = m_strConnection.Replace("Integrated Security=\"\"", "");
                        }
                    }

                    break;
                case (int)FILE_FORMAT.DWET_VERTICA:
                    {
                        if (String.Compare("vlmn:", 0, m_strConnection, 0, 5, true) == 0)
                        {
                            m_strConnection = m_strConnection.Substring(5);
                        }
                        // The site alias is the text after "Site=" up to the next ";" or the end,
                        // e.g. "Site=Prod;X=1" gives "Prod"; it names a value under the registry
                        // key opened below.
                        int nNdx = m_strConnection.IndexOf("Site=", StringComparison.CurrentCultureIgnoreCase);
                        if (nNdx >= 0)
                        {
                            string str2 = m_strConnection.Substring(nNdx + 5);
                            int n = str2.IndexOf(";");
                            if (n < 0)
                            {
                                n = str2.Length;
                            }
                            string str3 = str2.Substring(0, n);
                            string strConnection = "";
                            if (str3.Length > 0)
                            {
                                try
                                {
                                    // In a 64-bit process the Wow6432Node path is opened to reach
                                    // the 32-bit registry view; the key is opened read-only.
                                    Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(IntPtr.Size == 8 ? @"SOFTWARE\Wow6432Node\TELBELOR\Vermilion\1.0\Connections" : @"SOFTWARE\TELBELOR\Vermilion\1.0\Connections", false);
                                    if (key != null)
                                    {
                                        // A missing value yields an empty string and a missing key
                                        // skips this block; in both cases m_strConnection keeps
                                        // its Site= form.
                                        strConnection = key.GetValue(str3, System.String.Empty).ToString();
                                        // The user name runs to the next ";" or the end and is
                                        // replaced by the fixed name, e.g. "User ID=u1;Host=h"
                                        // becomes "User ID=Datawrap2;Host=h"; the registry string
                                        // then replaces the whole connection string.
                                        int nNdx2 = strConnection.IndexOf("User ID=", StringComparison.CurrentCultureIgnoreCase);
                                        if (nNdx2 >= 0)
                                        {
                                            //get username value
                                            string strNewConnection = strConnection.Substring(nNdx2 + 8);
                                            int n2 = strNewConnection.IndexOf(";");
                                            if (n2 < 0)
                                            {
                                                n2 = strNewConnection.Length;
                                            }
                                            string str4 = strNewConnection.Substring(0, n2);
                                            m_strConnection = strConnection.Replace(str4, "Datawrap2");
                                        }
                                        key.Close();
                                    }
                                }
                                catch (Exception)
                                {
                                    // Any exception while reading the registry ends the test here
                                    // with this message, without trying to connect.
                                    strConnectionError = "Vermilion siteAlias " + str3 + " was not found in the registry";
                                    return false;
                                }
                            }
                        }

                    }

                    break;
                default:
                    break;
            }

            try
            {
                // Both Azure formats use ODBC, only the plain native Oracle format uses the Oracle
                // client, and everything else, including SQL Server and Vertica, goes through OLE
                // DB.
                if (m_nFileFormat == (int)FILE_FORMAT.DWET_ODBCAZURE ||
                    m_nFileFormat == (int)FILE_FORMAT.DWET_SQLAZURE)
                {
                    using (System.Data.Odbc.OdbcConnection myConn = new System.Data.Odbc.OdbcConnection(m_strConnection))
                    {
                        myConn.Open();
                        bRtn = true;
                    }
                }
                else if (m_nFileFormat == (int)FILE_FORMAT.DWET_ORACLENAT)
                {

                    string strUID = "";
                    string strPWD = "";
                    string strTELBELOR = "";

                    // The string is parsed as uid/pwd@source, e.g. "usr/pw@db": "/" at 3 gives uid
                    // "usr", then "@" at 6 and a start moved to 4 give pwd "pw", and the source is
                    // "db".
                    int n0 = m_strConnection.IndexOf("/");
                    //get the uid
                    if (n0 > 0)
                    {
                        strUID = m_strConnection.Substring(0, n0);
                    }

                    //get the pwd
                    int n1 = m_strConnection.IndexOf("@");
                    // Without "@" both password and source stay empty; without "/" n0 is -1, so
                    // the password starts at 0 and takes everything before "@".
                    if (n1 > 0)
                    {
                        n0++;
                        strPWD = m_strConnection.Substring(n0, n1 - n0);
                        //get the data source
                        strTELBELOR = m_strConnection.Substring(n1 + 1);
                    }

                    string strMy = "User Id=" + strUID + ";Password=" + strPWD +
                        ";Data Source=" + strTELBELOR + ";";
                    using (System.Data.OracleClient.OracleConnection myConn =
                        new System.Data.OracleClient.OracleConnection(strMy))
                    {
                        myConn.Open();
                        bRtn = true;
                    }
                }
                else
                {
                    using (System.Data.OleDb.OleDbConnection myConn = new System.Data.OleDb.OleDbConnection(m_strConnection))
                    {
                        myConn.Open();
                        bRtn = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is kept, and bRtn stays false.
                strConnectionError = ex.Message;
            }

            return bRtn;

        }
    }
}
