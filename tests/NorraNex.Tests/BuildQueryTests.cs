/*
 * Drives the "Choose Table or Specify Query" dialog in three ways: by building BuildQuery
 * directly, by running the program with a hand-off log, and through the library entry points
 * CallBuildQuery, TestDatabaseConnections and DataWrapC's browse. Each test gets its own scratch
 * folder, which Dispose deletes with everything in it. Button presses are queued with
 * TestSupport.WhenShown before the call that opens the dialog, or run through ShowAndDo on a
 * dialog already built.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TaldaRio;
using Xunit;

namespace NorraNex.Tests
{
    /// <summary>
    /// The "Choose Table or Specify Query" dialog, from the program and from the library calls that
    /// open it.
    /// </summary>
    public class BuildQueryTests : IDisposable
    {
        /// <summary>
        /// Centre point handed to every dialog; it matches /PTX=640 /PTY=512 in the program test.
        /// </summary>
        static readonly Point m_pt = new Point(640, 512);
        /// <summary>
        /// xUnit makes a new instance for each test, so no two tests share a folder.
        /// </summary>
        readonly string m_strFolder = TestSupport.NewFolder();

        public void Dispose()
        {
            Directory.Delete(m_strFolder, true);
        }

        static string[] Tables(Form dlg)
        {
            // Names are read in the list's own order, so the assertions also check how the tables
            // are sorted.
            return TestSupport.Find<ListBox>(dlg, "listBox_Tables").Items.Cast<object>().Select(o => o.ToString()).ToArray();
        }

        static void PressOK(Form dlg)
        {
            TestSupport.Find<Button>(dlg, "button_OK").PerformClick();
        }

        [Fact]
        public void P2_OdbcListsTablesAndViewsAndReturnsTheChosenTable()
        {
            // The constructor comes back by itself: the progress dialog ends on RunComplete.
            using (BuildQuery bq = new BuildQuery(23, "odbc:" + TestSupport.Odbc, "public.orders", null, m_pt))
            {
                // Tables from every schema come back schema-qualified and sorted by name.
                Assert.Equal(new[] { "public.big_orders", "public.customers", "public.orders" }, Tables(bq));
                TabControl tabs = TestSupport.Find<TabControl>(bq, "tabControl1");
                Assert.Equal("tabPage_Tables", tabs.SelectedTab.Name);
                // Stored procedures are for SQL Server providers only.
                Assert.DoesNotContain("tabPage_Sprocs", tabs.TabPages.Cast<TabPage>().Select(t => t.Name));
                // OK is pressed with nothing newly chosen, so the result is the entry passed in as
                // the previous choice.
                Assert.Equal(DialogResult.OK, TestSupport.ShowAndDo(bq, delegate { PressOK(bq); }));
                Assert.Equal("public.orders", bq.GetResult());
                bq.CloseConnection();
            }
        }

        [Fact]
        public void P2_SelectOpensInTheVisualQueryBuilder()
        {
            const string strQuery = "SELECT id, total FROM public.orders";
            // A previous value that begins with SELECT is treated as a query rather than a table
            // name.
            using (BuildQuery bq = new BuildQuery(23, "odbc:" + TestSupport.Odbc, strQuery, null, m_pt))
            {
                Assert.Equal("tabPage_VisualQuery", TestSupport.Find<TabControl>(bq, "tabControl1").SelectedTab.Name);
                TestSupport.ShowAndDo(bq, delegate { PressOK(bq); });
                // The query comes back exactly as it went in.
                Assert.Equal(strQuery, bq.GetResult());
                bq.CloseConnection();
            }
        }

        [Fact]
        public void P2_GeodatabaseFolderListsItsFilesAndReturnsGdbTable()
        {
            string strGdb = Path.Combine(m_strFolder, "city.gdb");
            Directory.CreateDirectory(strGdb);
            File.WriteAllText(Path.Combine(strGdb, "roads"), "");
            File.WriteAllText(Path.Combine(strGdb, "rivers"), "");
            // Format 20 is the file geodatabase format. Each file in the folder is listed as a
            // table, and the result carries a "gdb:" prefix.
            using (BuildQuery bq = new BuildQuery(20, strGdb, "gdb:roads", null, m_pt))
            {
                Assert.Equal(new[] { "rivers", "roads" }, Tables(bq));
                // Only database formats offer the visual query tab.
                Assert.DoesNotContain("tabPage_VisualQuery", TestSupport.Find<TabControl>(bq, "tabControl1").TabPages.Cast<TabPage>().Select(t => t.Name));
                TestSupport.ShowAndDo(bq, delegate { PressOK(bq); });
                Assert.Equal("gdb:roads", bq.GetResult());
            }
        }

        [Fact]
        public void P2_ProgramWritesTheChosenTableOrTheFailure()
        {
            string strLog = Path.Combine(m_strFolder, "handoff.log");
            // The hand-off file gives the connection and the previous choice. On success the
            // program exits with 1 and writes the chosen table back to the same file.
            TestSupport.WriteHandOff(strLog, "CONNECTION=odbc:" + TestSupport.Odbc + "\r\nPREV=public.customers\r\n");
            Assert.Equal(1, TestSupport.RunProgram("/VQB /FMT=23 /PTX=640 /PTY=512 /LOG=" + strLog, "", "OK"));
            Assert.Equal("public.customers", TestSupport.ReadHandOff(strLog));

            // Renaming the database makes the connection fail. The exit code is then 0, and the
            // failure text replaces the result in the hand-off file.
            TestSupport.WriteHandOff(strLog, "CONNECTION=odbc:" + TestSupport.Odbc.Replace("Database=norranex", "Database=nosuchdb") + "\r\n");
            Assert.Equal(0, TestSupport.RunProgram("/VQB /FMT=23 /LOG=" + strLog));
            Assert.Equal("Failed at Call Visual Query Builder", TestSupport.ReadHandOff(strLog));
        }

        [Fact]
        public void L1_AliasIsTranslatedAndReturnedWithTheQuery()
        {
            string strAliases = Path.Combine(m_strFolder, "aliases.txt");
            File.WriteAllText(strAliases, "Sales=odbc:" + TestSupport.Odbc + "\n");
            // The alias file is found through this variable and cleared in finally, so later tests
            // see no alias.
            Environment.SetEnvironmentVariable("NORRANEX_ALIASES", strAliases);
            try
            {
                TestSupport.WhenShown("BuildQuery", PressOK);
                CallBuildQuery call = new CallBuildQuery(23, "aka:Sales", "public.customers", "", m_strFolder + "/", null, null, m_pt);
                // The connection goes back as given, "aka:Sales", joined to the table by "|". The
                // alias is resolved only to open the database.
                Assert.Equal("aka:Sales|public.customers", call.m_strResult);

                // Cancel leaves both empty.
                TestSupport.WhenShown("BuildQuery", delegate(Form dlg) { TestSupport.Find<Button>(dlg, "button_Cancel").PerformClick(); });
                call = new CallBuildQuery(23, "aka:Sales", "public.customers", "", m_strFolder + "/", null, null, m_pt);
                Assert.Equal("", call.m_strResult);
                Assert.Equal("", call.m_strQuery);
            }
            finally
            {
                Environment.SetEnvironmentVariable("NORRANEX_ALIASES", null);
            }
        }

        [Fact]
        public void L2_ThirtyTwoBitConnectionIsTestedInASecondProgram()
        {
            string strError = "";
            // The "32bit:" prefix sends the test to a second program; any database error comes
            // back in strError.
            TestDatabaseConnections test = new TestDatabaseConnections("32bit:odbc:" + TestSupport.Odbc, 23, m_strFolder + "/");
            Assert.True(test.TestConnection(ref strError), strError);

            // This folder name holds a space, so the second program is also reached through a path
            // with a space.
            Directory.CreateDirectory(m_strFolder + "/with space");
            test = new TestDatabaseConnections("32bit:odbc:" + TestSupport.Odbc.Replace("Database=norranex", "Database=nosuchdb"), 23, m_strFolder + "/with space/");
            Assert.False(test.TestConnection(ref strError));
            Assert.Contains("\"nosuchdb\" does not exist", strError);

            // An .accdb path to a file that was never created must fail.
            test = new TestDatabaseConnections("32bit:Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + m_strFolder + "/x.accdb", 32, m_strFolder + "/");
            Assert.False(test.TestConnection(ref strError));
        }

        [Fact]
        public void L3_BrowsedGeodatabaseEndsInTheQueryBuildersResult()
        {
            string strGdb = Path.Combine(m_strFolder, "parcels.gdb");
            Directory.CreateDirectory(strGdb);
            File.WriteAllText(Path.Combine(strGdb, "lots"), "");
            string strFile = "";
            int nResult = 0;
            TestSupport.WhenShown("BuildQuery", delegate(Form dlg)
            {
                TestSupport.Find<ListBox>(dlg, "listBox_Tables").SelectedIndex = 0;
                PressOK(dlg);
            });
            // The line fed to stdin answers the data engine's browse. The chosen folder and the
            // picked table are then joined by "|".
            TestSupport.WithStdin(strGdb + "\n", delegate { nResult = DataWrapC.GUI_BrowseForDataWrap_C(true, ref strFile); });
            Assert.NotEqual(0, nResult);
            Assert.Equal(strGdb + "|gdb:lots", strFile);

            // Cancel in the data engine's browse returns 0 and opens no query builder.
            strFile = "";
            // An empty line cancels the browse.
            TestSupport.WithStdin("\n", delegate { nResult = DataWrapC.GUI_BrowseForDataWrap_C(true, ref strFile); });
            Assert.Equal(0, nResult);
            Assert.Equal("", strFile);
        }
    }
}
