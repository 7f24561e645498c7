using System;
using System.IO;

//About Table VI - Allows the Credit Card Server (CCS) to apply special business rules 
//                 to a given transaction, provide the merchant processor with information 
//                 about the transaction, or both.

namespace TableVI_NS
{
    /// <summary>
    /// Holds the CR and RS fields, each followed by a file separator; ten characters unless a
    /// longer table is set.
    /// </summary>
    class TableVI
    {
        char[] caTableVI;
    int nTable;

        public TableVI()
        {
            caTableVI = new char[9+1];
            for(int nIndex=0; nIndex<10; nIndex++)
            {
                caTableVI[nIndex] = '\0';
            }
            nTable = 0;
        }

    public void SetTableVI(string sTableVI)
    {
        // An empty string resets the table to all nulls with zero length.
        if (sTableVI.Length == 0)
        {
            nTable = 0;
            for (int nIndex = 0; nIndex < caTableVI.Length; nIndex++)
            {
                caTableVI[nIndex] = '\0';
            }
        }
        else
        {
            char[] cSeparators = new char[] { (char)28 }; // 28 is the ASCII value for the file separator.
            string[] sArray = sTableVI.Split(cSeparators); // Break into separate substrings.

            string vi = "";
            foreach (string s in sArray) // Go through substrings checking for cues table fields (CR or RS)
            {
                // Fields shorter than two characters, such as an empty one between two
                // separators, are skipped.
                if (s.Length < 2) continue;

                switch (s.Substring(0, 2))
                {
                    case "CR": //  This field contains a cardholder name.
                        vi += s;
                        vi += (char)28;
                        break;
                    case "RS": // If RS - Request/Response. Add it to the string containing the data 
                               // sent in a Table VI request to the EPS Host CCS, then add FS.  
                        vi += s;
                        vi += (char)28;
                        break;
                    default:
                        break;
                }
            }
            nTable = vi.Length; // Update the length of the table.
            // A table longer than the buffer gets a buffer of its own length.
            if (nTable > caTableVI.Length) caTableVI = new char[nTable];
            for (int nIndex = 0; nIndex < nTable; nIndex++)
            {
                caTableVI[nIndex] = vi[nIndex];
            }
        }
    }

        public string GetTableVI(bool bCapture, out int length)
        {
            // Copy the table up to the first null character.
            string sReturn = new string(caTableVI);
            string sTemp = "";

             // Copying stops at the first null, so a table that fills the buffer is taken whole.
             for(int nIndex = 0; nIndex < sReturn.Length; nIndex++)
             {
                 if (sReturn[nIndex] == '\0')
                 {
                    break;
                 }
                 sTemp += sReturn[nIndex];
             }

            // On capture, make sure that the RS section is removed. 
            if(bCapture)
            {
                // Only a field that starts with "RS" is cut, with its separator; an "RS" inside a
                // cardholder name stays, and so does a CR field that follows.
                string sKept = "";
                foreach (string s in sTemp.Split((char)28))
                    if (s.Length > 0 && !s.StartsWith("RS"))
                        sKept += s + (char)28;
                sTemp = sKept;
            }

            // Counts the two-character "VI" prefix, so an empty table reports 2.
            length = sTemp.Length + 2;

            return ("VI"+sTemp);
        }

        public void Print(TextWriter tWriter)
        {
            tWriter.WriteLine("Table VI");
            string tempString = new string(caTableVI);
        tWriter.WriteLine(tempString);
        tWriter.WriteLine();
    }
    };
}
