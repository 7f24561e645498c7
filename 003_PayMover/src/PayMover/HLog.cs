/*
 * Appends one timestamped line per call to a fixed log file and echoes the same line to the
 * console, reopening the file for every entry.
 */
using System;
using System.IO;

namespace PayMover
{
    class HLog
    {

        public HLog()
        {
        }
        
        public void Append(String s)
        {
            using (StreamWriter log = File.AppendText("C:\\POS\\PPI.log"))
            {
                String date, time;
                date = DateTime.Now.ToShortDateString();
                time = DateTime.Now.ToShortTimeString();

                log.WriteLine(date + " " + time + " : " + s);
                Console.WriteLine(date + " " + time + " : " + s);
            }
        }
    }
}
