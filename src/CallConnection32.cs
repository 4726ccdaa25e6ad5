/*
 * Runs a connection task in a separate helper executable that sits next to this assembly, and
 * exchanges data with it through a temporary log file. The constructor builds the helper's command
 * line and, when there is a connection or previous query to hand over, writes them into that file
 * first. Run then starts the helper, waits for it to end, collects the file's text and removes the
 * file. The constructor has to run before Run, because Run relies on the path and arguments it
 * sets.
 */
using System;
using System.Text;

namespace TaldaRio
{
    public class CallConnection32
    {
        /// <summary>
        /// Log lines read back after the helper exits, joined with "\n"; Run resets this to empty
        /// each time.
        /// </summary>
        public string m_strResult;
        /// <summary>
        /// Exit code of the last Run, or -1 when starting or waiting on the helper threw.
        /// </summary>
        public int m_nReturnCode;
        private string m_strMyArgs, m_strExecutable, m_strLogFile;

        public CallConnection32(string strArgs, string strConnection, string strPrevQuery, string strDefaultTempPath,
            System.Drawing.Point pt)
        {
            string strExecutePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            m_strMyArgs = strArgs;
            m_strExecutable = System.IO.Path.Combine(strExecutePath, "NorraNex.exe");
            // strDefaultTempPath is joined by plain concatenation, so it needs a trailing
            // directory separator; process id plus a new GUID keep names distinct, e.g.
            // "<temp>\1234_<guid>.log".
            m_strLogFile = strDefaultTempPath + System.Diagnostics.Process.GetCurrentProcess().Id.ToString() +
                    "_" + System.Guid.NewGuid().ToString() + ".log";

            if (strConnection != "" || strPrevQuery != "")
            {
                // The file is only created when there is something to pass; it is written as
                // UTF-16 and replaces any file of the same name.
                using (System.IO.StreamWriter outfile = new System.IO.StreamWriter(m_strLogFile, false, System.Text.Encoding.Unicode))
                {
                    if (strConnection != "")
                    {
                        outfile.WriteLine("CONNECTION=" + strConnection);
                    }

                    if (strPrevQuery != "")
                    {
                        outfile.WriteLine("PREV=" + strPrevQuery);
                    }
                }
            }

            // Quoting keeps a temp path with spaces as one argument; with a zero point the tail
            // reads /LOG="..." /PTX=0 /PTY=0 /FMT=n.
            m_strMyArgs += " /LOG=\"" + m_strLogFile + "\"";
            m_strMyArgs += " /PTX=" + pt.X.ToString();
            m_strMyArgs += " /PTY=" + pt.Y.ToString();

            // The format number is taken from the connection string itself and is appended even
            // when that string is empty.
            int nFmt = DataWrapC.DWC_GetFileFormat2(strConnection, true);
            m_strMyArgs += " /FMT=" + nFmt.ToString();
        }


        /// <summary>
        /// Run the 32-bit sup process
        /// </summary>
        /// <returns></returns>
        public bool Run()
        {
            int nReturnCode = 0;

            m_strResult = "";

            try
            {
                System.Diagnostics.Process sup = new System.Diagnostics.Process();
                // With shell execution no output stream is captured, so the helper's answer
                // arrives only through the log file and the exit code.
                sup.StartInfo.UseShellExecute = true;
                sup.StartInfo.FileName = m_strExecutable;
                sup.StartInfo.Arguments = m_strMyArgs;
                sup.Start();
                bool bPolling = true;
                // HasExited is checked over and over until the helper ends; ExitCode can only be
                // read after that.
                while (bPolling) 
                {
                    if (sup.HasExited) 
                    { 
                        bPolling = false;
                        continue; 
                    }
                } 
                nReturnCode = sup.ExitCode;

                sup.Close();
            }
            catch (Exception e) {
                // A start or wait failure, such as a missing executable, is shown to the user and
                // stored as -1, which Run reports as failure.
                nReturnCode = -1;
                System.Windows.Forms.MessageBox.Show(e.Message);
            }
            finally {
                // Exit code 1 is read as success, and only then is the log read back. The file
                // is deleted on every outcome.
                if (nReturnCode == 1)
                {
                    //read the content of the log file
                    System.IO.FileInfo fi = new System.IO.FileInfo(m_strLogFile);
                    if (fi.Exists)
                    {
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(m_strLogFile))
                        {
                            string line = null;
                            int nLine = 0;
                            // Lines are joined with "\n" and no trailing newline, e.g. lines "a"
                            // and "b" become "a\nb"; an empty file leaves the result empty.
                            while ((line = sr.ReadLine()) != null)
                            {
                                if (nLine > 0)
                                {
                                    m_strResult += "\n";
                                }
                                m_strResult += line;
                                nLine++;
                            }
                        }
                    }
                }
                if (System.IO.File.Exists(m_strLogFile))
                {
                    System.IO.File.Delete(m_strLogFile);
                }
            }
            m_nReturnCode = nReturnCode;
            // Only exit code 1 gives true; callers read m_nReturnCode to tell exit code 0 apart
            // from other failures.
            return nReturnCode == 1;
        }

    }
}
