/*
 * Appends timestamped lines to a fixed log file and echoes each one to the console. The file is
 * rolled over to a second file once it passes 100000 bytes.
 */
using System;
using System.IO;

namespace USAePay
{
    class HLog
    {
        /// <summary>
        /// This field is static, so setLog on any instance switches logging for all of them. It
        /// starts true, so lines are written until setLog turns logging off.
        /// </summary>
        private static bool bLog = true;

        public HLog()
        {
        }

        public void setLog(bool b)
        {
            bLog = b;
        }

        public void Append(string s)
        {
            if (!bLog)
                return;
            FileStream f;
            f = File.Open("C:\\POS\\USAePay.log", FileMode.OpenOrCreate);


            // Only one older copy is kept. The current file overwrites the second log, and a fresh
            // empty log is started, so the earlier contents of the second log are lost.
            if (f.Length > 100000)  // 1013+9 bytes per line * 100 lines
            {
                f.Close();

                //move old log file
                File.Copy("C:\\POS\\USAePay.log", "C:\\POS\\USAePay2.log", true);

                File.Delete("C:\\POS\\USAePay.log");

                File.Create("C:\\POS\\USAePay.log").Close();
            }
            else
            {
                f.Close();
            }


            using (StreamWriter output = File.AppendText("C:\\POS\\USAePay.log"))
            {
                output.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + " : " + s);
                Console.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + " : " + s);
            }

        }
    }
}
