/*
 * Parses a balance table from a byte buffer into up to six balance entries and writes them out as
 * text lines, either to a per-terminal file or to a given writer. SetTable62R copies up to 69
 * bytes, reads a count byte, then decodes each entry's two BCD type codes, its sign byte and its
 * 12-digit BCD amount. PostTotals and Print format the decoded entries identically, and the
 * entries are kept until the next SetTable62R call.
 */
using System.IO;
using System.Text;
using String_NS;

namespace Table62R_NS
{
    /// <summary>
    /// One decoded balance entry; amount holds the digits with a decimal point but without the
    /// sign.
    /// </summary>
    internal class Balances
    {
        public int accountType;
        public int amountType;
        public char sign;          // + or -
        public string amount;
        public Balances()
        {
            accountType = amountType = 0;
            sign = ' ';
            amount = "";
        }

    }

    class Table62R
    {
        /// <summary>
        /// Raw copy of the table, fixed at 69 bytes, which covers the count byte plus six 11-byte
        /// entries (1 + 6 × 11 = 67).
        /// </summary>
        private byte[] caTable62R;
        int tableLength;
        /// <summary>
        /// Number of valid entries in balances, taken from the first table byte.
        /// </summary>
        int nBalances;
        Balances[] balances = new Balances[6];
        public Table62R()
        {
            tableLength = nBalances = 0;
            caTable62R = new byte[69];

            for (int i = 0; i < 6; i++)
            {
                balances[i] = new Balances();
            }

            for (int i = 0; i < 69; i++)
            {
                caTable62R[i] = 0;
            }
        }

        public void SetTable62R(byte[] address, int index, int length)
        {
            tableLength = length;
            // The copy is limited both to 69 bytes and to the bytes left in address after index,
            // so a short source is not read past its end.
            int nCopy = length < 69 ? length : 69;
            if (nCopy > address.Length - index)
            {
                nCopy = address.Length - index;
            }
            for (int i = 0; i < nCopy; i++)
            {
                caTable62R[i] = address[i + index];
            }
            // A count byte above 6 is clamped, so any extra entries are ignored.
            nBalances = caTable62R[0];
            if (nBalances > balances.Length)
            {
                nBalances = balances.Length;
            }

            int offset = 1;
            for (int i = 0; i < nBalances; i++)
            {
                // Each type byte holds two BCD digits, so 0x96 becomes 10 × 9 + 6 = 96, the value
                // that PostTotals and Print label as Cash Benefit.
                balances[i].accountType = (10 * ((caTable62R[offset] >> 4) & 0xF)) + (caTable62R[offset] & 0xF);
                offset++;

                balances[i].amountType = (10 * ((caTable62R[offset] >> 4) & 0xF)) + (caTable62R[offset] & 0xF);
                offset++;
                // Two bytes after the amount type are skipped, which makes each entry 11 bytes: 1
                // + 1 + 2 + 1 + 6.
                offset += 2;

                // A sign byte of 0x43 or 0x00 reads as '+', and every other value as '-'.
                balances[i].sign = caTable62R[offset] == 0x43 || caTable62R[offset] == 0x00 ? '+' : '-';
                offset++;
                string s1 = FixedBCDToString(caTable62R, offset, 12);
                // The 12 digits get a point before the last two. For example, bytes 00 00 00 01 23
                // 45 give 000000012345, which becomes 0000000123.45.
                s1 = s1.Insert(10, ".");
                balances[i].amount = s1;

                offset += 6;
            }
        }


        public void PostTotals(string sTerminal, string sRefNo)
        {
            // The file goes to the current directory and is recreated on each call; terminal "5"
            // writes BA05.dat, with the RefNo line first.
            string fd = string.Format("BA{0}.dat", sTerminal.PadLeft(2, '0'));
            using (TextWriter tWriter = File.CreateText(fd))
            {
                tWriter.WriteLine("RefNo = " + sRefNo);
                for (int i = 0; i < nBalances; i++)
                {
                    string t;
                    if (balances[i].accountType == 96)     // Cash
                    {
                        t = "Cash Benefit   ";
                    }
                    else
                    {
                        t = "Food Stamps    ";
                    }
                    switch (balances[i].amountType)
                    {
                        case 01:
                            t += "Ending Balance      ";
                            break;
                        case 02:
                            t += "Available Balance   ";
                            break;
                        case 18:
                            t += "Beginning Balance   ";
                            break;
                        case 40:
                            t += "Amount Cash         ";
                            break;
                        case 57:
                            t += "Pre-authorized Amt  ";
                            break;
                        default:
                            t += "(UNKNOWN)           ";
                            break;
                    }
                    t += balances[i].sign;
                    t += balances[i].amount;
                    tWriter.WriteLine(t);
                }
                tWriter.Close();
            }

        }

        /// <summary>
        /// Writes the same entry lines as PostTotals without the RefNo line, headed "Table 62R" and
        /// followed by a blank line.
        /// </summary>
        public void Print(TextWriter tWriter)
        {
            tWriter.WriteLine("Table 62R");
            for (int i = 0; i < nBalances; i++)
            {
                string t;
                if (balances[i].accountType == 96)     // Cash
                {
                    t = "Cash Benefit   ";
                }
                else
                {
                    t = "Food Stamps    ";
                }
                switch (balances[i].amountType)
                {
                    case 01:
                        t += "Ending Balance      ";
                        break;
                    case 02:
                        t += "Available Balance   ";
                        break;
                    case 18:
                        t += "Beginning Balance   ";
                        break;
                    case 40:
                        t += "Amount Cash         ";
                        break;
                    case 57:
                        t += "Pre-authorized Amt  ";
                        break;
                    default:
                        t += "(UNKNOWN)           ";
                        break;
                }
                t += balances[i].sign;
                t += balances[i].amount;
                tWriter.WriteLine(t);
            }
            tWriter.WriteLine();
        }

        string FixedBCDToString(byte[] r, int index, int nChar)
        {
            StringBuilder sb = new StringBuilder(nChar);
            // Reads half of nChar rounded up, in bytes, and appends each byte's high nibble and
            // then its low nibble as decimal text, so an odd nChar yields one extra digit.
            int l = (nChar / 2) + (nChar % 2);
            for (int i = 0; i < l; i++)
            {
                int a, b;
                byte c = r[index + i];
                a = c >> 4;
                b = c & 0x0F;

                sb.Append(string.Format("{0}{1}", a, b));
            }

            return sb.ToString();
        }
    }
}
