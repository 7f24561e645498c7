using System;
using System.Text;

namespace TerminalRecord
{
    /// <summary>
    /// The 256-byte request and reply record that the POS exchanges with every bridge. Each field
    /// has a fixed offset and width, ASCII text, blank padded; a NUL reads as a blank. The areas
    /// from acquirer reference data to Table VI stand at the same offsets in request and reply, so
    /// a reply's values can be handed back in a later request. The reply's code, message, auth
    /// number and response image reuse the request's card area.
    /// </summary>
    public partial class CTerminalRec
    {
        public const int RecordLength = 256;

        // Header
        public const int oTerminalNumber = 0, wTerminalNumber = 2;
        public const int oMessageType = 2, wMessageType = 2;
        public const int oMessageStatus = 4, wMessageStatus = 1;
        public const int oAuthorizationType = 5;
        public const int oCardUse = 6;
        // Shared by request and reply
        public const int oOrderNumber = 7, wOrderNumber = 10;
        public const int oAcqRefData = 17, wAcqRefData = 12;
        public const int oTxID = 29, wTxID = 12;
        public const int oTable14 = 41, wTable14 = 22;
        public const int oTableVI = 63, wTableVI = 10;
        // Request
        public const int oAccountNumber = 73, wAccountNumber = 19;
        public const int oExpirationDate = 92, wExpirationDate = 4;
        public const int oTrack2 = 96, wTrack2 = 37;
        public const int oCVV = 133, wCVV = 4;
        public const int oZipCode = 137, wZipCode = 10;
        public const int oAmount = 147, wAmount = 10;
        public const int oGratuityAmt = 157, wGratuityAmt = 8;
        public const int oMoneyBack = 165, wMoneyBack = 8;
        public const int oAuthorizationCode = 173, wAuthorizationCode = 6;
        public const int oFolioNo = 179, wFolioNo = 6;
        public const int oTransactionTime = 185, wTransactionTime = 6;
        public const int oTransactionDate = 191, wTransactionDate = 6;
        public const int oEBT_Type = 197;
        public const int oFoodStampVoucher = 198, wFoodStampVoucher = 15;
        public const int oPinPadBlock = 213, wPinPadBlock = 16;
        public const int oPinPadKsn = 229, wPinPadKsn = 16;
        public const int oKsnX = 245, wKsnX = 4;
        // Reply, over the request's card area
        public const int oRspAuthorizationCode = 96, wRspAuthorizationCode = 2;
        public const int oRspAuthorizationMessage = 98, wRspAuthorizationMessage = 48;
        public const int oRspAuthorizationNumber = 146, wRspAuthorizationNumber = 8;
        public const int oRspAuthResponseImage = 154, wRspAuthResponseImage = 16;

        // The offsets and widths above are public so that a request can be built with Put.
        private byte[] rec = new byte[RecordLength];

        public CTerminalRec()
        {
            for (int i = 0; i < RecordLength; i++)
                rec[i] = (byte)' ';
        }

        /// <summary>
        /// Takes a record of any length: a shorter one leaves the rest blank, bytes past 256 are
        /// dropped.
        /// </summary>
        public CTerminalRec(byte[] r) : this()
        {
            PutTerminalRecord(r);
        }

        public void PutTerminalRecord(byte[] r)
        {
            for (int i = 0; i < RecordLength; i++)
                rec[i] = i < r.Length ? r[i] : (byte)' ';
        }

        public byte[] GetTerminalRecord()
        {
            return (byte[])rec.Clone();
        }

        // The field as it stands, NULs read as blanks.
        protected string Field(int offset, int width)
        {
            return Encoding.ASCII.GetString(rec, offset, width).Replace('\0', ' ');
        }

        protected string Text(int offset, int width)
        {
            return Field(offset, width).Trim();
        }

        public void Put(int offset, int width, string s)
        {
            s = (s ?? "").PadRight(width, ' ');
            for (int i = 0; i < width; i++)
                rec[offset + i] = (byte)s[i];
        }

        private int Number(int offset, int width)
        {
            int n;
            return int.TryParse(Text(offset, width), out n) ? n : 0;
        }

        private void PutNumber(int offset, int width, int n)
        {
            Put(offset, width, n.ToString().PadLeft(width, '0'));
        }

        // An amount without its '$' signs; blank reads as 0.
        protected decimal Decimal(int offset, int width)
        {
            string s = Text(offset, width).Replace("$", "");
            return s.Length == 0 ? 0m : decimal.Parse(s);
        }

        private void Copy16(int offset, byte[] to)
        {
            Array.Copy(rec, offset, to, 0, 16);
        }

        // Header
        public int GetTerminalNumber() { return Number(oTerminalNumber, wTerminalNumber); }
        public void PutTerminalNumber(int n) { PutNumber(oTerminalNumber, wTerminalNumber, n); }
        public int GetMessageType() { return Number(oMessageType, wMessageType); }
        public void PutMessageType(int n) { PutNumber(oMessageType, wMessageType, n); }
        public void PutMessageStatus(int n) { PutNumber(oMessageStatus, wMessageStatus, n); }

        // Request
        public char Req_GetAuthorizationType() { return (char)rec[oAuthorizationType]; }
        public void Req_PutAuthorizationType(char c) { rec[oAuthorizationType] = (byte)c; }
        /// <summary>'S' means the card was swiped (track 2 sent); anything else means keyed.</summary>
        public bool Req_GetCardUse() { return rec[oCardUse] == (byte)'S'; }
        public string Req_GetAccountNumber() { return Text(oAccountNumber, wAccountNumber); }
        public string Req_GetExpirationDate() { return Text(oExpirationDate, wExpirationDate); }
        /// <summary>Track 2 without its start and end sentinels.</summary>
        public string Req_GetTrack2() { return Text(oTrack2, wTrack2).Trim(';', '?'); }
        public string Req_GetCVV() { return Field(oCVV, wCVV); }
        public string Req_GetZipCode() { return Field(oZipCode, wZipCode); }
        public string Req_GetAmount() { return Text(oAmount, wAmount); }
        public decimal Req_GetDecimalAmount() { return Decimal(oAmount, wAmount); }
        public decimal Req_GetDecimalGratuityAmt() { return Decimal(oGratuityAmt, wGratuityAmt); }
        public string Req_GetAuthorizationCode() { return Text(oAuthorizationCode, wAuthorizationCode); }
        public string Req_GetOrderNumber() { return Text(oOrderNumber, wOrderNumber); }
        public string Req_PPI_Order_Number() { return Text(oOrderNumber, wOrderNumber); }
        public string Req_GetFolioNo() { return Field(oFolioNo, wFolioNo); }
        public string Req_GetAcqRefData() { return Text(oAcqRefData, wAcqRefData); }
        public void Req_PutAcqRefData(string s) { Put(oAcqRefData, wAcqRefData, s); }
        public string Req_GetTransactionTime() { return Text(oTransactionTime, wTransactionTime); }
        public string Req_GetTransactionDate() { return Text(oTransactionDate, wTransactionDate); }
        public string Req_GetPinPadBlock() { return Field(oPinPadBlock, wPinPadBlock); }
        public void Req_GetPinPadBlock(byte[] to) { Copy16(oPinPadBlock, to); }
        public string Req_GetPinPadKsn() { return Field(oPinPadKsn, wPinPadKsn); }
        public void Req_GetPinPadKsn(byte[] to) { Copy16(oPinPadKsn, to); }
        public string Req_GetKsnX() { return Text(oKsnX, wKsnX); }
        public char Req_GetEBT_Type() { return (char)rec[oEBT_Type]; }
        public string Req_GetFoodStampVoucher() { return Text(oFoodStampVoucher, wFoodStampVoucher); }
        /// <summary>Table 14 as a reply stored it, "14" first.</summary>
        public string Req_GetTable14() { return Field(oTable14, wTable14); }
        public string Req_GetTableVI() { return Text(oTableVI, wTableVI); }
        public int Req_GetTxID() { return Number(oTxID, wTxID); }
        public void Req_PutTxID(int n) { Put(oTxID, wTxID, n.ToString()); }
        public string Req_GetTxIDc() { return Field(oTxID, wTxID); }

        // Reply
        public void Rsp_PutAuthorizationCode(string s) { Put(oRspAuthorizationCode, wRspAuthorizationCode, s); }
        public void Rsp_PutAuthorizationMessage(string s) { Put(oRspAuthorizationMessage, wRspAuthorizationMessage, s); }
        public void Rsp_PutAuthorizationNumber(string s) { Put(oRspAuthorizationNumber, wRspAuthorizationNumber, s); }
        public void Rsp_PutAuthResponseImage(string s) { Put(oRspAuthResponseImage, wRspAuthResponseImage, s); }
        public void Rsp_PutRetrievalRefNo(string s) { Put(oAcqRefData, wAcqRefData, s); }
        public void Rsp_PutTable14(string s) { Put(oTable14, wTable14, s); }
        public void Rsp_PutTableVI(string s) { Put(oTableVI, wTableVI, s); }
        public void Rsp_PutTxID(int n) { Put(oTxID, wTxID, n.ToString()); }
        public void Rsp_PutTxIDc(string s) { Put(oTxID, wTxID, s); }
        public void Rsp_PutOrderNum(string s) { Put(oOrderNumber, wOrderNumber, s); }
    }
}
