using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Xunit;

// The windows, the registry and standard input are shared by the whole process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorraNex.Tests
{
    static class TestSupport
    {
        public static readonly string Folder = Path.GetDirectoryName(typeof(TestSupport).Assembly.Location);

        /// <summary>
        /// The PostgreSQL test database as an ODBC connection string; .ci/run sets NORRANEX_ODBC.
        /// </summary>
        public static string Odbc
        {
            get
            {
                string strOdbc = Environment.GetEnvironmentVariable("NORRANEX_ODBC");
                Assert.False(string.IsNullOrEmpty(strOdbc), "NORRANEX_ODBC is not set: run the tests through .ci/run");
                return strOdbc;
            }
        }

        public static string NewFolder()
        {
            string strFolder = Path.Combine(Path.GetTempPath(), "norranex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strFolder);
            return strFolder;
        }

        /// <summary>
        /// Shows the dialog modally and, once it is on screen, runs act on its thread as a user
        /// would work it.
        /// </summary>
        public static DialogResult ShowAndDo(Form dlg, Action act)
        {
            dlg.Shown += delegate { dlg.BeginInvoke(act); };
            return dlg.ShowDialog();
        }

        /// <summary>
        /// For a dialog that the code under test opens itself: once a form named strForm is on
        /// screen, act works it on its thread.
        /// </summary>
        public static void WhenShown(string strForm, Action<Form> act)
        {
            EventHandler idle = null;
            idle = delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form.Name == strForm && form.Visible)
                    {
                        Application.Idle -= idle;
                        act(form);
                        return;
                    }
                }
            };
            Application.Idle += idle;
        }

        [DllImport("libc", SetLastError = true)]
        static extern int open(string strPath, int nFlags);
        [DllImport("libc")]
        static extern int dup(int fd);
        [DllImport("libc")]
        static extern int dup2(int fd, int fd2);
        [DllImport("libc")]
        static extern int close(int fd);

        /// <summary>
        /// Runs act with strInput as this process's standard input, where the stand-ins for the
        /// Windows dialogs read their answers, as a user would type them.
        /// </summary>
        public static void WithStdin(string strInput, Action act)
        {
            string strFile = Path.GetTempFileName();
            File.WriteAllText(strFile, strInput);
            int fdSaved = dup(0);
            int fd = open(strFile, 0);
            dup2(fd, 0);
            close(fd);
            try
            {
                act();
            }
            finally
            {
                dup2(fdSaved, 0);
                close(fdSaved);
                File.Delete(strFile);
            }
        }

        public static T Find<T>(Control parent, string strName) where T : Control
        {
            return (T)parent.Controls.Find(strName, true)[0];
        }

        /// <summary>
        /// Runs NorraNex.exe under Mono as the host application does; stdin is written to its
        /// standard input. When strClick is given, the program's window of that title (Mono gives
        /// each button a window of its own) is clicked once it comes up, as a user would.
        /// </summary>
        public static int RunProgram(string strArgs, string strStdin = "", string strClick = null)
        {
            string strBefore = strClick == null ? "" : Xdotool("search --onlyvisible --name \"^" + strClick + "$\"");
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "NorraNex.exe") + "\" " + strArgs);
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Write(strStdin);
                p.StandardInput.Close();
                if (strClick != null)
                    ClickNewWindow(strClick, strBefore);
                if (!p.WaitForExit(60000))
                {
                    p.Kill();
                    Assert.Fail("NorraNex.exe did not finish");
                }
                return p.ExitCode;
            }
        }

        static void ClickNewWindow(string strName, string strBefore)
        {
            for (int i = 0; i < 300; i++)
            {
                foreach (string strWindow in Xdotool("search --onlyvisible --name \"^" + strName + "$\"").Split('\n'))
                {
                    if (strWindow != "" && Array.IndexOf(strBefore.Split('\n'), strWindow) < 0)
                    {
                        Xdotool("mousemove --window " + strWindow + " 5 5 click 1");
                        return;
                    }
                }
                System.Threading.Thread.Sleep(100);
            }
            Assert.Fail("No window \"" + strName + "\" came up");
        }

        static string Xdotool(string strArgs)
        {
            ProcessStartInfo psi = new ProcessStartInfo("xdotool", strArgs);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                string strOut = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return strOut;
            }
        }

        public static string ReadHandOff(string strFile)
        {
            return File.ReadAllText(strFile, Encoding.Unicode);
        }

        public static void WriteHandOff(string strFile, string strText)
        {
            File.WriteAllText(strFile, strText, Encoding.Unicode);
        }
    }
}
