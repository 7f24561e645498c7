/*
 * Builds and parses binary ISO 8583 messages. The static constructor fills a static table that
 * gives each defined field its encoding, its fixed or maximum width and its length prefix.
 * AddField checks each value against that table and stores it normalised in sFields. FormatRecord
 * packs the message type, a bitmap and the set fields into uRecord, appending the flagged tables
 * to field 63, and UnFormatRecord reverses this, loading the tables it knows from field 63. The
 * message type must hold four digits before FormatRecord runs. GetCCType sorts account numbers by
 * their leading digits, and the logging methods write masked field values only while logging is
 * on.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using String_NS;
using log_NS;

namespace ISO8583_NS
{
    /// <summary>The ISO 8583 fields the requests and replies use.</summary>
    public enum FieldNumber
    {
        /// <summary>
        /// Each value is a field number with a Define entry and indexes sFields and the static
        /// format tables directly.
        /// </summary>
        fPrimaryAccountNumber = 2,
        fProcessingCode = 3,
        fAmountOfTransaction = 4,
        fSystemTrace = 11,
        fLocalTime = 12,
        fLocalDate = 13,
        fExpirationDate = 14,
        fMerchantCategoryCode = 18,
        fPOSEntryMode = 22,
        fNetworkInternationalID = 24,
        fPOSConditionCode = 25,
        fAcquirerReferenceData = 31,
        fTrack2Data = 35,
        fRetrievalRefNumber = 37,
        fAuthIdResponse = 38,
        fResponseCode = 39,
        fTerminalID = 41,
        fMerchantID = 42,
        fAdditionalData = 48,
        fEncryptedPINData = 52,
        fAdditionalAmounts = 54,
        fMerchantZip = 59,
        fAVS = 60,
        fPrivateTables = 63
    }

    /// <summary>
    /// One ISO 8583 message: message type (2 bytes BCD), primary bitmap (8 bytes), then each field
    /// present in field order. Numeric fields are packed BCD, LLVAR and LLLVAR lengths are BCD (1
    /// and 2 bytes), text fields ASCII, the PIN block binary. Field 63 carries the tables, each as
    /// a 2-byte BCD length, its 2-character id and its data.
    /// </summary>
    class ISO8583
    {
        // Field formats.
        const int N = 0, Z = 1, AN = 2, B = 3;
        /// <summary>
        /// Indexed by field number, so slots 0 and 1 stay unused. A width of 0 marks a field that
        /// has no definition. A lengthDigits of 0 means fixed width, 2 means a one-byte BCD length
        /// (LLVAR) and 3 means a two-byte one (LLLVAR), in which case width is the maximum.
        /// </summary>
        static readonly int[] format = new int[65];
        static readonly int[] width = new int[65];
        static readonly int[] lengthDigits = new int[65];

        static ISO8583()
        {
            // N is packed BCD digits, Z is BCD that may hold the track 2 separator, AN is one byte
            // per character and B is binary. Field 52 is fixed at 8 bytes, while field 63 is
            // variable and also carries the tables.
            Define(2, N, 19, 2);
            Define(3, N, 6, 0);
            Define(4, N, 12, 0);
            Define(11, N, 6, 0);
            Define(12, N, 6, 0);
            Define(13, N, 4, 0);
            Define(14, N, 4, 0);
            Define(18, N, 4, 0);
            Define(22, N, 3, 0);
            Define(24, N, 3, 0);
            Define(25, N, 2, 0);
            Define(31, AN, 99, 2);
            Define(35, Z, 37, 2);
            Define(37, AN, 12, 0);
            Define(38, AN, 6, 0);
            Define(39, AN, 2, 0);
            Define(41, AN, 8, 0);
            Define(42, AN, 15, 0);
            Define(48, AN, 999, 3);
            Define(52, B, 8, 0);
            Define(54, AN, 120, 3);
            Define(59, AN, 999, 3);
            Define(60, AN, 999, 3);
            Define(63, B, 999, 3);
        }

        static void Define(int nField, int nFormat, int nWidth, int nLengthDigits)
        {
            format[nField] = nFormat;
            width[nField] = nWidth;
            lengthDigits[nField] = nLengthDigits;
        }

        // Field numbers, by the names the requests use.
        public readonly int Primary_Account_Number = (int)FieldNumber.fPrimaryAccountNumber;
        public readonly int Processing_Code = (int)FieldNumber.fProcessingCode;
        public readonly int Amount_of_Transaction = (int)FieldNumber.fAmountOfTransaction;
        public readonly int System_Trace = (int)FieldNumber.fSystemTrace;
        public readonly int Expiration_Date = (int)FieldNumber.fExpirationDate;
        public readonly int Merchant_Category_Code = (int)FieldNumber.fMerchantCategoryCode;
        public readonly int POS_Entry_Mode_PIN_Capability = (int)FieldNumber.fPOSEntryMode;
        public readonly int Network_International_ID_NII = (int)FieldNumber.fNetworkInternationalID;
        public readonly int POS_Condition_Code = (int)FieldNumber.fPOSConditionCode;
        public readonly int Acquirer_Reference_Data = (int)FieldNumber.fAcquirerReferenceData;
        public readonly int Track_2_Data = (int)FieldNumber.fTrack2Data;
        public readonly int Retrieval_Reference_Number = (int)FieldNumber.fRetrievalRefNumber;
        public readonly int Authorization_Identification_Response = (int)FieldNumber.fAuthIdResponse;
        public readonly int Terminal_ID = (int)FieldNumber.fTerminalID;
        public readonly int Merchant_ID = (int)FieldNumber.fMerchantID;
        public readonly int Encrypted_PIN_Data = (int)FieldNumber.fEncryptedPINData;
        public readonly int Additional_Amounts = (int)FieldNumber.fAdditionalAmounts;
        public readonly int Merchant_ZIP_Postal_Code = (int)FieldNumber.fMerchantZip;
        public readonly int AVS = (int)FieldNumber.fAVS;

        /// <summary>The fields by number, as text; null where absent.</summary>
        public string[] sFields;
        public byte[] uRecord;
        public string sMessageTypeID;
        public string sCCtype;
        public string sOrderNumber;

        /// <summary>
        /// The flags choose which tables Tables appends to field 63. UnFormatTables sets only 14,
        /// 49, VI and 62R.
        /// </summary>
        public bool bTable14, bTable33, bTable49, bTable62S, bTable62R, bTable68, bTable69, bTableDS, bTableMC, bTableVI;
        public bool bCapture, bDebit;

        public Table14_NS.Table14 t14;
        public Table33_NS.Table33 t33;
        public Table49_NS.Table49 t49;
        public Table62S_NS.Table62S t62S;
        public Table62R_NS.Table62R t62R;
        public TableVI_NS.TableVI tVI;
        Table68_NS.Table68 t68;
        Table69_NS.Table69 t69;
        TableDS_NS.TableDS tDS;
        TableMC_NS.TableMC tMC;

        private HLog log = new HLog() { nameLog = "DrameMex" };
        private static bool bLogging;   // static: SetLogging applies to every message, as HLog.setLog does

        public ISO8583()
        {
            Initialize();
        }

        /// <summary>Starts a new message: no fields, no tables, every flag off.</summary>
        public void Initialize()
        {
            // Every field and table object is recreated here, so nothing from a previous message
            // remains. Initialize does not touch uRecord or bDebit.
            sFields = new string[65];
            sMessageTypeID = null;
            bTable14 = bTable33 = bTable49 = bTable62S = bTable62R = bTable68 = bTable69 = bTableDS = bTableMC = bTableVI = false;
            bCapture = false;
            t14 = new Table14_NS.Table14();
            t33 = new Table33_NS.Table33();
            t49 = new Table49_NS.Table49();
            t62S = new Table62S_NS.Table62S();
            t62R = new Table62R_NS.Table62R();
            tVI = new TableVI_NS.TableVI();
            t68 = new Table68_NS.Table68();
            t69 = new Table69_NS.Table69();
            tDS = new TableDS_NS.TableDS();
            tMC = new TableMC_NS.TableMC();
        }

        public void SetMessageTypeID(string sType)
        {
            sMessageTypeID = sType;
        }

        /// <summary>
        /// Sets a field, normalised to its form: an amount such as "12.50" or " 12.50" becomes 12
        /// digits of cents, other numbers are zero padded on the left, fixed text is blank padded.
        /// An empty value leaves the field out. A value the field can't take throws.
        /// </summary>
        public void AddField(int nField, string sValue)
        {
            // Field numbers without a Define entry are refused here, before any value handling.
            if (width[nField] == 0)
                throw new ArgumentException(string.Format("Field {0} is not defined", nField));
            string s = sValue ?? "";
            // A blank or null value clears the field, so FormatRecord leaves its bitmap bit unset.
            if (s.Trim().Length == 0)
            {
                sFields[nField] = null;
                return;
            }
            // Only digit fields and the hex PIN block are trimmed. AN text keeps its spaces.
            if (format[nField] == N || format[nField] == Z || (format[nField] == B && lengthDigits[nField] == 0))
                s = s.Trim();
            if (nField == (int)FieldNumber.fAmountOfTransaction)
            {
                // For example, "$12.50" parses as 12.50 and becomes "000000001250". A negative
                // amount such as "-5" gives "-000000000500", which fails the digit check below and
                // throws. Math.Round rounds halves to even, so 12.505 becomes 1250 cents.
                decimal d = decimal.Parse(s.Replace("$", ""), NumberStyles.Number, CultureInfo.InvariantCulture);
                s = Math.Round(d * 100).ToString("000000000000");
            }
            bool bFixed = lengthDigits[nField] == 0;
            // Z fields such as track 2 skip the digit test so that the separator can pass. A fixed
            // B field is measured in hex characters, which allows up to 16 for field 52.
            if ((format[nField] == N && !StringConvert.IsDigits(s)) || s.Length > (format[nField] == B && bFixed ? 2 * width[nField] : width[nField]))
                throw new Exception(string.Format("Invalid field {0}: {1}", nField, s));
            if (format[nField] == N && bFixed)
                s = s.PadLeft(width[nField], '0');
            if (format[nField] == AN && bFixed)
                s = s.PadRight(width[nField], ' ');
            // The result is discarded. The call only makes text that is not hex throw now rather
            // than in FormatRecord.
            if (format[nField] == B && bFixed)
                StringConvert.HexToBytes(s.PadLeft(2 * width[nField], '0'));
            sFields[nField] = s;
        }

        /// <summary>Builds uRecord from the message type, the fields and the flagged tables.</summary>
        public void FormatRecord()
        {
            MemoryStream ms = new MemoryStream();
            // StringToBCD of a four-digit type such as "0100" gives exactly the 2 bytes written.
            ms.Write(StringConvert.StringToBCD(sMessageTypeID), 0, 2);
            byte[] bitmap = new byte[8];
            string sTables = Tables();
            // Zeros hold the bitmap's place, because its bits are known only after the loop below.
            ms.Write(bitmap, 0, 8);
            for (int nField = 2; nField <= 64; nField++)
            {
                string s = sFields[nField];
                // Field 63 is its own text followed by the tables. With neither, the field is
                // skipped.
                if (nField == (int)FieldNumber.fPrivateTables && sTables.Length > 0)
                    s = (s ?? "") + sTables;
                if (s == null)
                    continue;
                // Field n sets bit 0x80 >> ((n-1) % 8) of byte (n-1)/8. For example, field 2 sets
                // 0x40 in byte 0 and field 63 sets 0x02 in byte 7. Field 1 is never set, since the
                // loop starts at 2.
                bitmap[(nField - 1) / 8] |= (byte)(0x80 >> ((nField - 1) % 8));
                byte[] data;
                switch (format[nField])
                {
                    case N:
                    case Z:
                        data = StringConvert.StringToBCD(s);
                        break;
                    case B:
                        data = lengthDigits[nField] == 0 ? StringConvert.HexToBytes(s.PadLeft(2 * width[nField], '0')) : StringConvert.Latin1(s);
                        break;
                    default:
                        data = StringConvert.Latin1(s);
                        break;
                }
                if (lengthDigits[nField] > 0)
                {
                    // For N and Z the length counts digits, so a 15-digit account number writes
                    // 0x15 and then 8 BCD bytes with a leading zero nibble. For B it counts bytes.
                    int n = format[nField] == B ? data.Length : s.Length;
                    // Two length digits give one BCD byte. Three are padded to four digits and
                    // give two bytes, so 120 becomes 0x01 0x20.
                    byte[] len = StringConvert.StringToBCD(n.ToString().PadLeft(lengthDigits[nField] == 2 ? 2 : 4, '0'));
                    ms.Write(len, 0, len.Length);
                }
                ms.Write(data, 0, data.Length);
            }
            uRecord = ms.ToArray();
            // Copies the finished bitmap over the placeholder, just after the two message type
            // bytes.
            Array.Copy(bitmap, 0, uRecord, 2, 8);
        }

        // Field 63's tables, each with its length.
        private string Tables()
        {
            // The tables are appended in this fixed order. Table 62R is never sent, only read from
            // replies.
            StringBuilder sb = new StringBuilder();
            int n;
            if (bTable14) Table(sb, t14.GetTable14(out n));
            if (bTable33) Table(sb, t33.GetTable33(out n));
            if (bTable49) Table(sb, t49.GetTable49(out n));
            if (bTable62S) Table(sb, t62S.GetTable62S(out n));
            if (bTable68) Table(sb, t68.GetTable68(out n));
            if (bTable69) Table(sb, t69.GetTable69(out n));
            if (bTableDS) Table(sb, tDS.GetTableDS(out n));
            if (bTableMC) Table(sb, tMC.GetTableMC(out n));
            if (bTableVI) Table(sb, tVI.GetTableVI(bCapture, out n));
            return sb.ToString();
        }

        /// <summary>One table of field 63: its 2-byte BCD length, then the id and data given.</summary>
        public static void Table(StringBuilder sb, string sTable)
        {
            // The length covers the two-character id plus the data. For example, table 14 is 46
            // characters and gives bytes 0x00 0x46. Latin1 turns those bytes into characters that
            // FormatRecord's Latin1 turns back unchanged.
            byte[] length = StringConvert.StringToBCD(sTable.Length.ToString("0000"));
            sb.Append(StringConvert.Latin1(length, 0, 2));
            sb.Append(sTable);
        }

        /// <summary>
        /// Reads uRecord back into the message type and sFields, and loads the tables 14, 49, VI
        /// and (in a reply) 62R that field 63 carries, setting their flags. With no record at all it
        /// leaves everything empty.
        /// </summary>
        public void UnFormatRecord()
        {
            bool bKeepDebit = bDebit;
            byte[] r = uRecord;
            Initialize();
            bDebit = bKeepDebit;
            uRecord = r;
            // A record shorter than the type and bitmap leaves the message empty, with no
            // exception.
            if (r == null || r.Length < 10)
                return;
            sMessageTypeID = StringConvert.BCDToString(r, 0, 4);
            int nPos = 10;
            for (int nField = 2; nField <= 64; nField++)
            {
                // Reads the same bit that FormatRecord sets for this field.
                if ((r[2 + (nField - 1) / 8] & (0x80 >> ((nField - 1) % 8))) == 0)
                    continue;
                // A field this class cannot size stops the parse, because the offsets of later
                // fields would be unknown.
                if (width[nField] == 0)
                    throw new Exception(string.Format("Unknown field {0} in message", nField));
                int n = width[nField];
                if (lengthDigits[nField] > 0)
                {
                    int nLen = lengthDigits[nField] == 2 ? 1 : 2;
                    // The BCD length is read as 2 or 4 digits from 1 or 2 bytes, and nPos then
                    // moves past it to the data.
                    n = int.Parse(StringConvert.BCDToString(r, nPos, 2 * nLen));
                    nPos += nLen;
                }
                switch (format[nField])
                {
                    case N:
                    case Z:
                        sFields[nField] = StringConvert.BCDToString(r, nPos, n);
                        // n counts digits here, so an odd n takes one byte more than n/2, and
                        // BCDToString drops the leading pad nibble.
                        nPos += (n + 1) / 2;
                        break;
                    case B:
                        // The fixed PIN block comes back as 16 hex characters. Field 63 comes back
                        // as Latin1 text, so its bytes can be formatted again unchanged.
                        sFields[nField] = lengthDigits[nField] == 0 ? StringConvert.BytesToHex(r, nPos, n) : StringConvert.Latin1(r, nPos, n);
                        if (nField == (int)FieldNumber.fPrivateTables)
                            UnFormatTables(r, nPos, n);
                        nPos += n;
                        break;
                    default:
                        sFields[nField] = StringConvert.Latin1(r, nPos, n);
                        nPos += n;
                        break;
                }
            }
        }

        private void UnFormatTables(byte[] r, int nPos, int nLength)
        {
            int nEnd = nPos + nLength;
            // The third digit of the type marks a reply, as in "0110".
            bool bReply = sMessageTypeID.Length == 4 && sMessageTypeID[2] == '1';
            // Needs at least a length and an id. Ids not listed below are skipped by their length.
            while (nPos + 4 <= nEnd)
            {
                int n = int.Parse(StringConvert.BCDToString(r, nPos, 4));
                string sId = StringConvert.Latin1(r, nPos + 2, 2);
                // n includes the 2-character id, so the data is n-2 long. The next table starts
                // 2+n bytes on; for table 14 that is 48.
                string sData = StringConvert.Latin1(r, nPos + 4, n - 2);
                switch (sId)
                {
                    case "14":
                        t14.SetTable14(sData);
                        bTable14 = true;
                        break;
                    case "49":
                        t49.SetTable49(sData);
                        bTable49 = true;
                        break;
                    case "VI":
                        tVI.SetTableVI(sData);
                        bTableVI = true;
                        break;
                    case "62":
                        if (bReply)
                        {
                            // Table 62 is parsed as bytes and only in replies. In a request it is
                            // skipped.
                            t62R.SetTable62R(r, nPos + 4, n - 2);
                            bTable62R = true;
                        }
                        break;
                }
                nPos += 2 + n;
            }
        }

        /// <summary>
        /// The card type from an account number or a track 2: VI, MC, DS, AX, DN or JC, else "".
        /// </summary>
        public string GetCCType(string sAccount)
        {
            string s = PrimaryAcctFromTrack2(sAccount ?? "");
            // Prefixes that are not digits count as 0, so they match no range below.
            int n2 = s.Length >= 2 && StringConvert.IsDigits(s.Substring(0, 2)) ? int.Parse(s.Substring(0, 2)) : 0;
            int n4 = s.Length >= 4 && StringConvert.IsDigits(s.Substring(0, 4)) ? int.Parse(s.Substring(0, 4)) : 0;
            // The order of these tests decides overlaps. For example, "6011..." gives n4 6011 and
            // so DS, while "3530..." gives n2 35, which matches nothing, and then n4 3530, which
            // falls in the JC range.
            if (s.StartsWith("4"))
                return "VI";
            if ((n2 >= 51 && n2 <= 55) || (n4 >= 2221 && n4 <= 2720))
                return "MC";
            if (n2 == 34 || n2 == 37)
                return "AX";
            if (n4 == 6011 || n2 == 65 || (n4 >= 6440 && n4 <= 6499) || (n4 >= 6220 && n4 <= 6229))
                return "DS";
            if (n2 == 36 || n2 == 38 || (n4 >= 3000 && n4 <= 3059))
                return "DN";
            if (n4 >= 3528 && n4 <= 3589)
                return "JC";
            return "";
        }

        /// <summary>The account number of a track 2: what stands before its separator.</summary>
        public string PrimaryAcctFromTrack2(string sTrack2)
        {
            string s = sTrack2.Trim().Trim(';', '?');
            // The account number ends at '=' or 'D', as in "4111111111111111=2512...". Text
            // without a separator is returned whole.
            int n = s.IndexOfAny(new char[] { '=', 'D' });
            return n < 0 ? s : s.Substring(0, n);
        }

        public void SetLogging(bool b)
        {
            bLogging = b;
        }

        /// <summary>Logs the message's fields, the account number, track and PIN masked.</summary>
        public void LogTransactions(string sTitle)
        {
            if (!bLogging)
                return;
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0} {1} {2} order {3}", sTitle, sMessageTypeID, sCCtype, sOrderNumber);
            for (int nField = 2; nField <= 64; nField++)
            {
                string s = sFields[nField];
                if (s == null)
                    continue;
                if (nField == (int)FieldNumber.fPrimaryAccountNumber || nField == (int)FieldNumber.fTrack2Data)
                    s = s.Length > 4 ? new string('*', s.Length - 4) + s.Substring(s.Length - 4) : s;
                if (nField == (int)FieldNumber.fEncryptedPINData)
                    s = new string('*', s.Length);
                // Field 63 is written as hex because its table lengths are binary bytes.
                sb.AppendFormat("\n  {0,3}: {1}", nField, nField == (int)FieldNumber.fPrivateTables ? StringConvert.BytesToHex(StringConvert.Latin1(s), 0, s.Length) : s);
            }
            log.Append(sb.ToString());
        }

        public void LogError(string sError)
        {
            if (bLogging)
                log.Append("Error: " + sError);
        }

        /// <summary>
        /// Logs the record's length and, as hex, its message type and bitmap (at most nMax bytes);
        /// the fields stay out of the log.
        /// </summary>
        public void DumpRecord(int nMax)
        {
            if (!bLogging || uRecord == null)
                return;
            int n = Math.Min(nMax, uRecord.Length);
            // Logs at most the first 10 bytes whatever nMax is, so field data never appears.
            log.Append(string.Format("Record {0} bytes: {1}", uRecord.Length, StringConvert.BytesToHex(uRecord, 0, Math.Min(n, 10))));
        }
    }
}
