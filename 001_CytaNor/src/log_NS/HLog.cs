using System;
using System.IO;
using System.Reflection;

namespace log_NS
{
    /// <summary>
    /// Writes dated lines to C:\POS\&lt;nameLog&gt;.log and echoes them to the console. bLog is
    /// static, so setLog applies to every HLog; it starts true.
    /// </summary>
    class HLog
    {
        private static bool bLog = true;

        /// <summary>Names the log file; when not set, the program's own name is used.</summary>
        public string nameLog;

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
            string name = nameLog ?? Assembly.GetEntryAssembly().GetName().Name;
            string line = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + " : " + s;
            using (StreamWriter output = File.AppendText("C:\\POS\\" + name + ".log"))
            {
                output.WriteLine(line);
            }
            Console.WriteLine(line);
        }
    }
}
