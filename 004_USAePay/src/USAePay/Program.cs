/*
 * Runs one card transaction per process for a point-of-sale terminal. It loads gateway settings
 * from the registry, reads a fixed-length binary request record from the input file, maps its
 * authorization type to one gateway call, and writes a reply record to the output file. The -b and
 * -s switches instead close or summarize the current batch and write the result to a text log,
 * with no reply record. The proc methods share the static settings and logger. Each fills the
 * USAePay object from the request, calls the gateway, and copies result fields into the reply
 * record, which Main then stamps and writes.
 */
using System;
using System.Linq;
using System.IO;
using USAePayAPI;
using RegRead;

namespace USAePay
{
    class Program
    {
        /// <summary>
        /// These are set only when the first two arguments name files. In batch mode they stay null
        /// and are never read.
        /// </summary>
        private static string sInputFile;
        private static string sOutputFile;
        private static HLog log;
        /// <summary>
        /// Copied from the registry at the start of Main, before any proc method runs. Each proc
        /// method then puts the source key and PIN onto the gateway object.
        /// </summary>
        private static string sURL;
        private static string sSourceKey;
        private static string sPIN;
        private static bool bLog;

        static void Main(string[] args)
        {
            log = new HLog();
            bool batch = false;
            bool debug = false;
            char batch_type = '\0';
            // In batch mode this zero-filled buffer is never replaced, so req is built from it.
            // The batch methods do not read req.
            byte[] input_rec = new byte[TerminalRecord.CTerminalRec.RecordLength];

            RegRead.CRegRead reg = new RegRead.CRegRead();
            reg.RegRead();
            sURL = reg.GetGatewayURL();
            sSourceKey = reg.GetSourceKey();
            sPIN = reg.GetPIN();
            bLog = reg.GetLog();
            // From here on, logging follows the registry flag.
            log.setLog(bLog);

            // One gateway object serves the whole run. The chosen proc method adds credentials and
            // transaction fields to it before calling the API.
            USAePayAPI.USAePay usaepay = new USAePayAPI.USAePay();
            usaepay.GatewayURL = sURL;

            // Accepted forms are "input output [-s|-debug]", "-b" for close batch and "-s" for
            // batch summary. A first argument starting with '-' is not taken as a file pair.
            if (args.Length >= 2 && !args[0].StartsWith("-"))
            {
                sInputFile = args[0];
                sOutputFile = args[1];
            }
            else if (args.Length == 1 && args[0] == "-b")
            {
                // -b and -s are recognised here only as the sole argument.
                batch = true;
                batch_type = 'b';
            }
            else if (args.Length == 1 && args[0] == "-s")
            {
                batch = true;
                batch_type = 's';
            }
            // A third argument is checked whatever the first two were. "in out -s" runs a batch
            // summary and skips the files entirely, while "-debug" only makes the error path wait
            // for a key press.
            if (args.Length > 2)
            {
                if (args[2] == "-s")
                {
                    batch = true;
                    batch_type = 's';
                }
                else if (args[2] == "-debug")
                {
                    debug = true;
                }
            }

            // With no recognised arguments, sInputFile is null and File.Exists(null) is false, so
            // the run ends here after logging.
            if (!batch)
            {
                if ((input_rec = Req_GetTerminalRecord()) == null)
                {
                    log.Append("No Input File");
                    return;
                }
            }

            TerminalRecord.CTerminalRec req = new TerminalRecord.CTerminalRec(input_rec);
            // rsp starts as a new record, and each proc method fills only the reply fields it
            // sets.
            TerminalRecord.CTerminalRec rsp = new TerminalRecord.CTerminalRec();

            char cAuthType;
            try
            {
                if (!batch)
                {
                    cAuthType = req.Req_GetAuthorizationType();
                }
                else
                {
                    cAuthType = batch_type;
                }

                // Types with no proc call ('Q', 'T', 'U') and any letter not listed leave rsp
                // unfilled, yet they still get a reply written below.
                switch (cAuthType)
                {
                    // An unset type byte is handled as a plain authorization, the same as ' ' and
                    // 'C'.
                    case '\0':  //null
                    case ' ':  // AUTH
                    case 'C':  // Complete AVS
                        procAuthOnly(usaepay, req, rsp);
                        break;

                    case 'P': // POST_AUTH
                        log.Append("POST_AUTH");
                        procPostAuth(usaepay, req, rsp);
                        break;

                    case 'Q': // FORCE_SALE
                        log.Append("FORCE_SALE");
                        break;

                    case 'R': // CREDIT
                        log.Append("CREDIT");
                        procCredit(usaepay, req, rsp);
                        break;

                    case 'S': // SALE
                        procSale(usaepay, req, rsp);
                        break;

                    case 'T': // RETURN
                        break;

                    case 'U': // UPDATE_TRANSACTION
                        break;

                    case 'F': // CAPTURE
                        log.Append("CAPTURE");
                        procCapture(usaepay, req, rsp);
                        break;

                    case 'V': // VOID
                        log.Append("VOID");
                        procVoid(usaepay, req, rsp);
                        break;

                    case 'b':  // CLOSE_BATCH
                        log.Append("CLOSE_BATCH");
                        procCloseBatch(usaepay, req, rsp);
                        break;

                    case 'r':  // CREDIT_VOID
                        log.Append("CREDIT_VOID");
                        procCreditVoid(usaepay, req, rsp);
                        break;

                    case 's':  // BATCH_SUMMARY
                        log.Append("BATCH_SUMMARY");
                        procBatchSummary(usaepay, req, rsp);
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception from reading the record fields, parsing the amount or the gateway
                // call ends the run here, before the reply is written, so the output file is not
                // created or updated. With -debug the console then waits for a key so the echoed
                // log can be read.
                log.Append("There was a problem setting credit card request data:");
                log.Append(e.Message);
                log.Append(e.StackTrace);
                if (debug)
                    Console.ReadKey();
                return;
            }

            // Batch runs have already written their text file and have no output file to reply to.
            switch (cAuthType)
            {
                case 'b':
                case 's':
                    break;

                default:
                    // send reply back through terminal record
                    rsp.PutTerminalNumber(req.GetTerminalNumber());
                    // The reply keeps the request's terminal number and raises the message type by
                    // 10, so a request type of 5 comes back as 15.
                    rsp.PutMessageType(req.GetMessageType() + 10);
                    rsp.PutMessageStatus(2);
                    Rsp_PutTerminalRecord(rsp.GetTerminalRecord());
                    break;
            }
        }

        // API's expiration format is YYMM.  The terminal record is in MMYY.
        private static string GetExpirationDate(TerminalRecord.CTerminalRec tr)
        {
            // For a record value of "1225" the year is "25" and the month "12", giving "2512". A
            // value shorter than four characters throws here, and the run ends in Main's catch.
            string sYear = tr.Req_GetExpirationDate().Substring(2, 2);
            string sMonth = tr.Req_GetExpirationDate().Substring(0, 2);

            return sYear + sMonth;
        }

        // Hides sensitive card data for logging, leaving only the given number of trailing characters.
        private static string MaskSensitive(string s, int visible)
        {
            // Null or empty input is returned unchanged. For "12345678" with 4 visible the result
            // is "****5678". With 0 visible, or when the string is no longer than visible, every
            // character is starred.
            if (string.IsNullOrEmpty(s))
                return s;
            if (visible < 0)
                visible = 0;
            if (s.Length <= visible)
                return new string('*', s.Length);
            return new string('*', s.Length - visible) + s.Substring(s.Length - visible);
        }

        /// <summary>
        /// Authorizes the amount without capturing it. The gateway's reference number is stored in
        /// the reply's acq ref data, which procCapture and procVoid later read back from a request
        /// as the transaction to act on.
        /// </summary>
        private static bool procAuthOnly(USAePayAPI.USAePay usaepay, TerminalRecord.CTerminalRec tr, TerminalRecord.CTerminalRec trr)
        {
            log.Append("AUTH");
            usaepay.SourceKey = sSourceKey;
            usaepay.Pin = sPIN;

            usaepay.OrderID = tr.Req_GetOrderNumber();

            string sAmount = tr.Req_GetAmount();
            // Trim removes dollar signs only at the ends, so "$12.50" becomes "12.50" and parses
            // as 12.50. Parsing uses the current culture, and text it cannot read throws
            // FormatException, which ends the run in Main's catch with no reply written.
            sAmount = sAmount.Trim(new Char[] { '$' });
            usaepay.Amount = decimal.Parse(sAmount);

            usaepay.Description = "AuthOnly transaction";

            // Card use false means keyed entry: account number, expiry, ZIP and CVV are sent. A
            // swipe sends only track 2. The log shows only the last four card digits and stars the
            // CVV and track data.
            if (tr.Req_GetCardUse() == false)  // Manual Check
                {
                usaepay.CardNumber = tr.Req_GetAccountNumber();
                usaepay.CardExp = GetExpirationDate(tr);
                usaepay.AvsZip = tr.Req_GetZipCode();
                usaepay.Cvv2 = tr.Req_GetCVV();

                log.Append("Manual...Card Number = " + MaskSensitive(usaepay.CardNumber, 4));
                log.Append("Exp Date = " + usaepay.CardExp);
                log.Append("AvsZip = " + usaepay.AvsZip);
                log.Append("CVV = " + MaskSensitive(usaepay.Cvv2, 0));
            }
            else  // Card Swipe
            {
                usaepay.MagStripe = tr.Req_GetTrack2();
                log.Append("Card Swipe... Track 2 = " + MaskSensitive(usaepay.MagStripe, 0));

            }

            log.Append("$ Amount = " + usaepay.Amount);

            // All result properties read below come from this call.
            usaepay.AuthOnly();

            trr.Rsp_PutAuthorizationCode(usaepay.ResultCode);
            trr.Rsp_PutAuthorizationMessage(usaepay.ErrorMesg);
            trr.Rsp_PutAuthorizationNumber(usaepay.AuthCode);
            trr.Req_PutAcqRefData(usaepay.ResultRefNum);

            log.Append("ResultCode = " + usaepay.ResultCode);
            log.Append("Result = " + usaepay.Result);
            log.Append("Error Msg = " + usaepay.ErrorMesg);
            log.Append("Auth Number" + usaepay.AuthCode);
            log.Append("RefNum = " + usaepay.ResultRefNum); // same as acq ref data
            log.Append("AVS Result = " + usaepay.AvsResult);
            log.Append("AVS Result code = " + usaepay.AvsResultCode);
            log.Append("CVV Result = " + usaepay.Cvv2Result);
            log.Append("CVV Result code = " + usaepay.Cvv2ResultCode);

            return true;
        }

        /// <summary>
        /// Follows procAuthOnly but also sends the request's authorization code as the original
        /// code for PostAuth.
        /// </summary>
        private static bool procPostAuth(USAePayAPI.USAePay usaepay, TerminalRecord.CTerminalRec tr, TerminalRecord.CTerminalRec trr)
        {
            log.Append("POST_AUTH");
            usaepay.SourceKey = sSourceKey;
            usaepay.Pin = sPIN;

            usaepay.OrderID = tr.Req_GetOrderNumber();

            string sAmount = tr.Req_GetAmount();
            sAmount = sAmount.Trim(new Char[] { '$' });
            usaepay.Amount = decimal.Parse(sAmount);

            usaepay.Description = "PostAuth transaction";

            if (tr.Req_GetCardUse() == false)  // Manual Check
            {
                usaepay.CardNumber = tr.Req_GetAccountNumber();
                usaepay.CardExp = GetExpirationDate(tr);
                usaepay.AvsZip = tr.Req_GetZipCode();
                usaepay.Cvv2 = tr.Req_GetCVV();

                log.Append("Manual...Card Number = " + MaskSensitive(usaepay.CardNumber, 4));
                log.Append("Exp Date = " + usaepay.CardExp);
                log.Append("AvsZip = " + usaepay.AvsZip);
                log.Append("CVV = " + MaskSensitive(usaepay.Cvv2, 0));
            }
            else  // Card Swipe
            {
                usaepay.MagStripe = tr.Req_GetTrack2();
                log.Append("Card Swipe... Track 2 = " + MaskSensitive(usaepay.MagStripe, 0));

            }

            log.Append("$ Amount = " + usaepay.Amount);

            usaepay.OrigAuthCode = tr.Req_GetAuthorizationCode();

            usaepay.PostAuth();

            trr.Rsp_PutAuthorizationCode(usaepay.ResultCode);
            trr.Rsp_PutAuthorizationMessage(usaepay.ErrorMesg);
            // The reply's authorization number is the code from the request, not the gateway's
            // AuthCode, so the terminal gets back the code it sent.
            trr.Rsp_PutAuthorizationNumber(tr.Req_GetAuthorizationCode());
            trr.Req_PutAcqRefData(usaepay.ResultRefNum);

            log.Append("ResultCode = " + usaepay.ResultCode);
            log.Append("Result = " + usaepay.Result);
            log.Append("Error Msg = " + usaepay.ErrorMesg);
            log.Append("Auth Number" + usaepay.AuthCode);
            log.Append("RefNum = " + usaepay.ResultRefNum); // same as acq ref data
            log.Append("AVS Result = " + usaepay.AvsResult);
            log.Append("AVS Result code = " + usaepay.AvsResultCode);
            log.Append("CVV Result = " + usaepay.Cvv2Result);
            log.Append("CVV Result code = " + usaepay.Cvv2ResultCode);
            
            return true;
        }

        /// <summary>
        /// Charges the card in one step. The fields sent and the reply match procAuthOnly, but the
        /// gateway call is Sale.
        /// </summary>
        private static bool procSale(USAePayAPI.USAePay usaepay, TerminalRecord.CTerminalRec tr, TerminalRecord.CTerminalRec trr)
        {
            log.Append("SALE");
            usaepay.SourceKey = sSourceKey;
            usaepay.Pin = sPIN;

            usaepay.OrderID = tr.Req_GetOrderNumber();

            string sAmount = tr.Req_GetAmount();
            sAmount = sAmount.Trim(new Char[] { '$' });
            usaepay.Amount = decimal.Parse(sAmount);

            usaepay.Description = "Sale transaction";

            if (tr.Req_GetCardUse() == false)  // Manual Check
            {
                usaepay.CardNumber = tr.Req_GetAccountNumber();
                usaepay.CardExp = GetExpirationDate(tr);
                usaepay.AvsZip = tr.Req_GetZipCode();
                usaepay.Cvv2 = tr.Req_GetCVV();

                log.Append("Manual...Card Number = " + MaskSensitive(usaepay.CardNumber, 4));
                log.Append("Exp Date = " + usaepay.CardExp);
                log.Append("AvsZip = " + usaepay.AvsZip);
                log.Append("CVV = " + MaskSensitive(usaepay.Cvv2, 0));
            }
            else  // Card Swipe
            {
                usaepay.MagStripe = tr.Req_GetTrack2();
                log.Append("Card Swipe... Track 2 = " + MaskSensitive(usaepay.MagStripe, 0));

            }

            log.Append("$ Amount = " + usaepay.Amount);            

            usaepay.Sale();

            trr.Rsp_PutAuthorizationCode(usaepay.ResultCode);
            trr.Rsp_PutAuthorizationMessage(usaepay.ErrorMesg);
            trr.Rsp_PutAuthorizationNumber(usaepay.AuthCode);
            trr.Req_PutAcqRefData(usaepay.ResultRefNum);

            log.Append("ResultCode = " + usaepay.ResultCode);
            log.Append("Result = " + usaepay.Result);
            log.Append("Error Msg = " + usaepay.ErrorMesg);
            log.Append("Auth Number" + usaepay.AuthCode);
            log.Append("RefNum = " + usaepay.ResultRefNum); // same as acq ref data
            log.Append("AVS Result = " + usaepay.AvsResult);
            log.Append("AVS Result code = " + usaepay.AvsResultCode);
            log.Append("CVV Result = " + usaepay.Cvv2Result);
            log.Append("CVV Result code = " + usaepay.Cvv2ResultCode);

            return true;
        }

        /// <summary>
        /// Captures an earlier authorization named by the request's acq ref data, the field an auth
        /// reply filled. No card data is sent.
        /// </summary>
        private static bool procCapture(USAePayAPI.USAePay usaepay, TerminalRecord.CTerminalRec tr, TerminalRecord.CTerminalRec trr)
        {
            log.Append("CAPTURE");
            usaepay.SourceKey = sSourceKey;
            usaepay.Pin = sPIN;

            usaepay.OrderID = tr.Req_GetOrderNumber();
            // The amount is given twice: as this decimal property and as the '$'-trimmed string
            // argument to Capture below. The gratuity goes in as the tip.
            usaepay.Amount = tr.Req_GetDecimalAmount();
            usaepay.Description = "Capture transaction";
            usaepay.Tip = tr.Req_GetDecimalGratuityAmt();

            string sRefNum = tr.Req_GetAcqRefData();

            string sAmount = tr.Req_GetAmount();
            sAmount = sAmount.Trim(new Char[] { '$' });

            usaepay.OrigAuthCode = tr.Req_GetAuthorizationCode();

            usaepay.Capture(sRefNum, sAmount);

            // No reference number is written back here, so the reply's acq ref data keeps whatever
            // the new record holds.
            trr.Rsp_PutAuthorizationCode(usaepay.ResultCode);
            trr.Rsp_PutAuthorizationMessage(usaepay.ErrorMesg);
            trr.Rsp_PutAuthorizationNumber(usaepay.AuthCode);

            log.Append("ResultCode = " + usaepay.ResultCode);
            log.Append("Result = " + usaepay.Result);
            log.Append("Error Msg = " + usaepay.ErrorMesg);
            log.Append("Auth Number" + usaepay.AuthCode);
            log.Append("RefNum = " + usaepay.RefNum); // same as acq ref data

            return true;
        }

        /// <summary>
        /// Voids the transaction whose reference number the request carries in its acq ref data.
        /// The order number and amount are sent with it, but no card data.
        /// </summary>
        private static bool procVoid(USAePayAPI.USAePay usaepay, TerminalRecord.CTerminalRec tr, TerminalRecord.CTerminalRec trr)
        {
            log.Append("VOID");
            usaepay.SourceKey = sSourceKey;
            usaepay.Pin = sPIN;

            usaepay.OrderID = tr.Req_GetOrderNumber();
            usaepay.Amount = tr.Req_GetDecimalAmount();
            usaepay.Description = "Void transaction";

            string sRefNum = tr.Req_GetAcqRefData();
            log.Append("AcqRefData = " + sRefNum);

            usaepay.Void(sRefNum);

            trr.Rsp_PutAuthorizationCode(usaepay.ResultCode);
            trr.Rsp_PutAuthorizationMessage(usaepay.ErrorMesg);
            trr.Rsp_PutAuthorizationNumber(usaepay.AuthCode);

            log.Append("ResultCode = " + usaepay.ResultCode);
            log.Append("Result = " + usaepay.Result);
            log.Append("Error Msg = " + usaepay.ErrorMesg);
            log.Append("Auth Number" + usaepay.AuthCode);
            log.Append("RefNum = " + usaepay.RefNum); // same as acq ref data

            return true;
        }

        /// <summary>
        /// Refunds to the card using the same keyed or swiped data as a sale, through Credit. The
        /// gateway reference is kept in the reply like an auth.
        /// </summary>
        private static bool procCredit(USAePayAPI.USAePay usaepay, TerminalRecord.CTerminalRec tr, TerminalRecord.CTerminalRec trr)
        {
            log.Append("CREDIT");
            usaepay.SourceKey = sSourceKey;
            usaepay.Pin = sPIN;

            usaepay.OrderID = tr.Req_GetOrderNumber();

            string sAmount = tr.Req_GetAmount();
            sAmount = sAmount.Trim(new Char[] { '$' });
            usaepay.Amount = decimal.Parse(sAmount);

            usaepay.Description = "Credit transaction";

            if (tr.Req_GetCardUse() == false)  // Manual Check
            {
                usaepay.CardNumber = tr.Req_GetAccountNumber();
                usaepay.CardExp = GetExpirationDate(tr);
                usaepay.AvsZip = tr.Req_GetZipCode();
                usaepay.Cvv2 = tr.Req_GetCVV();

                log.Append("Manual...Card Number = " + MaskSensitive(usaepay.CardNumber, 4));
                log.Append("Exp Date = " + usaepay.CardExp);
                log.Append("AvsZip = " + usaepay.AvsZip);
                log.Append("CVV = " + MaskSensitive(usaepay.Cvv2, 0));
            }
            else  // Card Swipe
            {
                usaepay.MagStripe = tr.Req_GetTrack2();
                log.Append("Card Swipe... Track 2 = " + MaskSensitive(usaepay.MagStripe, 0));

            }

            log.Append("$ Amount = " + usaepay.Amount);

            usaepay.Credit();

            trr.Rsp_PutAuthorizationCode(usaepay.ResultCode);
            trr.Rsp_PutAuthorizationMessage(usaepay.ErrorMesg);
            trr.Rsp_PutAuthorizationNumber(usaepay.AuthCode);
            trr.Req_PutAcqRefData(usaepay.ResultRefNum);

            log.Append("ResultCode = " + usaepay.ResultCode);
            log.Append("Result = " + usaepay.Result);
            log.Append("Error Msg = " + usaepay.ErrorMesg);
            log.Append("Auth Number" + usaepay.AuthCode);
            log.Append("RefNum = " + usaepay.ResultRefNum); // same as acq ref data
            log.Append("AVS Result = " + usaepay.AvsResult);
            log.Append("AVS Result code = " + usaepay.AvsResultCode);
            log.Append("CVV Result = " + usaepay.Cvv2Result);
            log.Append("CVV Result code = " + usaepay.Cvv2ResultCode);

            return true;
        }

        /// <summary>
        /// Voids a credit by its reference number in the same way as procVoid, but calls
        /// CreditVoid.
        /// </summary>
        private static bool procCreditVoid(USAePayAPI.USAePay usaepay, TerminalRecord.CTerminalRec tr, TerminalRecord.CTerminalRec trr)
        {
            log.Append("CREDIT_VOID");
            usaepay.SourceKey = sSourceKey;
            usaepay.Pin = sPIN;

            usaepay.OrderID = tr.Req_GetOrderNumber();
            usaepay.Amount = tr.Req_GetDecimalAmount();
            usaepay.Description = "Credit Void transaction";

            string sRefNum = tr.Req_GetAcqRefData();
            log.Append("AcqRefData = " + sRefNum);

            usaepay.CreditVoid(sRefNum);

            trr.Rsp_PutAuthorizationCode(usaepay.ResultCode);
            trr.Rsp_PutAuthorizationMessage(usaepay.ErrorMesg);
            trr.Rsp_PutAuthorizationNumber(usaepay.AuthCode);

            log.Append("ResultCode = " + usaepay.ResultCode);
            log.Append("Result = " + usaepay.Result);
            log.Append("Error Msg = " + usaepay.ErrorMesg);
            log.Append("Auth Number" + usaepay.AuthCode);
            log.Append("RefNum = " + usaepay.RefNum); // same as acq ref data

            return true;
        }

        /// <summary>
        /// Queries the current batch and writes a readable summary to the batch status file.
        /// Gateway errors are caught here, so a failure still produces a file with the error text
        /// and does not reach Main's catch.
        /// </summary>
        private static bool procBatchSummary(USAePayAPI.USAePay usaepay, TerminalRecord.CTerminalRec tr, TerminalRecord.CTerminalRec trr)
        {
            log.Append("BATCH_SUMMARY");
            usaepay.SourceKey = sSourceKey;
            usaepay.Pin = sPIN;
            usaepay.Description = "Batch Summary";
            // Set explicitly so the batch call goes to the live gateway rather than the sandbox.
            usaepay.UseSandbox = false;

            BatchStatus sbs = new BatchStatus();
            string sbs_output;

            try
            {
                sbs = usaepay.BatchSummary("0");
                // The total is formatted as currency in the current culture, so 1234.5 becomes
                // "$1,234.50" under en-US.
                String amount =
                    String.Format("{0:C}", (double)sbs.Total);

                sbs_output = "Batch Status: \n Batch ID: " +
                    sbs.BatchID + "\n Status: " + sbs.Status + "\n Transactions: " + sbs.TransactionCount +
                    "\n Total: " + amount;

            }
            catch (Exception err)
            {
                sbs_output = "Unable to retreive batch status: " + err.Message;
            }
            log.Append(sbs_output);
            writeBatchStatusFile(sbs_output);

            return true;
        }

        /// <summary>
        /// Closes the open batch and records the returned status the same way as procBatchSummary,
        /// but in its own file.
        /// </summary>
        private static bool procCloseBatch(USAePayAPI.USAePay usaepay, TerminalRecord.CTerminalRec tr, TerminalRecord.CTerminalRec trr)
        {
            log.Append("CLOSE_BATCH");
            usaepay.SourceKey = sSourceKey;
            usaepay.Pin = sPIN;
            usaepay.Description = "Close Batch";
            usaepay.UseSandbox = false;
            string sbs_output;
            BatchStatus sbs = new BatchStatus();


            try
            {
                sbs = usaepay.CloseBatch("0");

                String amount =
                    String.Format("{0:C}", (double)sbs.Total);

                sbs_output = "Batch Status: \n Batch ID: " +
                    sbs.BatchID + "\n Status: " + sbs.Status + "\n Transactions: " + sbs.TransactionCount +
                    "\n Total: " + amount;

            }
            catch (Exception err)
            {
                sbs_output = "Unable to retreive batch status: " + err.Message;
            }
            
            log.Append(sbs_output);
            writeBatchCloseFile(sbs_output);
           
            return true;
        }


        // TerminalRecord routines
        public static byte[] Req_GetTerminalRecord()
        {
            // Returns null when the file is missing, which makes Main stop. An access error
            // returns the zero-filled buffer instead, and Main still processes it. A file shorter
            // than RecordLength yields a shorter array from ReadBytes, and bytes past RecordLength
            // are not read.
            string inputFile = sInputFile;
            byte[] rec = new byte[TerminalRecord.CTerminalRec.RecordLength];
            int byteCount;

            if (File.Exists(inputFile))
            {
                FileStream f;
                try
                {
                    f = File.Open(inputFile, FileMode.Open);
                }
                catch (UnauthorizedAccessException e)
                {
                    log.Append("File Exception: " + e);
                    return rec;
                }
                BinaryReader stream = new BinaryReader(f);
                try
                {
                    // PeekChar returns -1 at end of stream, so an empty file skips the read and
                    // returns the zero-filled buffer.
                    if (stream.PeekChar() != -1)
                    {
                        rec = stream.ReadBytes(TerminalRecord.CTerminalRec.RecordLength);
                        if ((byteCount = rec.Length) < 1)
                        {
                            return null;
                        }

                    }

                    return rec;
                }
                catch (EndOfStreamException)
                {
                    return rec;
                }
                finally
                {
                    // Closing the reader also closes the file stream opened above.
                    stream.Close();
                }

            }

            return null;
        }

        /// <summary>
        /// Writes exactly RecordLength bytes of rec. FileMode.Create truncates any earlier reply in
        /// the output file.
        /// </summary>
        public static void Rsp_PutTerminalRecord(byte[] rec)
        {
            String outputFile = sOutputFile;
            using (BinaryWriter stream = new BinaryWriter(File.Open(outputFile, FileMode.Create)))
            {
                try
                {
                    stream.Write(rec, 0, TerminalRecord.CTerminalRec.RecordLength);
                }
                catch (IOException e)
                {
                    log.Append("IO Error: " + e);
                    log.Append("IO Error: " + e);
                    return;
                }
                finally
                {
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Deleting first leaves only the latest status in the file, and File.Delete does not fail
        /// when the file is absent. The timestamp line carries an extra newline, so a blank line
        /// separates it from the status text.
        /// </summary>
        public static void writeBatchStatusFile(string s)
        {
            File.Delete("C:\\POS\\USAePayBatchStatus.log");
            using (StreamWriter output = File.AppendText("C:\\POS\\USAePayBatchStatus.log"))
            {
                output.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + "\n");
                output.WriteLine(s);
            }
        }

        /// <summary>
        /// Works the same way as writeBatchStatusFile, but for the close-batch result in a separate
        /// file.
        /// </summary>
        public static void writeBatchCloseFile(string s)
        {
            File.Delete("C:\\POS\\USAePayBatchClose.log");
            using (StreamWriter output = File.AppendText("C:\\POS\\USAePayBatchClose.log"))
            {
                output.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + "\n");
                output.WriteLine(s);
            }
        }

    }

}
