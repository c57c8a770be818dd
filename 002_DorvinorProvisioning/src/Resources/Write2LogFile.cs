/*
 * Appends timestamped title and text lines to a log file, one file per thread. W2L, W2E, W_01 and
 * W_02 are marked Conditional, so calls to them are dropped unless a matching symbol is defined
 * where the caller is compiled. Each of these wrappers ends in Write2Params. Write2Params builds
 * the file name from the thread, opens it for append and writes one line per call.
 * Write2ndEncrypted shifts each character, prefixes a marker and hands the result to Write2Params.
 */
using System;
using System.IO;

namespace Dorvinor.Provisioning.Resources
{
    public class Write2LogFile
    {
        // ***************
        //  Add line start for search for date in log sorting
        // ***************

        private static string LINE_PREFIX = "v1109d|";

        /// <summary>
        /// Stacked Conditional attributes keep the call if any one listed symbol is defined.
        /// </summary>
        [System.Diagnostics.Conditional("TEST_NAME")]
        [System.Diagnostics.Conditional("TEST_EVENTLOG")]
        [System.Diagnostics.Conditional("TEST")]
        [System.Diagnostics.Conditional("TEST_ENTLIST")]
        [System.Diagnostics.Conditional("TEST_SEARCH")]
        public static void W2L(String in_strTitle, String in_strText)
        {
            Write2Params(in_strTitle, in_strText);
        }

        // More W2L test methods defined by other developers
        [System.Diagnostics.Conditional("TEST")]
        public static void W2E(string in_strTitle, string in_strText)
        {
            Write2ndEncrypted(in_strTitle, in_strText);
        }

        [System.Diagnostics.Conditional("TEST_01")]
        public static void W_01(string in_strTitle, string in_strText)
        {
            Write2Params(in_strTitle, in_strText);
        }

        [System.Diagnostics.Conditional("TEST_02")]
        public static void W_02(string in_strTitle, string in_strText)
        {
            Write2Params(in_strTitle, in_strText);
        }
        // end more - defined by other developers

        public static void Write2Params(String in_strTitle, String in_strText)
        {
            // Example: a thread named Worker with id 7 writes to c:\PM_Worker7_eventlog.log, and
            // an unnamed thread writes to c:\PM_7_eventlog.log, since concatenating a null name
            // adds nothing.
            string strPMFile = @"c:\PM_";
            String strPhrase = System.Threading.Thread.CurrentThread.Name;
            strPhrase = strPhrase + System.Threading.Thread.CurrentThread.ManagedThreadId;
            if (strPhrase == null)
                strPhrase = "999";
            strPMFile += strPhrase;
            strPMFile += "_eventlog.log";
            // Append mode creates the file if it is missing and writes at its end.
            FileStream m_LogFile = new FileStream(strPMFile, FileMode.Append);

            StreamWriter m_sw = new StreamWriter(m_LogFile);
            DateTime now = DateTime.Now;
            m_sw.Write(LINE_PREFIX + now.ToString("yyyy/MM/dd HH:mm:ss.fff "));
            m_sw.Write(in_strTitle);
            // Null or empty text is written as the literal NULL.
            if(String.IsNullOrEmpty(in_strText))
                m_sw.WriteLine("NULL");
            else
                m_sw.WriteLine(in_strText);
            m_sw.Flush();
            m_sw.Close();
            m_LogFile.Close();

            return;
        }

        public static void Write2ndEncrypted(String in_strTitle, String in_strText)
        {
        // ***************
        //  load the string character by character
        //  shift each printable character by one
        // ***************
            char io_ch;
            string strTxtTmp = "XXX";

            // A null text throws here, whereas Write2Params writes NULL for it.
            for (int i = 0; i < in_strText.Length; i++)
            {
                io_ch = in_strText[i];
                // Shifts within a 96-code range starting at 32: 'A' (65) gives (65-32+1)%96+32 =
                // 66, 'B', and 127 wraps to 32, a space.
                io_ch = (char)((io_ch - 32 + 1) % 96 + 32);
                strTxtTmp += new String(io_ch, 1);
            }
            
            Write2Params(in_strTitle, strTxtTmp);
            return;
        }
    }
}
