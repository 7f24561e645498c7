/*
 * Runs one card transaction or report request through a POS gateway web service client and
 * converts the result into a fixed-length binary record. Main reads the input and output paths and
 * an optional report flag. It then either loads the request record from the input file or, in
 * report mode, starts from a blank record, and takes the endpoint URL and credentials from the
 * settings object. GetReq turns the record's authorization type letter into a typed gateway
 * request, and Process sends it. ProcessResponse maps the reply into a response record written to
 * the output path, and for report types it also writes a text file in the working directory. All
 * methods share state through the static fields, so Main must fill them in order before calling
 * GetReq, Process and ProcessResponse.
 */
using System;
using System.IO;
using System.Linq;
using Hps.Exchange.PosGateway.Client;
using TerminalRecord;
using RegRead;
using log_NS;

namespace HeartlandCreditApplication1
{
    /// <summary>
    /// Static console entry class; every member is static, so the fields below act as shared state
    /// for one run and are set up by Main.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Request record: built from the input file bytes in transaction mode, or blank in report
        /// mode; GetReq reads every request value from it and ProcessResponse switches on its
        /// authorization type again.
        /// </summary>
        private static CTerminalRec tr;
        /// <summary>
        /// Response record that ProcessResponse fills with codes and messages and then serializes
        /// to the output path; in report mode it carries no terminal number or message type.
        /// </summary>
        private static CTerminalRec trr;
        /// <summary>
        /// Settings source; RegRead() is called on it in Main before GetReq reads the URL, license,
        /// site, device, user name and password getters.
        /// </summary>
        private static CRegRead rr;
        /// <summary>
        /// Logger created first in Main so every later step, including argument errors, can append
        /// to it.
        /// </summary>
        private static HLog log;
        /// <summary>
        /// Path of the binary request record, taken from the first command-line argument.
        /// </summary>
        private static String sInputFile;
        /// <summary>
        /// Path that receives the binary response record, taken from the second argument and
        /// overwritten on each run that reaches ProcessResponse.
        /// </summary>
        private static String sOutputFile;
        /// <summary>
        /// True when the third argument selected a report or batch close; switches Main to a blank
        /// request record and the report URL, and makes GetReq stamp the report letter into the
        /// record.
        /// </summary>
        private static bool bReport;
        /// <summary>
        /// Report letter from the flag ('d', 's', 'a', 'h', 'v', 't' or 'c'); it reuses the
        /// authorization type switch in GetReq and ProcessResponse, which is why these are
        /// lowercase letters distinct from the uppercase transaction types.
        /// </summary>
        private static char cReport;
        /// <summary>
        /// Gateway transaction id given after -t; stays 0 for every other flag and is written into
        /// the request record in report mode.
        /// </summary>
        private static int nTxID;


       
        /// <summary>
        /// Reads the arguments, prepares the request and response records and the gateway client,
        /// then calls GetReq, Process and ProcessResponse in that order. Returning early for
        /// missing arguments or a missing input record writes no output file, so a caller only sees
        /// a response record once the gateway step is reached.
        /// </summary>
        static void Main(string[] args)
        {
            // Reset the report state explicitly so a run without a recognized flag is a plain
            // transaction run.
            bReport = false;
            cReport = '\n';
            nTxID = 0;
            log = new HLog();
            // This zero buffer is only a placeholder; in transaction mode it is replaced by the
            // array read from the input file, and in report mode it is not used.
            byte[] TerminalRecordReq = new byte[CTerminalRec.RecordLength];
            // Both paths are required. For example "in.dat out.dat" runs a transaction, while a
            // single argument logs the error and exits without touching any file.
            if (args.Length >= 2)  //arg 1 = input file arg 2 = output file
            {
                sInputFile = args[0];
                sOutputFile = args[1];
            }
            else
            {
                log.Append("Missing Command line arguments");
                return;
            }
            if (sInputFile == null || sOutputFile == null)
            {
                log.Append("Missing Command line arguments");
                return;
            }
            // The optional third argument picks a report. An unrecognized value such as "-x"
            // leaves bReport false, so the run falls back to a normal transaction from the input
            // file.
            if (args.Length > 2)
            {
                if (args[2] == "-d")
                {
                    bReport = true;
                    cReport = 'd';
                }
                else if (args[2] == "-s")
                {
                    bReport = true;
                    cReport = 's';
                }
                else if (args[2] == "-a")
                {
                    bReport = true;
                    cReport = 'a';
                }
                else if (args[2] == "-h")
                {
                    bReport = true;
                    cReport = 'h';
                }
                else if (args[2] == "-v")
                {
                    bReport = true;
                    cReport = 'v';
                }
                else if (args[2] == "-t")
                {
                    // The -t report needs a transaction id in the fourth argument; "-t 1234" sets
                    // nTxID to 1234 and cReport to 't'. A bare "-t" sets nothing and the run
                    // proceeds as a transaction.
                    if (args.Length > 3)
                    {
                        // Int32.Parse throws FormatException on a non-numeric id, which is not
                        // caught here and ends the program before any output is written.
                        nTxID = Int32.Parse(args[3]);
                        bReport = true;
                        cReport = 't';
                    }
                }
                else if (args[2] == "-c" || args[2] == "-b")
                {
                    bReport = true;
                    cReport = 'c';
                }
            }

            log.Append("Start Main. Input " + sInputFile + "  " + "Output " + sOutputFile);
            // The client is created before the URL is known; its Url is assigned below once the
            // settings have been read.
            PosGatewayInterface client = new PosGatewayInterface();
            // Report mode needs no input file, so a blank record is used; GetReq later writes the
            // report letter and transaction id into it.
            if (bReport)
            {
                tr = new CTerminalRec();
            }
            else
            {
                // Null means the input file is missing or reading it returned no bytes; the run
                // stops without writing a response record.
                if ((TerminalRecordReq = Req_GetTerminalRecord()) == null)
                {
                    log.Append("No terminal hrequest.dat record found");
                    return;
                }
                tr = new CTerminalRec(TerminalRecordReq);
            }
            // The response record starts blank for both modes and is filled only by
            // ProcessResponse.
            trr = new CTerminalRec();  //  trr is the response record
            rr = new CRegRead();
            // Loads the settings; this must happen before GetUrl, GetUrlReport and the credential
            // getters used in GetReq.
            rr.RegRead();
            String sURL;
            // Reports and batch close go to a separate URL from card transactions.
            if (bReport)
            {
                sURL = rr.GetUrlReport();
            }
            else
            {
                sURL = rr.GetUrl();
            }
            // A badly formed URL is only logged; execution continues and the request is still sent
            // through the client with whatever Url it then has, so failures surface in Process.
            try
            {
                client.Url = sURL;
            }
            catch (System.UriFormatException)
            {
                log.Append("UriFormatException");
            }           
            // This instance is replaced by the return value of Process and only serves as an
            // initial value.
            PosResponse response = new PosResponse();
            log.Append("Start GetReq()");
            // GetReq depends on tr, rr, bReport, cReport and nTxID all being set by the steps
            // above.
            PosRequest request = GetReq();
            // The null-conditional guards the log line when the authorization type matched no case
            // and Transaction was left null.
            log.Append("Start Process()" + request.Item.Transaction?.ItemElementName);
            // Process returns null if the gateway call threw, which ProcessResponse turns into a
            // communication error record.
            response = Process(client, request);
            // response.Item is read without a check, so this assumes any non-null response carries
            // its Item and Header.
            if (response != null)
            {
                log.Append(response.Item.Header.GatewayRspMsg);
            }
            else
            {
                log.Append("No response object");
            }
            // ProcessResponse writes the output record on both the null and non-null response
            // paths.
            ProcessResponse(request,response);//convert response to TerminalRecordRsp
        }
        /// <summary>
        /// Reads one fixed-length request record from sInputFile. Returns null when the file does
        /// not exist or the read returns zero bytes. If the file exists but is empty, the
        /// zero-filled buffer of RecordLength bytes is returned. A file shorter than RecordLength
        /// yields a shorter array, because ReadBytes stops at end of stream.
        /// </summary>
        public static  byte[] Req_GetTerminalRecord()
        {
            String filename = sInputFile;
            int n;
            byte[] result = new byte[CTerminalRec.RecordLength];
            // The existence check is what produces the null result that Main reports as "No
            // terminal hrequest.dat record found".
            if (File.Exists(filename))
            {
                FileStream f;
                try
                {
                    // FileMode.Open requires the file to exist; any exception other than
                    // UnauthorizedAccessException is not caught here.
                    f = File.Open(filename, FileMode.Open);
                }
                catch (UnauthorizedAccessException e)
                {
                    Console.WriteLine("File Exception: {0}", e);
                    Console.ReadKey();
                    return result;
                }

                BinaryReader r = new BinaryReader(f);
                try
                {
                    // PeekChar returns -1 at end of stream, so an empty file skips the read and
                    // falls through with the zero-filled buffer.
                    if (r.PeekChar() != -1)  //not end of file
                    {
                        // Reads at most RecordLength bytes; for example, a 300-byte file with a
                        // larger RecordLength returns a 300-byte array, and any extra bytes past
                        // RecordLength are ignored.
                        result = r.ReadBytes(CTerminalRec.RecordLength);

                        n = result.Length;
                        // Only an empty read is treated as "no record"; a partial record is still
                        // returned.
                        if (n < 1)
                        {
                            return null;
                        }
                    }

                    return result;
                }
                catch (EndOfStreamException t)
                {
                    log.Append(String.Format("{0} caught and ignored. Using default values.",
                                    t.GetType().Name));
                    return result;
                }
                finally
                {
                    // Closing the reader also closes the underlying FileStream, releasing the
                    // input file on every path through the try.
                    r.Close();
                }
            }
            // Missing file: Main logs the condition and exits.
            return null;
        }
        /// <summary>
        /// Writes exactly RecordLength bytes of rec to sOutputFile, creating or truncating the
        /// file, so the output always holds one record from this run only.
        /// </summary>
        public static void Rsp_PutTerminalRecord(byte[] rec)
        {
            String filename = sOutputFile;
            // FileMode.Create replaces any previous response file, so a stale result from an
            // earlier run cannot remain after this write.
            using (BinaryWriter b = new BinaryWriter(File.Open(filename, FileMode.Create)))
            {
                try
                {
                    // rec must hold at least RecordLength bytes; the write always copies from
                    // offset 0 for that fixed length.
                    b.Write(rec, 0, CTerminalRec.RecordLength);
                }
                catch (IOException e)
                {
                    Console.WriteLine("IO Error: {0}", e);
                }
                finally
                {
                    b.Close();
                }
            }
        }

        /// <summary>
        /// Sends the request through the gateway client and returns its response, or null when the
        /// call throws. The exception message goes to the log instead of propagating, so Main
        /// always reaches ProcessResponse.
        /// </summary>
        private static PosResponse Process(PosGatewayInterface client, PosRequest req)
        {
            PosResponse response = null;

            Console.WriteLine("Calling POS Gateway:: " + req.Item.Transaction?.ItemElementName);
            
            try
            {
                // DoTransaction performs the network round trip; any failure, including a bad Url,
                // lands in the catch below.
                response = client.DoTransaction(req);
            }
            catch(Exception ex)
            {
                log.Append("Error calling POS Gateway.  " + ex.Message);
                return response;
            }
            // Reached only after DoTransaction returned, so a null return from the client would
            // fail here.
            PosResponseVer10 response10 = response.Item;
            if (response10.Header.GatewayRspCode == 0) // Valid response
            {
            }
            return response;
        }
        /// <summary>
        /// Builds a version-1.0 gateway request from the request record. Header credentials come
        /// from the settings, and the authorization type letter selects which transaction or report
        /// body to attach. Report cases delete their previous output text file first. A letter that
        /// matches no case leaves Transaction null and returns a header-only request.
        /// </summary>
        private static PosRequest GetReq()
        {
            PosRequest posRequest = new PosRequest();
            PosRequestVer10 request = new PosRequestVer10();
            posRequest.Item = request;
            // In report mode the blank record gets the report letter and transaction id, so the
            // switch below, which reads the type back from the record, selects the report case and
            // the 't' case can read the id.
            if (bReport)
            {
                tr.Req_PutAuthorizationType(cReport);
                tr.Req_PutTxID(nTxID);
            }
            // The same header is sent for every transaction and report type; only the Transaction
            // body differs.
            request.Header = new PosRequestVer10Header();
            request.Header.LicenseId = rr.GetLicenseID();
            request.Header.SiteId = rr.GetSiteID();
            request.Header.DeviceId = rr.GetDeviceID();
            request.Header.UserName = rr.GetUserName();
            request.Header.Password = rr.GetPassword();
            String ActualYear;
            // Dispatches on the single-character authorization type: uppercase letters and space
            // are card transactions from the input record, lowercase letters are reports or batch
            // close set from the command line.
            switch (tr.Req_GetAuthorizationType())
            {
                // Credit sale: amount, optional gratuity, and either manually keyed card fields or
                // swiped track 2 data.
                case 'S':  // Sale
                    {
                        request.Transaction = new PosRequestVer10Transaction();
                        PosCreditSaleReqType t = new PosCreditSaleReqType();
                        request.Transaction.Item = t;
                        request.Transaction.ItemElementName = ItemChoiceTypePosRequestVer10Transaction.CreditSaleReq;

                        t.Block1 = new CreditSaleReqBlock1Type();
                        // Duplicates are allowed on every request that sets AllowDup here; the
                        // Specified flag is required or the serializer omits the value.
                        t.Block1.AllowDup = booleanType.Y;
                        t.Block1.AllowDupSpecified = true;
                        // Amount comes from the record already converted to decimal by the record
                        // accessor.
                        t.Block1.Amt = tr.Req_GetDecimalAmount();
                        t.Block1.GratuityAmtInfo = tr.Req_GetDecimalGratuityAmt();
                        // Gratuity is sent only when positive; a zero or negative amount leaves
                        // GratuityAmtInfoSpecified false, so the element is omitted.
                        if (t.Block1.GratuityAmtInfo > 0)
                        {
                            t.Block1.GratuityAmtInfoSpecified = true;
                        }
                        t.Block1.CardData = new CardDataType();
                        // Card use false means keyed entry; the card number, expiry and CVV come
                        // from the record instead of track data.
                        if (!tr.Req_GetCardUse()) //manual entry
                        {
                            CardDataTypeManualEntry e = new CardDataTypeManualEntry();
                            t.Block1.CardData.Item = e;
                            e.CardNbr = tr.Req_GetAccountNumber();
                            // The expiration is read as MMYY; for "0927", Substring(0, 2) gives
                            // "09" so ExpMonth is 9, and "20" plus "27" gives ExpYear 2027. Fewer
                            // than four characters makes Substring throw.
                            e.ExpMonth = int.Parse((tr.Req_GetExpirationDate().Substring(0, 2)));
                            ActualYear = "20" + tr.Req_GetExpirationDate().Substring(2, 2);
                            e.ExpYear = int.Parse(ActualYear);
                            e.CVV2 = tr.Req_GetCVV();
                            String zip= tr.Req_GetZipCode();
                            // The zip is attached only when it is longer than four characters and
                            // does not begin with a space; "12345" is sent, while "     " or "
                            // 1234" is left out and no cardholder data block is created.
                            if (zip.Length > 4 && (zip.Substring(0,1) != " ")) // need street number and zip
                            {
                                CardHolderDataType ch = new CardHolderDataType();
                                t.Block1.CardHolderData = ch;
                                ch.CardHolderZip = zip;
                            }
                            // Keyed entries are still flagged as card present and reader present.
                            e.CardPresent = booleanType.Y;
                            e.CardPresentSpecified = true;
                            e.ReaderPresent = booleanType.Y;
                            e.ReaderPresentSpecified = true;
                        }
                        else  // via card swipe
                        {
                            // Swiped cards send the raw track 2 text wrapped in ';' and '?', so
                            // "4111...=27..." becomes ";4111...=27...?".
                            String temp = tr.Req_GetTrack2();
                            temp = ";" + temp;
                            temp += "?";
                            t.Block1.CardData.Item = temp;
                        }
                        break;
                    };

                // Credit authorization; a space is treated the same as 'C', so a record with a
                // blank type field produces an authorization.
                case 'C':    // The Credit Authorization  No Keyed Authorizations allowed
                case ' ':    // default is Credit Autorization
                    {
                        request.Transaction = new PosRequestVer10Transaction();
                        PosCreditAuthReqType t = new PosCreditAuthReqType();
                        request.Transaction.Item = t;
                        request.Transaction.ItemElementName = ItemChoiceTypePosRequestVer10Transaction.CreditAuthReq;

                        t.Block1 = new CreditAuthReqBlock1Type();
                        t.Block1.AllowDup = booleanType.Y;
                        t.Block1.AllowDupSpecified = true;
                        t.Block1.GratuityAmtInfo = tr.Req_GetDecimalGratuityAmt();
                        if (t.Block1.GratuityAmtInfo > 0)
                        {
                            t.Block1.GratuityAmtInfoSpecified = true;
                        }
                        t.Block1.Amt = tr.Req_GetDecimalAmount();
                        t.Block1.CardData = new CardDataType();
                        if (!tr.Req_GetCardUse()) //manual entry
                        {
                            CardDataTypeManualEntry e = new CardDataTypeManualEntry();
                            t.Block1.CardData.Item = e;
                            e.CardNbr = tr.Req_GetAccountNumber();
                            e.ExpMonth = int.Parse((tr.Req_GetExpirationDate().Substring(0, 2)));
                            ActualYear = "20" + tr.Req_GetExpirationDate().Substring(2, 2);
                            e.ExpYear = int.Parse(ActualYear);
                            e.CVV2 = tr.Req_GetCVV();
                            e.CardPresent = booleanType.Y;
                            e.CardPresentSpecified = true;
                            e.ReaderPresent = booleanType.Y;
                            e.ReaderPresentSpecified = true;
                            String zip= tr.Req_GetZipCode();
                            // Here only the length is checked, so a five-character zip beginning
                            // with a space is still attached, unlike in the sale case.
                            if (zip.Length > 4)// need street number and zip
                            {
                                CardHolderDataType ch = new CardHolderDataType();
                                t.Block1.CardHolderData = ch;
                                ch.CardHolderZip = zip;
                            }
                        }
                        else   // via card swipe (Just save the track2 data)
                        {
                            String temp = tr.Req_GetTrack2();
                            temp = ";" + temp;
                            temp += "?";
                            t.Block1.CardData.Item = temp;
                        }
                        break;
                    }
                // Offline authorization: sends an authorization code obtained outside the gateway
                // along with amount and card data.
                case 'P':   // offline authorization
                    {
                        request.Transaction = new PosRequestVer10Transaction();
                        PosCreditOfflineAuthReqType t = new PosCreditOfflineAuthReqType();
                        request.Transaction.Item = t;
                        request.Transaction.ItemElementName = ItemChoiceTypePosRequestVer10Transaction.CreditOfflineAuthReq;

                        t.Block1 = new CreditOfflineAuthReqBlock1Type();
                        t.Block1.AllowDup = booleanType.Y;
                        t.Block1.AllowDupSpecified = true;
                        t.Block1.Amt = tr.Req_GetDecimalAmount();
                        // The authorization code is taken from the request record as is and sent
                        // as OfflineAuthCode.
                        t.Block1.OfflineAuthCode = tr.Req_GetAuthorizationCode();
                        t.Block1.GratuityAmtInfo = tr.Req_GetDecimalGratuityAmt();
                        if (t.Block1.GratuityAmtInfo > 0)
                        {
                            t.Block1.GratuityAmtInfoSpecified = true;
                        }

                        t.Block1.CardData = new CardDataType();
                        // Keyed offline requests send card number and expiry only; no CVV or zip
                        // is attached in this case.
                        if (!tr.Req_GetCardUse()) //manual entry
                        {
                            CardDataTypeManualEntry e = new CardDataTypeManualEntry();
                            t.Block1.CardData.Item = e;
                            e.CardNbr = tr.Req_GetAccountNumber();
                            e.ExpMonth = int.Parse((tr.Req_GetExpirationDate().Substring(0, 2)));
                            ActualYear = "20" + tr.Req_GetExpirationDate().Substring(2, 2);
                            e.ExpYear = int.Parse(ActualYear);
                            e.CardPresent = booleanType.Y;
                            e.CardPresentSpecified = true;
                            e.ReaderPresent = booleanType.Y;
                            e.ReaderPresentSpecified = true;
                        }
                        else   // via card swipe
                        {
                            String temp = tr.Req_GetTrack2();
                            temp = ";" + temp;
                            temp += "?";
                            t.Block1.CardData.Item = temp;
                        }
                        break;
                    };

                // Offline sale, built the same way as the offline authorization but with the
                // offline sale request type.
                case 'Q':   // offline sale
                    {
                        request.Transaction = new PosRequestVer10Transaction();
                        PosCreditOfflineSaleReqType t = new PosCreditOfflineSaleReqType();
                        request.Transaction.Item = t;
                        request.Transaction.ItemElementName = ItemChoiceTypePosRequestVer10Transaction.CreditOfflineSaleReq;

                        t.Block1 = new CreditOfflineSaleReqBlock1Type();
                        t.Block1.AllowDup = booleanType.Y;
                        t.Block1.AllowDupSpecified = true;
                        t.Block1.Amt = tr.Req_GetDecimalAmount();
                        t.Block1.OfflineAuthCode = tr.Req_GetAuthorizationCode();
                        t.Block1.GratuityAmtInfo = tr.Req_GetDecimalGratuityAmt();
                        if (t.Block1.GratuityAmtInfo > 0)
                        {
                            t.Block1.GratuityAmtInfoSpecified = true;
                        }

                        t.Block1.CardData = new CardDataType();
                        if (!tr.Req_GetCardUse()) //manual entry
                        {
                            CardDataTypeManualEntry e = new CardDataTypeManualEntry();
                            t.Block1.CardData.Item = e;
                            e.CardNbr = tr.Req_GetAccountNumber();
                            e.ExpMonth = int.Parse((tr.Req_GetExpirationDate().Substring(0, 2)));
                            ActualYear = "20" + tr.Req_GetExpirationDate().Substring(2, 2);
                            e.ExpYear = int.Parse(ActualYear);
                            e.CardPresent = booleanType.Y;
                            e.CardPresentSpecified = true;
                            e.ReaderPresent = booleanType.Y;
                            e.ReaderPresentSpecified = true;
                        }
                        else   // via card swipe
                        {
                            String temp = tr.Req_GetTrack2();
                            temp = ";" + temp;
                            temp += "?";
                            t.Block1.CardData.Item = temp;
                            
                        }

                        break;
                    };

                // Edit of an existing gateway transaction, located by the transaction id stored in
                // the record; no card data is sent.
                case 'A':   // edit transaction
                    {
                        request.Transaction = new PosRequestVer10Transaction();
                        PosCreditTxnEditReqType t = new PosCreditTxnEditReqType();
                        request.Transaction.Item = t;
                        request.Transaction.ItemElementName = ItemChoiceTypePosRequestVer10Transaction.CreditTxnEditReq;

                        t.GatewayTxnId = tr.Req_GetTxID();
                        t.Amt = tr.Req_GetDecimalAmount();
                        t.GratuityAmtInfo = tr.Req_GetDecimalGratuityAmt();

                        // Both amounts are marked as specified even when zero, so the edit always
                        // sends them.
                        t.AmtSpecified = true;
                        t.GratuityAmtInfoSpecified = true;
                        break;

                    };

                // Adds an existing transaction, found by gateway id, to the current batch with the
                // amount and gratuity from the record.
                case 'F':   // add to batch
                    {
                        request.Transaction = new PosRequestVer10Transaction();
                        PosCreditAddToBatchReqType t = new PosCreditAddToBatchReqType();
                        request.Transaction.Item = t;
                        request.Transaction.ItemElementName = ItemChoiceTypePosRequestVer10Transaction.CreditAddToBatch;

                        t.GatewayTxnId = tr.Req_GetTxID();
                        t.Amt = tr.Req_GetDecimalAmount();
                        t.GratuityAmtInfo = tr.Req_GetDecimalGratuityAmt();

                        t.AmtSpecified = true;
                        t.GratuityAmtInfoSpecified = true;
                        break;

                    };

                // Credit return: amount and card data only; no gratuity is sent for returns.
                case 'R':   // credit return
                    {
                        request.Transaction = new PosRequestVer10Transaction();
                        PosCreditReturnReqType t = new PosCreditReturnReqType();
                        request.Transaction.Item = t;
                        request.Transaction.ItemElementName = ItemChoiceTypePosRequestVer10Transaction.CreditReturnReq;

                        t.Block1 = new CreditReturnReqBlock1Type();
                        t.Block1.AllowDup = booleanType.Y;
                        t.Block1.AllowDupSpecified = true;
                        t.Block1.Amt = tr.Req_GetDecimalAmount();

                        t.Block1.CardData = new CardDataType();
                        if (!tr.Req_GetCardUse()) //manual entry
                        {
                            CardDataTypeManualEntry e = new CardDataTypeManualEntry();
                            t.Block1.CardData.Item = e;
                            e.CardNbr = tr.Req_GetAccountNumber();
                            e.ExpMonth = int.Parse((tr.Req_GetExpirationDate().Substring(0, 2)));
                            ActualYear = "20" + tr.Req_GetExpirationDate().Substring(2, 2);
                            e.ExpYear = int.Parse(ActualYear);
                            e.CardPresent = booleanType.Y;
                            e.CardPresentSpecified = true;
                            e.ReaderPresent = booleanType.Y;
                            e.ReaderPresentSpecified = true;
                        }
                        else   // via card swipe
                        {
                            String temp = tr.Req_GetTrack2();
                            temp = ";" + temp;
                            temp += "?";
                            t.Block1.CardData.Item = temp;
                        }
                        break;
                    };

                // Void needs only the gateway transaction id of the transaction being voided.
                case 'V':   //void
                    {
                        request.Transaction = new PosRequestVer10Transaction();
                        PosCreditVoidReqType t = new PosCreditVoidReqType();
                        request.Transaction.Item = t;
                        request.Transaction.ItemElementName = ItemChoiceTypePosRequestVer10Transaction.CreditVoidReq;

                        t.GatewayTxnId = tr.Req_GetTxID();
                        break;

                    };

                // Debit return: track data is always used, since there is no keyed path, and the
                // PIN block is the record's PIN block followed by its key serial number.
                case 'E':       // Debit Return
                    {
                        request.Transaction = new PosRequestVer10Transaction();
                        PosDebitReturnReqType t = new PosDebitReturnReqType();
                        request.Transaction.Item = t;
                        request.Transaction.ItemElementName = ItemChoiceTypePosRequestVer10Transaction.DebitReturnReq;

                        t.Block1 = new DebitReturnReqBlock1Type();
                        t.Block1.AllowDup = booleanType.Y;
                        t.Block1.AllowDupSpecified = true;
                        // The empty track value is replaced a few lines below by the wrapped track
                        // 2 text.
                        t.Block1.TrackData = "";
                        // Plain string concatenation, so the gateway receives the two record
                        // fields joined with no separator.
                        t.Block1.PinBlock = tr.Req_GetPinPadBlock() + tr.Req_GetPinPadKsn();
                        t.Block1.Amt = tr.Req_GetDecimalAmount();
                        String temp = tr.Req_GetTrack2();
                        temp = ";" + temp;
                        temp += "?";
                        t.Block1.TrackData = temp;
                        break;
                    };

                // Debit sale with optional cash back; unlike the other card types, AllowDup is not
                // set here.
                case 'D':  // Debit Sale
                    {
                        request.Transaction = new PosRequestVer10Transaction();
                        PosDebitSaleReqType t = new PosDebitSaleReqType();
                        request.Transaction.ItemElementName = ItemChoiceTypePosRequestVer10Transaction.DebitSaleReq;
                        request.Transaction.Item = t;

                        t.Block1 = new DebitSaleReqBlock1Type();
                        t.Block1.TrackData = "";
                        t.Block1.PinBlock = tr.Req_GetPinPadBlock() + tr.Req_GetPinPadKsn();
                        t.Block1.Amt = tr.Req_GetDecimalAmount();
                        // Cash back is sent only when non-zero; the Specified flag is cleared
                        // otherwise so the element is omitted.
                        if (tr.Req_GetMoneyBack() != 0)
                        {
                            t.Block1.CashbackAmtInfo = tr.Req_GetMoneyBack();
                            t.Block1.CashbackAmtInfoSpecified = true;
                        }
                        else
                        {
                            t.Block1.CashbackAmtInfoSpecified = false;
                        }
                        String temp = tr.Req_GetTrack2();
                        temp = ";" + temp;
                        temp += "?";
                        t.Block1.TrackData = temp;
                        break;
                    };

                // Batch summary report; the old BatchSummary.txt is deleted first so a failed or
                // mismatched response leaves no stale report behind.
                case 's':  // summary report
                    {
                        if (File.Exists("BatchSummary.txt"))
                        {
                            File.Delete("BatchSummary.txt");
                        }
                        request.Transaction = new PosRequestVer10Transaction();
                        PosReportBatchSummaryReqType t = new PosReportBatchSummaryReqType();
                        request.Transaction.Item = t;
                        request.Transaction.ItemElementName = ItemChoiceTypePosRequestVer10Transaction.ReportBatchSummaryReq;

                        break;
                    };

                case 'd':          // Detail Report
                    {
                        if (File.Exists("BatchDetail.txt"))
                        {
                            File.Delete("BatchDetail.txt");
                        }
                        request.Transaction = new PosRequestVer10Transaction();
                        PosReportBatchDetailReqType t = new PosReportBatchDetailReqType();
                        request.Transaction.Item = t;
                        request.Transaction.ItemElementName = ItemChoiceTypePosRequestVer10Transaction.ReportBatchDetailReq;
                        break;
                    };

                // Batch close, reached from -c or -b. Its Item is a plain string rather than a
                // request object, and ItemElementName alone tells the serializer which element to
                // emit.
                case 'c' :             // Batch Close
                case 'b':
                    {
                        request.Transaction = new PosRequestVer10Transaction();
                        request.Transaction.ItemElementName = ItemChoiceTypePosRequestVer10Transaction.BatchClose;
                        String t = "BatchClose";
                        request.Transaction.Item = t;
                        break;
                    };

                // Open authorizations report; deletes the previous BatchOpenAuth.txt before the
                // request.
                case 'a':            // Open Authorizations Report
                    {
                        if (File.Exists("BatchOpenAuth.txt"))
                        {
                            File.Delete("BatchOpenAuth.txt");
                        }
                        request.Transaction = new PosRequestVer10Transaction();
                        PosReportOpenAuthsReqType t = new PosReportOpenAuthsReqType();
                        request.Transaction.Item = t;
                        request.Transaction.ItemElementName = ItemChoiceTypePosRequestVer10Transaction.ReportOpenAuthsReq;
                        break;
                    };

                // Batch history for the last 30 days ending now in UTC; both bounds are computed
                // from separate calls to DateTime.Now, so they can differ by a few ticks.
                case 'h':         // History Report
                    {
                        if (File.Exists("BatchHistory.txt"))
                        {
                            File.Delete("BatchHistory.txt");
                        }
                        request.Transaction = new PosRequestVer10Transaction();
                        PosReportBatchHistoryReqType t = new PosReportBatchHistoryReqType();
                        request.Transaction.Item = t;
                        request.Transaction.ItemElementName = ItemChoiceTypePosRequestVer10Transaction.ReportBatchHistoryReq;

                        t.RptEndUtcDT = DateTime.Now.ToUniversalTime();
                        t.RptEndUtcDTSpecified = true;
                        t.RptStartUtcDT = DateTime.Now.ToUniversalTime().AddDays(-30);
                        t.RptStartUtcDTSpecified = true;
                        break;
                    };

                // Transaction detail report for the id placed in the record from the -t argument.
                case 't':    // Transaction Detail Report
                    {
                        if (File.Exists("TrDetail.txt"))
                        {
                            File.Delete("TrDetail.txt");
                        }
                        request.Transaction = new PosRequestVer10Transaction();
                        PosReportTxnDetailReqType t = new PosReportTxnDetailReqType();
                        request.Transaction.Item = t;
                        request.Transaction.ItemElementName = ItemChoiceTypePosRequestVer10Transaction.ReportTxnDetailReq;
                        t.TxnId = tr.Req_GetTxID();
                        break;
                    };

                // Activity report over the same 30-day UTC window as the history report, after
                // deleting the previous Activity.txt.
                case 'v':          // Activity Report
                    {
                        if (File.Exists("Activity.txt"))
                        {
                            File.Delete("Activity.txt");
                        }

                        request.Transaction = new PosRequestVer10Transaction();
                        PosReportActivityReqType t = new PosReportActivityReqType();
                        request.Transaction.Item = t;
                        request.Transaction.ItemElementName = ItemChoiceTypePosRequestVer10Transaction.ReportActivityReq;
                        t.RptEndUtcDT = DateTime.Now.ToUniversalTime();
                        t.RptEndUtcDTSpecified = true;
                        t.RptStartUtcDT = DateTime.Now.ToUniversalTime().AddDays(-30);
                        t.RptStartUtcDTSpecified = true;
                        break;
                    };



                // Any other letter leaves Transaction null; the request still goes out with only
                // the header.
                default: break;
            }
            // The returned wrapper holds the Ver10 request built above in its Item.
            return posRequest;  // return the request object
        }

        /// <summary>
        /// Converts the gateway reply into the response record and writes it to sOutputFile. A null
        /// reply becomes an "ER" Communication Error record. Gateway code 0 is checked against the
        /// expected response type for the request letter. Any other code becomes an "ER" record
        /// whose message names the code. Report types also write their text file only in the
        /// matching success case.
        /// </summary>
        private static void ProcessResponse(PosRequest req, PosResponse rsp)
        {
            // In transaction mode, the terminal number is echoed and the message type is the
            // request's plus 10; for example, a request type of 5 produces a response type of 15.
            // Report mode has no source record for these values.
            if (!bReport)
            {
                trr.PutTerminalNumber(tr.GetTerminalNumber());
                trr.PutMessageType(tr.GetMessageType() + 10);
            }
            // The status value 2 is set for every outcome, including errors.
            trr.PutMessageStatus(2);
            // Process returned null, so there is no header to read; the record is written here and
            // the method returns before any response field is accessed.
            if (rsp == null)
            {
                log.Append("No response from Process");
                trr.Rsp_PutAuthorizationCode("ER");
                trr.Rsp_PutAuthorizationMessage("Communication Error");
                Rsp_PutTerminalRecord(trr.GetTerminalRecord());
                return;
            }
            // The Ver10 item is read unconditionally, so a non-null response is assumed to carry
            // it.
            PosResponseVer10 response10 = rsp.Item;
 
            // Code 0 is success at the gateway level; individual card results are still in the
            // transaction body.
            if (response10.Header.GatewayRspCode == 0) // Valid response
            {
                // The gateway transaction id is stored for every successful reply, so a later
                // edit, void or detail report can reference it.
                trr.Rsp_PutTxID(response10.Header.GatewayTxnId);
                Boolean bCheck = true;
                // Switches on the request's letter, not on the response, so the reply must match
                // what was asked; bCheck records a mismatch.
                switch (tr.Req_GetAuthorizationType())    // handles each transaction type
                {
                    // Card transactions read the auth status body: the first two characters of
                    // RspText become the authorization code and the full text becomes the message.
                    case 'S':
                        if (response10.Transaction.ItemElementName != ItemChoiceTypePosResponseVer10Transaction.CreditSaleRsp)
                        {
                            bCheck = false;
                        }
                        else
                        {
                            AuthRspStatusType status = (AuthRspStatusType)response10.Transaction.Item;
                            // For example, an RspText of "APPROVAL" gives the code "AP"; RspText
                            // must hold at least two characters or Substring throws.
                            trr.Rsp_PutAuthorizationCode(status.RspText.Substring(0, 2));
                            trr.Rsp_PutAuthorizationMessage(status.RspText);
                            // AuthCode is converted with ToString, which requires it to be
                            // non-null on this path.
                            trr.Rsp_PutAuthorizationNumber(status.AuthCode.ToString());
                            // The reference number is stored as the authorization response image
                            // field.
                            trr.Rsp_PutAuthResponseImage(status.RefNbr);
                        };
                        break;
                    case 'D':
                        if (response10.Transaction.ItemElementName != ItemChoiceTypePosResponseVer10Transaction.DebitSaleRsp)
                        {
                            bCheck = false;
                        }
                        else
                        {
                            AuthRspStatusType status = (AuthRspStatusType)response10.Transaction.Item;
                            trr.Rsp_PutAuthorizationCode(status.RspText.Substring(0, 2));
                            trr.Rsp_PutAuthorizationMessage(status.RspText);
                            trr.Rsp_PutAuthorizationNumber(status.AuthCode.ToString());
                            trr.Rsp_PutAuthResponseImage(status.RefNbr);
                        };
                        break;
                    case 'E':
                        if (response10.Transaction.ItemElementName != ItemChoiceTypePosResponseVer10Transaction.DebitReturnRsp)
                        {
                            bCheck = false;
                        }
                        else
                        {
                            AuthRspStatusType status = (AuthRspStatusType)response10.Transaction.Item;
                            trr.Rsp_PutAuthorizationCode(status.RspText.Substring(0, 2));
                            trr.Rsp_PutAuthorizationMessage(status.RspText);
                            trr.Rsp_PutAuthorizationNumber(status.AuthCode.ToString());
                            trr.Rsp_PutAuthResponseImage(status.RefNbr);
                        };
                        break;
                    case 'C':
                    case ' ':
                        if (response10.Transaction.ItemElementName != ItemChoiceTypePosResponseVer10Transaction.CreditAuthRsp)
                        {
                            bCheck = false;
                        }
                        else
                        {
                            AuthRspStatusType status = (AuthRspStatusType)response10.Transaction.Item;
                            trr.Rsp_PutAuthorizationCode(status.RspText.Substring(0, 2));
                            trr.Rsp_PutAuthorizationMessage(status.RspText);
                            trr.Rsp_PutAuthorizationNumber(status.AuthCode.ToString());
                            trr.Rsp_PutAuthResponseImage(status.RefNbr);
                        };
                        break;
                    // Offline, add-to-batch, return, edit, void and report replies carry no auth
                    // status body here, so the code is fixed at "AP" and the gateway header
                    // message and code fill the other fields.
                    case 'P':
                        if (response10.Transaction.ItemElementName != ItemChoiceTypePosResponseVer10Transaction.CreditOfflineAuthRsp)
                        {
                            bCheck = false;
                        }
                        else
                        {
                            trr.Rsp_PutAuthorizationCode("AP");
                            trr.Rsp_PutAuthorizationMessage(response10.Header.GatewayRspMsg);
                            // On this path the header code is always 0, so the stored number is
                            // "0".
                            trr.Rsp_PutAuthorizationNumber(response10.Header.GatewayRspCode.ToString());
                        };
                        break;
                    case 'Q':
                        if (response10.Transaction.ItemElementName != ItemChoiceTypePosResponseVer10Transaction.CreditOfflineSaleRsp)
                        {
                            bCheck = false;
                        }
                        else
                        {
                            trr.Rsp_PutAuthorizationCode("AP");
                            trr.Rsp_PutAuthorizationMessage(response10.Header.GatewayRspMsg);
                            trr.Rsp_PutAuthorizationNumber(response10.Header.GatewayRspCode.ToString());
                        };
                        break;
                    case 'F':
                        if (response10.Transaction.ItemElementName != ItemChoiceTypePosResponseVer10Transaction.CreditAddToBatchRsp)
                        {
                            bCheck = false;
                        }
                        else
                        {
                            trr.Rsp_PutAuthorizationCode("AP");
                            trr.Rsp_PutAuthorizationMessage(response10.Header.GatewayRspMsg);
                            trr.Rsp_PutAuthorizationNumber(response10.Header.GatewayRspCode.ToString());
                        };
                        break;
                     case 'R':
                        if (response10.Transaction.ItemElementName != ItemChoiceTypePosResponseVer10Transaction.CreditReturnRsp)
                        {
                            bCheck = false;
                        }
                        else
                        {
                            trr.Rsp_PutAuthorizationCode("AP");
                            trr.Rsp_PutAuthorizationMessage(response10.Header.GatewayRspMsg);
                            trr.Rsp_PutAuthorizationNumber(response10.Header.GatewayRspCode.ToString());
                        };
                        break;
                    case 'A':
                        if (response10.Transaction.ItemElementName != ItemChoiceTypePosResponseVer10Transaction.CreditTxnEditRsp)
                        {
                            bCheck = false;
                        }
                        else
                        {
                            trr.Rsp_PutAuthorizationCode("AP");
                            trr.Rsp_PutAuthorizationMessage(response10.Header.GatewayRspMsg);
                            trr.Rsp_PutAuthorizationNumber(response10.Header.GatewayRspCode.ToString());
                        };
                        break;
                    case 'V':
                        if (response10.Transaction.ItemElementName != ItemChoiceTypePosResponseVer10Transaction.CreditVoidRsp)
                        {
                            bCheck = false;
                        }
                        else
                        {
                            trr.Rsp_PutAuthorizationCode("AP");
                            trr.Rsp_PutAuthorizationMessage(response10.Header.GatewayRspMsg);
                            trr.Rsp_PutAuthorizationNumber(response10.Header.GatewayRspCode.ToString());
                        };
                        break;
                    // Batch summary: after recording "AP", writes one block per card type into
                    // BatchSummary.txt.
                    case 's':
                        if (response10.Transaction.ItemElementName != ItemChoiceTypePosResponseVer10Transaction.ReportBatchSummaryRsp)
                        {
                            bCheck = false;
                        }
                        else
                        {
                            trr.Rsp_PutAuthorizationCode("AP");
                            trr.Rsp_PutAuthorizationMessage(response10.Header.GatewayRspMsg);
                            trr.Rsp_PutAuthorizationNumber(response10.Header.GatewayRspCode.ToString());                          
                            // CreateText creates or overwrites the file and the using block
                            // flushes and closes it even if formatting throws.
                            using (StreamWriter outputFile = File.CreateText("BatchSummary.txt"))
                            {
                                PosReportBatchSummaryRspType summ = (PosReportBatchSummaryRspType)response10.Transaction.Item;
                                DateTime now = System.DateTime.Now;
                                // The timestamp is local run time; the batch open time is
                                // converted from UTC to local time on the next line.
                                outputFile.WriteLine("Batch Summary for Batch ID {0}  {1}", summ.Header.BatchId,now);
                                outputFile.WriteLine("Start Date/Time {0}", summ.Header.OpenUtcDT.ToLocalTime());
                                outputFile.WriteLine("# Card Types {0}", summ.Details.Length);
                                // Details is read without a null check, so an empty summary with
                                // no Details array would throw here.
                                for (int j = 0; j < summ.Details.Length; j++)
                                {
                                    // Alignment specifiers pad the columns: {0,-8} left-aligns the
                                    // card type in 8 characters, {1,8:C} right-aligns a currency
                                    // amount in 8, and {2,5} right-aligns a count in 5.
                                    String ss = " Type Card {0,-8} $ Total {1,8:C} # Total {2,5}\n" +
                                                "  $ Credit {3,8:C} # Credit  {4,5} $ Debit {5,8:C} # Debit {6,5}" +
                                                "  $ Return {7,8:C} # Return {8,5} $ Sale {9,8:C} # Sale {10,5} $ Gratuity {11,5}";
                                    outputFile.WriteLine(ss,
                                        summ.Details[j].CardType,
                                        summ.Details[j].TotalAmt,
                                        summ.Details[j].TotalCnt,
                                        summ.Details[j].CreditAmt,
                                        summ.Details[j].CreditCnt,
                                        summ.Details[j].DebitAmt,
                                        summ.Details[j].DebitCnt,
                                        summ.Details[j].ReturnAmt,
                                        summ.Details[j].ReturnCnt,
                                        summ.Details[j].SaleAmt,
                                        summ.Details[j].SaleCnt,
                                        summ.Details[j].TotalGratuityAmtInfo);
                                }
                            }
                        };
                        break;
                    // Batch detail: one block per transaction in the batch written to
                    // BatchDetail.txt.
                    case 'd':
                        if (response10.Transaction.ItemElementName != ItemChoiceTypePosResponseVer10Transaction.ReportBatchDetailRsp)
                        {
                            bCheck = false;
                        }
                        else
                        {
                            trr.Rsp_PutAuthorizationCode("AP");
                            trr.Rsp_PutAuthorizationMessage(response10.Header.GatewayRspMsg);
                            trr.Rsp_PutAuthorizationNumber(response10.Header.GatewayRspCode.ToString());
                            // Overwrites any existing BatchDetail.txt; GetReq already deleted it
                            // before the request.
                            using (StreamWriter outputFile = File.CreateText("BatchDetail.txt"))
                            {
                                PosReportBatchDetailRspType detail = (PosReportBatchDetailRspType)response10.Transaction.Item;
                                DateTime now = System.DateTime.Now;
                                outputFile.WriteLine("Batch Detail for Batch ID {0}  {1}", detail.Header.BatchId, now);
                                outputFile.WriteLine("Start Date/Time {0}", detail.Header.OpenUtcDT.ToLocalTime());
                                outputFile.WriteLine("# Card Types {0}", detail.Details.Length);
                                for (int j = 0; j < detail.Details.Length; j++)
                                {
                                    String ss = " TxnID {0} Type Card {1,-8} $ Auth {2,8:C} Auth Code {3,6} " +
                                                " AVSRsltCode {4,5:C} Zip {5:9} Card Swiped {6} \n" +
                                                "$ Gratuity {7,8:C} Card No {8,15}  Response code {9,8:C} Response Text{10,20}\n" +
                                                " $ Settlement {11,8:C} TxnStatus {12,5} \nDate Time {13}";
                                    outputFile.WriteLine(ss,
                                        detail.Details[j].GatewayTxnId,
                                        detail.Details[j].CardType,
                                        detail.Details[j].AuthAmt,
                                        detail.Details[j].AuthCode,
                                        detail.Details[j].AVSRsltCode,
                                        detail.Details[j].CardHolderZip,
                                        detail.Details[j].CardSwiped,
                                        detail.Details[j].GratuityAmtInfo,
                                        detail.Details[j].MaskedCardNbr,
                                        detail.Details[j].RspCode,
                                        detail.Details[j].RspText,
                                        detail.Details[j].SettlementAmt,
                                        detail.Details[j].TxnStatus,
                                        detail.Details[j].TxnUtcDT.ToLocalTime());
                                }
                            }
                        };
                        break;
                    // Open authorizations: writes the merchant header, then either a no-data
                    // notice or one block per open authorization.
                    case 'a':
                        if (response10.Transaction.ItemElementName != ItemChoiceTypePosResponseVer10Transaction.ReportOpenAuthsRsp)
                        {
                            bCheck = false;
                        }
                        else
                        {
                            trr.Rsp_PutAuthorizationCode("AP");
                            trr.Rsp_PutAuthorizationMessage(response10.Header.GatewayRspMsg);
                            trr.Rsp_PutAuthorizationNumber(response10.Header.GatewayRspCode.ToString());
                            using (StreamWriter outputFile = File.CreateText("BatchOpenAuth.txt"))
                            {
                                PosReportOpenAuthsRspType auth = (PosReportOpenAuthsRspType)response10.Transaction.Item;

                                DateTime now = System.DateTime.Now;
                                outputFile.WriteLine("Auth Open for {0}   {1}", auth.Header.MerchName, now);

                                // A null Details array is treated as an empty report rather than
                                // an error.
                                if (auth.Details == null)
                                {
                                    outputFile.WriteLine("\n No Data Returned!\n\n There may not be any authorizations to show.");
                                }
                                else
                                {
 
                                    outputFile.WriteLine("# Card Types {0}", auth.Details.Length);
                                    for (int j = 0; j < auth.Details.Length; j++)
                                    {
                                        String ss = " TxnID {0} Type Card {1,-8} $ Auth {2,8:C} Auth Code {3,6}\n" +
                                                    "  AVSRsltCode {4,5:C} Zip {5:5} Card Swiped {6} $ Gratuity {7,8:C} Card No {8,15}  "+
                                                    "Response code {9,8:C} Response Text{10,20} $ Sale Ret Ind {11} TxnStatus {12,5} \nDate Time {13}";
                                        outputFile.WriteLine(ss,
                                            auth.Details[j].GatewayTxnId,
                                            auth.Details[j].CardType,
                                            auth.Details[j].AuthAmt,
                                            auth.Details[j].AuthCode,
                                            auth.Details[j].AVSRsltCode,
                                            auth.Details[j].CardHolderZip,
                                            auth.Details[j].CardSwiped,
                                            auth.Details[j].GratuityAmtInfo,
                                            auth.Details[j].MaskedCardNbr,
                                            auth.Details[j].RspCode,
                                            auth.Details[j].RspText,
                                            auth.Details[j].SaleReturnInd,
                                            auth.Details[j].TxnStatus,
                                            auth.Details[j].TxnUtcDT.ToLocalTime());
                                    }
                                }
                            }
                        };
                        break;
                    // Batch history: one block per batch in the 30-day window requested by GetReq,
                    // with open and close times converted to local time.
                    case 'h':
                        if (response10.Transaction.ItemElementName != ItemChoiceTypePosResponseVer10Transaction.ReportBatchHistoryRsp)
                        {
                            bCheck = false;
                        }
                        else
                        {
                            trr.Rsp_PutAuthorizationCode("AP");
                            trr.Rsp_PutAuthorizationMessage(response10.Header.GatewayRspMsg);
                            trr.Rsp_PutAuthorizationNumber(response10.Header.GatewayRspCode.ToString());
                            // History rows are written without a null check on Details, unlike the
                            // open-authorizations and activity reports.
                            using (StreamWriter outputFile = File.CreateText("BatchHistory.txt"))
                            {
                                PosReportBatchHistoryRspType history = (PosReportBatchHistoryRspType)response10.Transaction.Item;
                                DateTime now = System.DateTime.Now;
                                outputFile.WriteLine("Batch History for {0}  Batch Count {1}  {2}",
                                    history.Header.MerchName, history.Header.BatchCnt, now);

                                for (int j = 0; j < history.Details.Length; j++)
                                {
                                    String ss = " BatchID {0} BatchSeqNbr {1} BatchStatus {2} BatchTxnAmt {3} BatchTxnCnt {4}\n" +
                                                "   CloseTxnID {5} CloseUtcDT {6}\n    OpenTxnID {7} OpenUtcDT  {8} ";
                                    outputFile.WriteLine(ss,
                                        history.Details[j].BatchId,
                                        history.Details[j].BatchSeqNbr,
                                        history.Details[j].BatchStatus,
                                        history.Details[j].BatchTxnAmt,
                                        history.Details[j].BatchTxnCnt,
                                        history.Details[j].CloseTxnId,
                                        history.Details[j].CloseUtcDT.ToLocalTime(),
                                        history.Details[j].OpenTxnId,
                                        history.Details[j].OpenUtcDT.ToLocalTime());
                                }
                            }
                        };
                        break;
                    // Transaction detail: two WriteLine calls, the first for the gateway-level
                    // fields and the second for the card data fields.
                    case 't':
                        if (response10.Transaction.ItemElementName != ItemChoiceTypePosResponseVer10Transaction.ReportTxnDetailRsp)
                        {
                            bCheck = false;
                        }
                        else
                        {
                            trr.Rsp_PutAuthorizationCode("AP");
                            trr.Rsp_PutAuthorizationMessage(response10.Header.GatewayRspMsg);
                            trr.Rsp_PutAuthorizationNumber(response10.Header.GatewayRspCode.ToString());
                            using (StreamWriter outputFile = File.CreateText("TrDetail.txt"))
                            {
                                PosReportTxnDetailRspType detail = (PosReportTxnDetailRspType)response10.Transaction.Item;
                                DateTime now = System.DateTime.Now;
                                // The trailing numbers in the comments match the placeholder
                                // indexes; the last two arguments are {10} and {11} even though
                                // they are unnumbered.
                                outputFile.WriteLine("Transaction Detail {0} for TxID {1} Site {2}  Merch {3} Device {4} User {5}\n" +
                                    "    Service {6}  GatewayRspCode {7} GatewayRspMsg {8}\n" +
                                    "    Req Date/Time {9}  Rsp Date/Time {10} Orig TxID {11}",
                                    now,             //0
                                    detail.GatewayTxnId,      //1
                                    detail.SiteId,            //2
                                    detail.MerchName,         //3
                                    detail.DeviceId,          //4
                                    detail.UserName,          //5
                                    detail.ServiceName,       //6
                                    detail.GatewayRspCode,     //7 
                                    detail.GatewayRspMsg,      //8 
                                    detail.ReqUtcDT.ToLocalTime(),   //9
                                    detail.RspUtcDT.ToLocalTime(),
                                    detail.OriginalGatewayTxnId);
                                  // The detail body fields come from detail.Data, and 28 arguments
                                  // fill placeholders {0} through {27} in order.
                                  outputFile.WriteLine("    TxnStatus {0} CardType {1} MaskedCardNbr {2}\n" +
                                    "    CardPresent {3}  ReaderPresent {4}  CardSwiped {5}  DebitCreditInd {6} SaleReturnInd {7}\n" +
                                    "    CVVReq {8}  CVVRsltCode {9}\n" +
                                    "    Amt {10} AuthAmt {11} GratuityAmtInfo {12} CashbackAmtInfo {13}\n"    +
                                    "    CardHolderName {14} {15}\n" +
                                    "    CardHolderAddr {16} {17}  {18} {19}  \n" +
                                    "    CardHolderTel / email {20} {21}    AVSRsltCode {22} CPCReq {23} CPCIn{24}\n" +
                                    "    RspCode {25} RspText {26} AuthCode {27}",
                                    detail.Data.TxnStatus,             //0
                                    detail.Data.CardType,              //1
                                    detail.Data.MaskedCardNbr,         //2
                                    detail.Data.CardPresent,           //3
                                    detail.Data.ReaderPresent,         //4
                                    detail.Data.CardSwiped,            //5
                                    detail.Data.DebitCreditInd,        //6
                                    detail.Data.SaleReturnInd,         //7
                                    detail.Data.CVVReq,                //8
                                    detail.Data.CVVRsltCode,           //9
                                    detail.Data.Amt,                   //10
                                    detail.Data.AuthAmt,               //11     
                                    detail.Data.GratuityAmtInfo,        //12
                                    detail.Data.CashbackAmtInfo,        //13
                                    detail.Data.CardHolderFirstName,    //14
                                    detail.Data.CardHolderLastName,     //15
                                    detail.Data.CardHolderAddr,         //16
                                    detail.Data.CardHolderCity,         //17
                                    detail.Data.CardHolderState,        //18
                                    detail.Data.CardHolderZip,          //19
                                    detail.Data.CardHolderPhone,        //20
                                    detail.Data.CardHolderEmail,        //21
                                    detail.Data.AVSRsltCode,            //22
                                    detail.Data.CPCReq,                 //23
                                    detail.Data.CPCInd,                 //24
                                    detail.Data.RspCode,                //25
                                    detail.Data.RspText,                //26
                                    detail.Data.AuthCode);              //27
                            }
                        };
                        break;
                    // Activity: writes the merchant, run time and the report window, then one
                    // block per activity row.
                    case 'v':
                        if (response10.Transaction.ItemElementName != ItemChoiceTypePosResponseVer10Transaction.ReportActivityRsp)
                        {
                            bCheck = false;
                        }
                        else
                        {
                            trr.Rsp_PutAuthorizationCode("AP");
                            trr.Rsp_PutAuthorizationMessage(response10.Header.GatewayRspMsg);
                            trr.Rsp_PutAuthorizationNumber(response10.Header.GatewayRspCode.ToString());
                            using (StreamWriter outputFile = File.CreateText("Activity.txt"))
                            {
                                PosReportActivityRspType detail = (PosReportActivityRspType)response10.Transaction.Item;
                                DateTime now = System.DateTime.Now;
                                outputFile.WriteLine("Activity for {0}  {1} From {2}  To {3}",
                                    detail.Header.MerchName,        //0
                                    now,                            //1
                                    detail.Header.RptStartUtcDT.ToLocalTime(),  //2
                                    detail.Header.RptEndUtcDT.ToLocalTime());   //3
                                // The null check is in the loop condition, so a missing Details
                                // array writes only the header line.
                                for (int j = 0; detail.Details != null && j < detail.Details.Length; j++)
                                {
                                    String ss = " DeviceID {0} UserName {1} ServiceName {2}\n" +
                                                "   Gateway TxnID {3} DateTime {4} Orig Gateway TxnID {5}\n" +
                                                "   Response Code {6} Response Message {7}\n" +
                                                "   Card Number {8} Amount  {9} ";

                                    outputFile.WriteLine(ss, detail.Details[j].DeviceId,
                                        detail.Details[j].UserName,
                                        detail.Details[j].ServiceName,
                                        detail.Details[j].GatewayTxnId, detail.Details[j].TxnUtcDT.ToLocalTime(),
                                        detail.Details[j].OriginalGatewayTxnId, detail.Details[j].GatewayRspCode,
                                        detail.Details[j].GatewayRspMsg, detail.Details[j].MaskedCardNbr,
                                        detail.Details[j].Amt);
                                }
                            }
                        };
                        break;
                    // Batch close: writes the batch id, transaction count and total to
                    // BatchClose.txt; this file is not deleted beforehand, and CreateText
                    // overwrites it.
                    case 'c':    // Batch Close
                        if (response10.Transaction.ItemElementName != ItemChoiceTypePosResponseVer10Transaction.BatchCloseRsp)
                        {
                            bCheck = false;
                        }
                        else
                        {
                            trr.Rsp_PutAuthorizationCode("AP");
                            trr.Rsp_PutAuthorizationMessage(response10.Header.GatewayRspMsg);
                            trr.Rsp_PutAuthorizationNumber(response10.Header.GatewayRspCode.ToString());
                            // Only the batch close summary line is written, stamped with the local
                            // run time.
                            using (StreamWriter outputFile = File.CreateText("BatchClose.txt"))
                            {
                                PosBatchCloseRspType batch= (PosBatchCloseRspType)response10.Transaction.Item;
                                DateTime now = System.DateTime.Now;
                                outputFile.WriteLine("Batch Close {0}  Batch ID {1}  Transactions {2} Total $ {3}",
                                    now, batch.BatchId, batch.TxnCnt, batch.TotalAmt);
                            }
                        }
                        break;
                }
                // A reply of the wrong type overrides any fields set above with "ER" and "Invalid
                // Response"; the transaction id stored earlier stays in the record.
                if (!bCheck)
                {
                    log.Append("Invalid Response (wrong type)");
                    trr.Rsp_PutAuthorizationCode("ER");
                    trr.Rsp_PutAuthorizationMessage("Invalid Response");
                }
            }
            else    // Error response
            {
                // Builds "Gateway Error:  " plus the numeric code, two spaces, the gateway message
                // if present, then the description text; for code 5 with no message this gives
                // "Gateway Error:  5  No current batch".
                String sC = "Gateway Error:  ";
                sC += response10.Header.GatewayRspCode;
                sC += "  ";
                if (response10.Header.GatewayRspMsg != null)
                {
                    sC += response10.Header.GatewayRspMsg;
                }
                // Codes not listed append no description, leaving just the prefix, number and any
                // gateway message.
                switch (response10.Header.GatewayRspCode) 
                {
                    case -2:
                        sC +="Invalid license"; 
                        break;  
                    case -3: 
                        sC +="Inactive license"; 
                        break;  
                    case -4: 
                        sC +="Invalid license"; 
                        break;  
                    case -5: 
                        sC +="Invalid site"; 
                        break;  
                    case -6: 
                        sC +="Inactive site"; 
                        break;  
                    case -7: 
                        sC +="Expired device"; 
                        break;  
                    case -8: 
                        sC +="Invalid device"; 
                        break;  
                    case -9: 
                        sC +="Inactive device"; 
                        break;  
                    case -10:
                        sC +="Expired device"; 
                        break;  
                    case -11: 
                        sC +="Invalid user"; 
                        break;  
                    case -12:
                        sC +="Invalid user password"; 
                        break;  
                    case -13: 
                        sC +="Inactive user"; 
                        break;  
                    case -14: 
                        sC +="Expired user"; 
                        break;  
                    case -15: 
                        sC +="Invalid service"; 
                        break;  
                    case -16: 
                        sC +="Inactive service"; 
                        break;  
                    case -17: 
                        sC +="Expired service"; 
                        break;  
                    case -18: 
                        sC +="Invalid device service"; 
                        break;  
                    case -19: 
                        sC +="Inactive device service"; 
                        break;  
                    case -20: 
                        sC +="Expired device service"; 
                        break;  
                    case -21: 
                        sC +="Unauthorized"; 
                        break;  
                    case 0: 
                        sC +="OK"; 
                        break;  
                    case 1: 
                        sC +="Gateway system error"; 
                        break;  
                    case 2: 
                        sC +="Duplicate transactions"; 
                        break;  
                    case 3: 
                        sC +="Invalid original transaction"; 
                        break;  
                    case 4: 
                        sC +="Transaction already associated with batch"; 
                        break;  
                    case 5: 
                        sC +="No current batch"; 
                        break;  
                    case 6: 
                        sC +="Transaction not associated with batch"; 
                        break;  
                    case 7: 
                        sC +="Invalid report parameters"; 
                        break;  
                    case 8: 
                        sC +="Bad track data"; 
                        break;  
                    case 9: 
                        sC +="No transaction associated with batch"; 
                        break;  
                    case 10: 
                        sC +="Empty report"; 
                        break;  
                    case 11: 
                        sC +="Original transaction not CPC"; 
                        break;  
                    case 12: 
                        sC +="Invalid CPC data"; 
                        break;  
                    case 13: 
                        sC +="Invalid edit data"; 
                        break;  
                    case 14: 
                        sC +="Invalid card number"; 
                        break;  
                    case 15: 
                        sC +="Batch close in progress"; 
                        break;  
                }

                // The same error text is logged and stored in the record as the authorization
                // message.
                log.Append(sC);
                trr.Rsp_PutAuthorizationCode("ER");
                trr.Rsp_PutAuthorizationMessage(sC);
            }
            // Every non-null reply ends here, so the output file is written for success,
            // mismatched type and gateway error alike.
            Rsp_PutTerminalRecord(trr.GetTerminalRecord());
        }

    }
}
