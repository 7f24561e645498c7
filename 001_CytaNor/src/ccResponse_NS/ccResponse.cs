/*
 * Holds the parsed reply to one payment request and turns it into the fields of a terminal reply
 * record. Main stores the raw reply bytes with SetResponseRec, saves them with SaveResponse, then
 * calls PostResults. PostResults has the ISO8583 instance parse the bytes, then writes into the
 * record an approval or error code, a message chosen by response code, the authorization and
 * retrieval numbers, and any tables the reply carries. RestoreResponse reads the saved bytes back,
 * and Clear resets the string properties to null.
 */
using System;
using System.IO;
using ISO8583_NS;
using TerminalRecord;
using Table14_NS;
using TableVI_NS;
using Table62R_NS;
using String_NS;
using log_NS;

namespace ccResponse_NS
{
    internal class ccResponse
    {
        /// <summary>
        /// Static and assigned only in Clear, so Clear must have run before SaveResponse or
        /// RestoreResponse can log an IO error.
        /// </summary>
        private static HLog log;

        private char    m_cReqType;
        public	char	cReqType
        {
            get { return m_cReqType; }
            set { m_cReqType = value; }
        }

        private string  m_sResponseOrigin;
        public	string	sResponseOrigin
        {
            get { return m_sResponseOrigin; }
            set { m_sResponseOrigin = value; }
        }

        private string  m_sDSIXReturnCode;
        public	string	sDSIXReturnCode
        {
            get { return m_sDSIXReturnCode; }
            set { m_sDSIXReturnCode = value; }
        }

        private string  m_sCmdStatus;
        public	string	sCmdStatus
        {
            get { return m_sCmdStatus; }
            set { m_sCmdStatus = value; }
        }

        private string  m_sUserTraceData;
        public	string	sUserTraceData
        {
            get { return m_sUserTraceData; }
            set { m_sUserTraceData = value; }
        }

        private string  m_sMerchantID;
        public	string	sMerchantID
        {
            get { return m_sMerchantID; }
            set { m_sMerchantID = value; }
        }
        
        private string  m_sTerminalID;
        public	string	sTerminalID
        {
            get { return m_sTerminalID; }
            set { m_sTerminalID = value; }
        }
        
        private string  m_sAcctNo;
        public	string	sAcctNo
        {
            get { return m_sAcctNo; }
            set { m_sAcctNo = value; }
        }
        
        private string  m_sExpDate;
        public	string	sExpDate
        {
            get { return m_sExpDate; }
            set { m_sExpDate = value; }
        }
        
        private string  m_sTranCode;
        public	string	sTranCode
        {
            get { return m_sTranCode; }
            set { m_sTranCode = value; }
        }
        
        private string  m_sRefNo;
        public	string	sRefNo
        {
            get { return m_sRefNo; }
            set { m_sRefNo = value; }
        }
        
        private string  m_sInvoiceNo;
        public	string	sInvoiceNo
        {
            get { return m_sInvoiceNo; }
            set { m_sInvoiceNo = value; }
        }
        
        private string  m_sOperatorID;
        public	string	sOperatorID
        {
            get { return m_sOperatorID; }
            set { m_sOperatorID = value; }
        }
        
        private string  m_sPurchase;
        public	string	sPurchase
        {
            get { return m_sPurchase; }
            set { m_sPurchase = value; }
        }	

        private string  m_sAuthorize;
        public	string	sAuthorize
        {
            get { return m_sAuthorize; }
            set { m_sAuthorize = value; }
        }	
        
        private string  m_sResponseText;
        public	string	sResponseText
        {
            get { return m_sResponseText; }
            set { m_sResponseText = value; }
        }	

        private string  m_sAuthCode;
        public	string	sAuthCode
        {
            get { return m_sAuthCode; }
            set { m_sAuthCode = value; }
        }
        
        private string  m_sAcqRefData;
        public	string	sAcqRefData
        {
            get { return m_sAcqRefData; }
            set { m_sAcqRefData = value; }
        }
        
        private string  m_sProcessData;
        public	string	sProcessData
        {
            get	{ return m_sProcessData;			}
            set	{ m_sProcessData = value;			}
        }

        private string  m_sXMLResponse;
        public	string	sXMLResponse
        {
            get { return m_sXMLResponse; }
            set { m_sXMLResponse = value; }
        }

        public void Clear()
        {
            log = new HLog();
            log.nameLog = "DrameMex";
	        m_sResponseOrigin	= m_sDSIXReturnCode	= m_sCmdStatus		= m_sUserTraceData	= m_sMerchantID =
            m_sTerminalID = m_sAcctNo = m_sExpDate  = m_sTranCode		= m_sInvoiceNo		= m_sOperatorID		=
		    m_sPurchase	= m_sAuthorize			= m_sResponseText	= m_sAuthCode		= m_sRefNo		=
		    m_sAcqRefData	= m_sProcessData		= m_sXMLResponse	= null;
        }

        public void SetResponseRec(byte[] br)
        {
            // Only stores the bytes; parsing happens later in PostResults through
            // iso.UnFormatRecord, so this call must come first.
            iso.uRecord = br;
        }

        public bool PostResults(CTerminalRec tr)
        {
	        string sText;

            // Parses iso.uRecord into iso.sFields and the table flags read below, and everything
            // after this depends on it.
            iso.UnFormatRecord();
            iso.sCCtype = iso.GetCCType(tr.Req_GetAccountNumber());
            iso.sOrderNumber = tr.Req_GetOrderNumber();
            // When the reply carries the balance table, its totals are written to a BA file named
            // after the two-digit terminal number.
            if (iso.bTable62R)
            {
                string terminalNumber = tr.GetTerminalNumber().ToString().PadLeft(2, '0');
                string retrievalRefNumber = iso.sFields[(int)FieldNumber.fRetrievalRefNumber];
                iso.t62R.PostTotals(terminalNumber, retrievalRefNumber);
            }
            iso.LogTransactions("Response:");
            // The authorization number is four spaces unless the reply's auth id is longer than
            // two characters. For example, "AB1234" is used as is, while "AB" is replaced by
            // spaces.
            sText = "    ";
            if ((iso.sFields[(int)FieldNumber.fAuthIdResponse] != null) && (iso.sFields[(int)FieldNumber.fAuthIdResponse].Length > 2))
            {
                sText = iso.sFields[(int)FieldNumber.fAuthIdResponse];
            }
            // If the response code field is missing, no authorization code or message is written,
            // so tr keeps whatever it held before.
            if (iso.sFields[(int)FieldNumber.fResponseCode] != null)
            {
                // Codes 00 and 76 both count as approval and give code AP with message Approved.
                if ((iso.sFields[(int)FieldNumber.fResponseCode] == "00") || (iso.sFields[(int)FieldNumber.fResponseCode] == "76"))
                {
                    tr.Rsp_PutAuthorizationCode("AP");
                    tr.Rsp_PutAuthorizationMessage("Approved");
                    tr.Rsp_PutAuthorizationNumber(sText);
                }
                else
                {
                    // Every other code gives ER plus a short message from the table below, and an
                    // unlisted code gives "???". For example, code 51 writes ER and Decline.
                    tr.Rsp_PutAuthorizationCode("ER");
                    tr.Rsp_PutAuthorizationNumber(sText);
                    switch (iso.sFields[(int)FieldNumber.fResponseCode])
                    {
                        case "01":
                            tr.Rsp_PutAuthorizationMessage("Referral");
                            break;
                        case "03":
                        case "05":
                            tr.Rsp_PutAuthorizationMessage("Decline");
                            break;
                        case "10":
                            tr.Rsp_PutAuthorizationMessage("Apprv Lesser Amt");
                            break;
                        case "12":
                            tr.Rsp_PutAuthorizationMessage("Invalid Transaction");
                            break;
                        case "13":
                            tr.Rsp_PutAuthorizationMessage("Invalid Amount");
                            break;
                        case "14":
                            tr.Rsp_PutAuthorizationMessage("Invalid Account Num");
                            break;
                        case "17":
                            tr.Rsp_PutAuthorizationMessage("Invalid Account Num");
                            break;
                        case "25":
                            tr.Rsp_PutAuthorizationMessage("Terminal Not Found");
                            break;
                        case "28":
                            tr.Rsp_PutAuthorizationMessage("Please Retry");
                            break;
                        case "51":
                            tr.Rsp_PutAuthorizationMessage("Decline");
                            break;
                        case "54":
                            tr.Rsp_PutAuthorizationMessage("Expired Card");
                            break;
                        case "55":
                            tr.Rsp_PutAuthorizationMessage("Incorrect PIN");
                            break;
                        case "57":
                            tr.Rsp_PutAuthorizationMessage("Tran Not Allowed");
                            break;
                        case "60":
                            tr.Rsp_PutAuthorizationMessage("HOLD--Call Ctr");
                            break;
                        case "61":
                            tr.Rsp_PutAuthorizationMessage("Amt Exceeds Limit");
                            break;
                        case "63":
                            tr.Rsp_PutAuthorizationMessage("Do Not Try Again");
                            break;
                        case "69":
                            tr.Rsp_PutAuthorizationMessage("Host Key Error");
                            break;
                        case "75":
                            tr.Rsp_PutAuthorizationMessage("PIN Retry Exceeded");
                            break;
                        case "76":
                            tr.Rsp_PutAuthorizationMessage("Void Accepted");
                            break;
                        case "85":
                            tr.Rsp_PutAuthorizationMessage("AVS Accepted");
                            break;
                        case "89":
                            tr.Rsp_PutAuthorizationMessage("Invalid Term ID");
                            break;
                        case "91":
                            tr.Rsp_PutAuthorizationMessage("Please Retry");
                            break;
                        case "94":
                            tr.Rsp_PutAuthorizationMessage("Duplicate Tran");
                            break;
                        case "C2":
                            tr.Rsp_PutAuthorizationMessage("CVV2 Declined");
                            break;
                        case "CE":
                            tr.Rsp_PutAuthorizationMessage("System Problem");
                            break;
                        // Debit Error Codes
                        case "N3":
                            tr.Rsp_PutAuthorizationMessage("Declined");
                            break;
                        case "NG":
                            tr.Rsp_PutAuthorizationMessage("Rev Rejected");
                            break;
                        case "NH":
                            tr.Rsp_PutAuthorizationMessage("Enter lesser amount");
                            break;
                        case "NI":
                            tr.Rsp_PutAuthorizationMessage("Pin Xlate Error");
                            break;
                        case "NK":
                            tr.Rsp_PutAuthorizationMessage("Crypto Box Unav");
                            break;
                        case "NL":
                            tr.Rsp_PutAuthorizationMessage("System Problem");
                            break;
                        case "NM":
                            tr.Rsp_PutAuthorizationMessage("Issuer Unavailable");
                            break;
                        case "NP":
                            tr.Rsp_PutAuthorizationMessage("DBTSW Inv MerID");
                            break;
                        case "NQ":
                            tr.Rsp_PutAuthorizationMessage("Tran CT Excd Lmt");
                            break;
                        case "NR":
                            tr.Rsp_PutAuthorizationMessage("Resub Excds Lmt");
                            break;
                        case "NS":
                            tr.Rsp_PutAuthorizationMessage("Dbtsw PIN XL");
                            break;
                        case "NU":
                            tr.Rsp_PutAuthorizationMessage("Decline");
                            break;
                        case "RW":
                            tr.Rsp_PutAuthorizationMessage("Exceeded Reverse Time");
                            break;
                        default:
                            tr.Rsp_PutAuthorizationMessage("???");
                            break;
                    }
                }
            }
            // The retrieval reference is copied only when the reply contains one.
            if (iso.sFields[(int)FieldNumber.fRetrievalRefNumber] != null)
            {
                tr.Rsp_PutRetrievalRefNo(iso.sFields[(int)FieldNumber.fRetrievalRefNumber]);
            }

            int nChar;
            if (iso.bTable14)
            {
                tr.Rsp_PutTable14(iso.t14.GetTable14(out nChar));
            }
            if (iso.bTableVI)
            {
                // The first two characters of the TableVI text are dropped before it is stored in
                // the record.
                tr.Rsp_PutTableVI(iso.tVI.GetTableVI(false, out nChar).Substring(2));
            }

            // Always returns true; the outcome shows only through the fields written to tr.
            return true;
        }

        public void SaveResponse()
        {
            // Overwrites the reply file at a fixed path on every call with the full raw reply, so
            // RestoreResponse can only read back the latest one.
            using (BinaryWriter tBinWriter = new BinaryWriter(File.Open(@"C:\POS\uresp.dat", FileMode.Create)))
            {
                try
                {
                    tBinWriter.Write(iso.uRecord, 0, iso.uRecord.Length);
                }
                catch (IOException e)
                {
                    log.Append(string.Format("IO Error(SaveResponse): {0}", e));
                }
                finally
                {
                    tBinWriter.Close();
                }
            }
        }

        /// <summary>
        /// Reads the saved reply file back into iso.uRecord, whatever its length.
        /// </summary>
        public void RestoreResponse()
        {
            using (BinaryReader tBinReader = new BinaryReader(File.Open(@"C:\POS\uresp.dat", FileMode.Open)))
            {
                try
                {
                    // The whole file is read in one call, with its length cast to int.
                    iso.uRecord = tBinReader.ReadBytes((int)tBinReader.BaseStream.Length);
                }
                catch (IOException e)
                {
                    log.Append(string.Format("IO Error (RestoreResponse): {0}", e));
                }
                finally
                {
                    tBinReader.Close();
                }
            }
        }


        /// <summary>
        /// ISO parsing class
        /// </summary>
        public ISO8583 iso = new ISO8583();

    }
}
