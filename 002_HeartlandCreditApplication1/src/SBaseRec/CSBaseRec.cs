/*
 * Wraps a 256-byte record: a 24-byte index string, then the same later bytes read as 24- or
 * 12-character text fields, one character per byte.
 */
namespace SBaseRec
{
   public class CSBaseRec
    {
       private byte[] sbrec;
       private string s;

       public CSBaseRec(byte[] sb)

        {
            sbrec= new byte[256];
            // Keeps the caller's array, so PutIndex writes into it.
            sbrec = sb;
        }
       public CSBaseRec()
       {
           sbrec = new byte[256];

           for(int a=0; a<256;a++)
           {
               sbrec[a] = 0;
           }

       }


        public  string GetIndex()
        {
            s = "";
            for (int a = 0; a < 24; a++)
                s = s + (char)sbrec[a];
            return s;
        }
        public  void PutIndex(string ss)
        {
            int a;
            char[] ctemp = new char[24];
            string s1 = ss;
            // Pads or cuts input to exactly 24 characters; each char keeps only its low byte.
            s1 = s1.PadRight(24, ' ');
            ctemp = s1.ToCharArray(0, 24);
            for (a = 0; a < 24; a++)
                sbrec[a] = (byte)ctemp[a];
        }
        public string GetAlpha24(int n)
        {
            int a;
            int max = 8;
            // n = 8 reads bytes 216 to 239.
            if (n > max || n < 0)
                return "";
            s = "";
            for (a = 0; a < 24; a++)
                s = s + (char)sbrec[24 + 24 * n + a];
            return s;
        }

        public string GetAlpha12(int n)
        {
            int a;
            int max = 18;
            if (n > max || n < 0)
                return "";
            s = "";
            // 12-character slots overlap the 24-byte ones; n = 18 reads bytes 240 to 251.
            for (a = 0; a < 12; a++)
                s = s + (char)sbrec[24 + 12 * n + a];
            return s;
        }
    }
}
