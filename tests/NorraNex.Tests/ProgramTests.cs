/*
 * Drives NorraNex.exe end to end. It runs the program under Mono through TestSupport with
 * switches, standard input and a UTF-16 hand-off file, then checks the exit code and what the file
 * holds afterwards. The connection dialogs are also built in-process and worked through ShowAndDo.
 * Each test gets a fresh folder, removed in Dispose, and the ODBC dialog test adds and removes its
 * own registry value.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using TaldaRio;
using Xunit;

namespace NorraNex.Tests
{
    /// <summary>
    /// NorraNex.exe as the host application starts it: switches, a hand-off file, an exit code.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        readonly string m_strFolder = TestSupport.NewFolder();
        readonly string m_strLog;

        public ProgramTests()
        {
            // Kept in the per-test folder, so deleting the folder also removes any file the
            // program left behind.
            m_strLog = Path.Combine(m_strFolder, "handoff.log");
        }

        public void Dispose()
        {
            Directory.Delete(m_strFolder, true);
        }

        [Fact]
        public void P1_GoodConnectionLeavesNoFileAndBadOneReturnsTheDriversError()
        {
            // The program reads the CONNECTION line from the hand-off file. On success it exits 0
            // and deletes the file. A bad database name makes it exit 1 and leave the driver's
            // message in the file.
            TestSupport.WriteHandOff(m_strLog, "CONNECTION=odbc:" + TestSupport.Odbc + "\r\n");
            Assert.Equal(0, TestSupport.RunProgram("/RDBMS /FMT=23 /LOG=" + m_strLog));
            Assert.False(File.Exists(m_strLog));

            TestSupport.WriteHandOff(m_strLog, "CONNECTION=odbc:" + TestSupport.Odbc.Replace("Database=norranex", "Database=nosuchdb") + "\r\n");
            Assert.Equal(1, TestSupport.RunProgram("/RDBMS /FMT=23 /LOG=" + m_strLog));
            Assert.Contains("\"nosuchdb\" does not exist", TestSupport.ReadHandOff(m_strLog));
        }

        [Fact]
        public void P3_DialogListsRegistryDsnsAndOkGivesDsnAndUser()
        {
            const string strKey = "SOFTWARE\\ODBC\\ODBC.INI\\ODBC Data Sources";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(strKey))
            {
                // A value under the per-user data source list, so the dialog must show it with two
                // spaces and (User); FindStringExact needs that exact text.
                key.SetValue("NorraNexTest", "PostgreSQL Unicode");
            }
            try
            {
                using (ODBC_DataSources dlg = new ODBC_DataSources("sdbc:", true, null, new Point(400, 300)))
                {
                    Assert.Equal("32 Bit Spatial ODBC Connection", dlg.Text);
                    ComboBox comboBoxDSN = TestSupport.Find<ComboBox>(dlg, "comboBoxDSN");
                    int nIndex = comboBoxDSN.FindStringExact("NorraNexTest  (User)");
                    Assert.True(nIndex >= 0);
                    DialogResult result = TestSupport.ShowAndDo(dlg, delegate
                    {
                        comboBoxDSN.SelectedIndex = nIndex;
                        TestSupport.Find<TextBox>(dlg, "textBoxUser").Text = "bob";
                        TestSupport.Find<Button>(dlg, "buttonOK").PerformClick();
                    });
                    Assert.Equal(DialogResult.OK, result);
                    // OK joins the chosen DSN and the typed user as DSN=...;UID=....
                    Assert.Equal("DSN=NorraNexTest;UID=bob", dlg.strODBC_Connection);
                }
            }
            finally
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(strKey, true))
                {
                    key.DeleteValue("NorraNexTest");
                }
            }
        }

        [Fact]
        public void P4_OracleDialogGivesUserPasswordAtDataSourceAndCancelNothing()
        {
            using (OracleSpatial dlg = new OracleSpatial("32 Bit", null, new Point(400, 300)))
            {
                Assert.Equal("32 Bit Oracle Spatial Connection", dlg.Text);
                Assert.Equal('*', TestSupport.Find<TextBox>(dlg, "textBoxPassword").PasswordChar);
                TestSupport.ShowAndDo(dlg, delegate
                {
                    TestSupport.Find<TextBox>(dlg, "textBoxDataSource").Text = "orcl";
                    TestSupport.Find<TextBox>(dlg, "textBoxUser").Text = "scott";
                    TestSupport.Find<TextBox>(dlg, "textBoxPassword").Text = "tiger";
                    TestSupport.Find<Button>(dlg, "buttonOK").PerformClick();
                });
                Assert.Equal("scott/tiger@orcl", dlg.strOCI_Connection);
            }
            using (OracleSpatial dlg = new OracleSpatial("32 Bit", null, new Point(400, 300)))
            {
                TestSupport.ShowAndDo(dlg, delegate
                {
                    TestSupport.Find<TextBox>(dlg, "textBoxUser").Text = "scott";
                    TestSupport.Find<Button>(dlg, "buttonCancel").PerformClick();
                });
                // Cancel leaves the connection empty even though a user name was typed, unlike OK,
                // which builds user/password@datasource.
                Assert.Equal("", dlg.strOCI_Connection);
            }
        }

        [Fact]
        public void P5_OleDbConnectionFromTheDataEnginesDialogIsHandedBack()
        {
            const string strConnection = "Provider=SQLOLEDB;Data Source=server;Initial Catalog=sales";
            // The standard-input line is the connection the data-engine dialog returns; a
            // non-empty one is written to the hand-off file, with exit code 1.
            Assert.Equal(1, TestSupport.RunProgram("/OLEDB /LOG=" + m_strLog, strConnection + "\n"));
            Assert.Equal(strConnection, TestSupport.ReadHandOff(m_strLog));

            // An empty answer is Cancel: nothing is written.
            File.Delete(m_strLog);
            Assert.Equal(0, TestSupport.RunProgram("/OLEDB /LOG=" + m_strLog, "\n"));
            Assert.False(File.Exists(m_strLog));
        }

        [Fact]
        public void P6_UnknownSwitchShowsMessageAndLeavesErrorText()
        {
            // OK clicks the message box's button window; the exit code stays 0 and the error text
            // goes to the hand-off file.
            int nExit = TestSupport.RunProgram("/NOSUCH /LOG=" + m_strLog, "", "OK");
            Assert.Equal(0, nExit);
            Assert.Equal("Unknown call type: use /RDBMS, /OLEDB, /ODBC, /SDBC, /OCI or /VQB", TestSupport.ReadHandOff(m_strLog));

            // Without /LOG there is nowhere to write: it exits at once, with no message.
            Assert.Equal(0, TestSupport.RunProgram("/NOSUCH"));
        }
    }
}
