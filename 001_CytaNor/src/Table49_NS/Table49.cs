using System;
using System.IO;

//About Table49 - Allows the Credit Card Server to use Card Verification Value.

namespace Table49_NS
{
    /// <summary>
    /// Holds a five-character card security code table; the "49" prefix is added only when the
    /// table is read out.
    /// </summary>
    class Table49
    {
        char[] caTable49;

        public Table49()
        {
            // After the loop the buffer is all nulls, so the '0' written here never survives.
            caTable49 = new char[5];
            caTable49[0] = '0';
           for(int nIndex=0; nIndex<5; nIndex++)
           {
               caTable49[nIndex] = '\0';
           }
        }

        /// <summary>
        /// Input longer than five characters overruns the buffer and throws.
        /// </summary>
        public void SetTable49(string sTable49)
        {
        // Set the table 49's SC, CVV2/CID, and Blanks fields.
            // Pad the CVV with spaces.
            string sCVV = sTable49.PadRight(5, ' ');

            // Load the characters into the table.
            for(int nIndex=0; nIndex<sCVV.Length; nIndex++)
            {
                caTable49[nIndex] = sCVV[nIndex];
            }
        }

        public string GetTable49( out int length)
        {
            // Two prefix characters plus five data characters.
            length = 7;
            string sReturn = new string(caTable49);
            return("49"+sReturn.Substring(0, 5));
        }

        public void SetCCV(string sCCV)
        {
            string sCCVTrimmed = sCCV.Trim();
            sCCVTrimmed = sCCVTrimmed.PadLeft(4, ' ');

            // After padding, a code of up to four characters fills slots 1 to 4, so "123" becomes
            // " 123".
            for (int nIndex = sCCVTrimmed.Length, j = 0; j < nIndex; j++)
            {
                caTable49[j + 1] = sCCVTrimmed[j];
            }
            // Written after the code, so slot 0 always ends up as '1'.
            caTable49[0] = '1'; // Add in the leading 1.
        }

        public void Print(TextWriter tWriter)
        {
            tWriter.WriteLine("Table 49");
            string tempString = new string(caTable49);
            tWriter.WriteLine(tempString);
            tWriter.WriteLine();
        }
    }
}
