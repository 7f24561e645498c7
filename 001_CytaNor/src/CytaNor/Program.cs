/*
 * Runs a polling loop that reads one fixed-length terminal record from the input file named by the
 * first argument, sends it as a payment request through the Vxn engine, and writes one
 * fixed-length reply record to the output file named by the second argument. Main reads its
 * settings through CRegRead and initializes Vxn once. It then registers with Vxn before handling a
 * record, and keeps doing so until registration succeeds. The record's request type code picks a
 * ccRequest format method, and ErrorCode maps the Vxn result. On success ccResponse parses the
 * reply into the shared toRegister record, and Rsp_PutTerminalRecord writes it out.
 * Req_GetTerminalRecord deletes or renames the input file after opening it, so each record is
 * handled once.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

using Vxn_NS;
using ccRequest_NS;
using ccResponse_NS;
using RegRead;
using TerminalRecord;
using log_NS;

namespace CytaNor
{
    class Program
    {

        /// <summary>
        /// Path of the request file polled by Req_GetTerminalRecord, taken from the first argument.
        /// </summary>
        private static string sInputFile;
        /// <summary>
        /// Path of the reply file; Rsp_PutTerminalRecord recreates it for every reply, so it only
        /// ever holds the newest record.
        /// </summary>
        private static string sOutputFile;
        private static HLog log;
        /// <summary>
        /// When true, the consumed input file is renamed with an "old" suffix instead of deleted;
        /// Main sets it to false.
        /// </summary>
        private static bool bDebug;

        static void Main(string[] args)
        {
            // Starts at -1 so the first record triggers registration. Once ProcessRegistration
            // returns 0 it stays 0, because transaction results go into tranErrorNumber instead,
            // so registration is not repeated.
            int errorNumber = -1;
            string sErrorText = "";

            log = new HLog();
            log.nameLog = "DrameMex";
            // Supplies the log setting, the Mid and Tid values and the two URLs used below;
            // RegRead must run before any of the Get calls.
            CRegRead regRead = new CRegRead();

            regRead.RegRead();
            log.setLog(regRead.GetLog());
            log.Append("\n--- Credit Card Client Test ---\n");

            /*--- Create instances ---*/
            byte[] terminalRecord = new byte[CTerminalRec.RecordLength];
            // Wraps one byte buffer so that each polled record is loaded into the same instance
            // through PutTerminalRecord.
            CTerminalRec regiTerminalRec = new CTerminalRec(terminalRecord);
            // Reply record, one instance reused for every request, so any field not written on a
            // pass keeps its value from an earlier reply.
            CTerminalRec toRegister = new CTerminalRec();

            bool bRetry;
            bool bResend = false;
            bool bDebit = false;

            // The resend cases in the switch below are 'Z', 'z' and 'y'. Each request case stores
            // one of them here, so a resend pass formats a void of the matching kind.
            char saveReqType = 'Z';  // Do not resend void unless instructed
            char sReqType;

            Console.BackgroundColor = ConsoleColor.Black;
            Console.ForegroundColor = ConsoleColor.White;


            /*--- Input / Output File names ---*/
            if (args.Length >= 2)
            {
                sInputFile = args[0];
                sOutputFile = args[1];
            }
            else
            {
                // With fewer than two arguments Main returns without logging a reason or writing
                // any reply.
                return;
            }

            bDebug = false;
            bool bWait = false;

            // The third argument is upper-cased before comparing, so -wait also works; when set,
            // Main waits for a key press after each reply is written.
            if (args.Length > 2 && args[2].ToUpper() == "-WAIT")
            {
                bWait = true;
            }

            ccRequest request = new ccRequest();
            ccResponse response = new ccResponse();

            // The request's ISO formatter is given the same log setting as the program log.
            request.iso.SetLogging(regRead.GetLog());

            /*--- Init VXN ---*/
            Vxn vxn = new Vxn();   // VXN Engine
            // Did is left empty, and the other identifiers and both URLs come from regRead.
            // InitVXN runs once, before the loop; registration happens later, per record.
            vxn.Did = "";
            vxn.Mid = regRead.GetMid();
            vxn.Tid = regRead.GetTid();
            vxn.PrimarySDCURL = regRead.GetPurl();
            vxn.SecondarySDCURL = regRead.GetSurl();
            log.Append("\nInitialize Vxn");

            vxn.InitVXN();

            log.Append("\nVxn OK");

            while (true)        // Main Processing Loop
            {
                // Cleared for each new record so a resend state left by the previous record cannot
                // reach the switch.
                bResend = false;

                // A null result means no complete record was available, so the loop sleeps 500 ms
                // and polls again.
                if ((terminalRecord = Req_GetTerminalRecord()) != null)
                {
                    regiTerminalRec.PutTerminalRecord(terminalRecord);
                }
                else
                {
                    Thread.Sleep(500);
                    continue;
                }

                // Registration runs only while errorNumber is nonzero, which means before the
                // first success or after a failed attempt on an earlier record.
                if (errorNumber != 0)
                {
                    DateTime t1;
                    t1 = DateTime.Now;
                    TimeSpan span;
                    bRetry = true;              // Wait up to 30 seconds
                    while (true)
                    {
                        // Elapsed time is checked before each attempt, so at least one
                        // ProcessRegistration call is always made. Attempts stop after 30 seconds,
                        // on success, or at the first code that ErrorCode marks as not retryable.
                        span = DateTime.Now - t1;
                        double dMS;
                        dMS = span.TotalMilliseconds;
                        if (dMS > 30000.0)
                        {
                            break;
                        }
                        errorNumber = vxn.ProcessRegistration();

                        if (errorNumber == 0)
                        {
                            break;
                        }

                        // Example: code 59 gives "VXN: 59 MID or TID not correct" with bRetry
                        // false, which ends the loop at once. Code 8 sets bRetry true, so the loop
                        // sleeps one second and tries again.
                        ErrorCode(errorNumber, ref sErrorText, ref bRetry);
                        log.Append(string.Format("ProcessRegistration {0}... {1}", errorNumber, sErrorText));
                        if (!bRetry)
                        {
                            break;
                        }
                        Thread.Sleep(1000);
                    }
                }

                // Registration failed, so the record is answered with code ER and the last error
                // text. errorNumber stays nonzero, so the next record tries registration again.
                if (errorNumber != 0)
                {
                    toRegister.Rsp_PutAuthorizationMessage(sErrorText);
                    toRegister.Rsp_PutAuthorizationCode("ER");
                    toRegister.PutTerminalNumber(regiTerminalRec.GetTerminalNumber());
                    // Every reply path in Main writes these same message type and status values.
                    toRegister.PutMessageType(13);
                    toRegister.PutMessageStatus(2);
                    Rsp_PutTerminalRecord(toRegister.GetTerminalRecord());
                }
                else
                {
                    // The authorization type character from the record chooses the request format
                    // in the switch below.
                    sReqType = regiTerminalRec.Req_GetAuthorizationType();
                    bDebit = false;
                    int tranErrorNumber;
                    string sTranErrorText;
                    try
                    {
                        // Up to four passes. The first pass sends the request, and each pass after
                        // a 200–299 result resends, after a 30-second wait, using saveReqType.
                        for (int loop = 0; loop < 4; loop++)
                        {
                            // On a resend pass the saved code replaces the request type. For
                            // example, a Sale ('S') answered with code 200 is resent as 'Z', which
                            // calls FormatVoid with bResend true.
                            if (bResend)
                            {
                                sReqType = saveReqType;
                            }

                            switch (sReqType)
                            {
                                case 'S':       // Sale
                                        request.FormatSale(regiTerminalRec, regRead);
                                        request.sVoidType = "1";
                                        saveReqType = 'Z';
                                        break;
                                case ' ':       // Auth only
                                case '\0':
                                case 'C':       // Pre-Auth
                                        request.FormatPreAuth(regiTerminalRec, regRead);
                                        request.sVoidType = "0";
                                        saveReqType = 'Z';
                                        break;
                                case 'P':       // Voice Authorization
                                        request.FormatVoiceAuth(regiTerminalRec, regRead);
                                        request.sVoidType = "0";
                                        saveReqType = 'Z';
                                        break;
                                case 'F':       // Auth send Correction
                                        request.FormatCapture(regiTerminalRec, regRead);
                                        request.sVoidType = "2";
                                        saveReqType = 'Z';
                                        break;
                                case 'R':       // Return
                                        request.FormatReturn(regiTerminalRec, regRead);
                                        request.sVoidType = "1";
                                        saveReqType = 'Z';
                                        break;
                                case 'V':       // Void pre-auth
                                        request.sVoidType = "2";
                                        request.FormatVoid(regiTerminalRec, regRead, bResend);
                                        saveReqType = 'Z';
                                        break;
                                case 'K':       // Void Sale
                                        request.sVoidType = "1";
                                        request.FormatVoid(regiTerminalRec, regRead, bResend);
                                        saveReqType = 'Z';
                                        break;
                                case 'L':       // Void Return
                                        request.sVoidType = "0";
                                        request.FormatVoid(regiTerminalRec, regRead, bResend);
                                        saveReqType = 'Z';
                                        break;
                                case 'D':       // Debit Sale
                                        request.FormatDebitAuth(regiTerminalRec, regRead);
                                        request.sVoidType = "1";
                                        bDebit = true;
                                        // Debit requests save 'z' so a resend goes through
                                        // FormatDebitVoid, while EBT requests save 'y' so a resend
                                        // goes through FormatEBTVoid.
                                        saveReqType = 'z';
                                        break;
                                case 'E':       // Debit Return
                                        request.FormatDebitReturn(regiTerminalRec, regRead);
                                        bDebit = true;
                                        request.sVoidType = "1";
                                        saveReqType = 'z';
                                        break;
                                case 'T':       // EBT Sale
                                        request.FormatEBTSale(regiTerminalRec, regRead);
                                        request.sVoidType = "1";
                                        saveReqType = 'y';
                                        break;
                                case 'v':       // Void Debit Sale
                                        request.sVoidType = "2";
                                        request.FormatDebitVoid(regiTerminalRec, regRead, bResend);
                                        bDebit = true;
                                        saveReqType = 'z';
                                        break;
                                case 'b':       // Void EBT Sale
                                        request.FormatEBTVoid(regiTerminalRec, regRead, bResend);
                                        request.sVoidType = "1";
                                        saveReqType = 'y';
                                        break;
                                case 't':       // EBT Return
                                        request.FormatEBTReturn(regiTerminalRec, regRead);
                                        request.sVoidType = "1";
                                        saveReqType = 'y';
                                        break;
                                // The resend cases leave saveReqType unchanged, so a further
                                // resend repeats the same void.
                                case 'Z':       // Resend Void Pre-auth
                                        request.FormatVoid(regiTerminalRec, regRead, bResend);
                                        break;
                                case 'z':       // Resend Void Sale or Return - Debit
                                        request.FormatDebitVoid(regiTerminalRec, regRead, bResend);
                                        bDebit = true;
                                        break;
                                case 'y':       // Resend Void EBT
                                        request.FormatEBTVoid(regiTerminalRec, regRead, bResend);
                                        break;

                                // Any other type code throws, and the catch below answers the
                                // record with ER and this message.
                                default:
                                    throw new Exception(string.Format("Invalid Function Type: {0}", sReqType));
                            }
                            // The formatted request bytes are handed to Vxn before
                            // ProcessTransaction sends them.
                            vxn.BinaryPayload = request.GetReqRecord();
                            tranErrorNumber = -1;
                            /* ---   Process Transaction   --- */
                            tranErrorNumber = vxn.ProcessTransaction();
                            Console.Out.WriteLine(string.Format("ProcessTransaction {0}", tranErrorNumber));
                            log.Append(string.Format("ProcessTransaction {0}", tranErrorNumber));
                            sTranErrorText = "";
                            // bResend is cleared after every send and set again only in the
                            // 200–299 branch. That is how the check after the loop knows that all
                            // four passes ended with a host error.
                            bRetry = false;
                            bResend = false;
                            // Only the text from ErrorCode is used here; whether to resend depends
                            // on the 200–299 range below, not on bRetry.
                            ErrorCode(tranErrorNumber, ref sTranErrorText, ref bRetry);

                            if (tranErrorNumber == 0)     // All is well
                            {
                                // Success path: the raw reply is stored, written to disk by
                                // SaveResponse, then parsed by PostResults, which fills
                                // toRegister's authorization fields. bDebit must be set on
                                // response.iso before PostResults runs.
                                response.SetResponseRec((byte[])vxn.BinaryResponse);
                                response.SaveResponse();
                                toRegister.PutTerminalNumber(regiTerminalRec.GetTerminalNumber());
                                toRegister.PutMessageType(13);
                                toRegister.PutMessageStatus(2);
                                response.iso.bDebit = bDebit;
                                response.PostResults(toRegister);
                                break;
                            }
                            else if ((tranErrorNumber >= 200) && (tranErrorNumber < 300))  // Retry
                            {
                                // Each host error waits 30 seconds before the next pass, so four
                                // host errors in a row take about two minutes before the
                                // Communication loss reply.
                                Thread.Sleep(30000); // 30 seconds
                                bResend = true;
                                continue;
                            }
                            else  // no retry
                            {
                                // Any other nonzero code ends the loop at once with an ER reply
                                // carrying the ErrorCode text, for example "VXN: 01 Authentication
                                // Failed" for code 1.
                                log.Append(sTranErrorText);
                                request.iso.LogError(sTranErrorText);
                                toRegister.Rsp_PutAuthorizationMessage(sTranErrorText);
                                toRegister.Rsp_PutAuthorizationCode("ER");
                                toRegister.PutTerminalNumber(regiTerminalRec.GetTerminalNumber());
                                toRegister.PutMessageType(13);
                                toRegister.PutMessageStatus(2);
                                break;
                            }
                        }

                        // Still true only when the last of the four passes ended with a 200–299
                        // code.
                        if (bResend)      // Broke out of retry loop
                        {
                            log.Append("Communication loss");
                            toRegister.Rsp_PutAuthorizationMessage("Communication loss");
                            toRegister.Rsp_PutAuthorizationCode("ER");
                            toRegister.PutTerminalNumber(regiTerminalRec.GetTerminalNumber());
                            toRegister.PutMessageType(13);
                            toRegister.PutMessageStatus(2);
                        }

                    }
                    catch (Exception e)
                    {
                        // Exceptions thrown while formatting, sending or parsing end up here and
                        // become an ER reply carrying the exception message.
                        string s;
                        s = e.Message;
                        log.Append(s);
                        request.iso.LogError(s);
                        toRegister.Rsp_PutAuthorizationMessage(s);
                        toRegister.Rsp_PutAuthorizationCode("ER");
                        toRegister.PutTerminalNumber(regiTerminalRec.GetTerminalNumber());
                        toRegister.PutMessageType(13);
                        toRegister.PutMessageStatus(2);
                    }
                    // Each record gets exactly one reply write, whichever path above filled
                    // toRegister.
                    Rsp_PutTerminalRecord(toRegister.GetTerminalRecord());
                    if (bWait)
                    {
                        Console.ReadKey();
                    }
                    // Short pause before the input file is polled again.
                    Thread.Sleep(500); // pause check for request
                }
            }
        }


        /// <summary>
        /// Maps a Vxn result code to log text and a retry flag through a fixed table, and always
        /// overwrites both outputs. Codes not listed, including 0, get "VXN: n Other Error" with
        /// bRetry true, so an unlisted code such as 7 counts as retryable.
        /// </summary>
        private static void ErrorCode(int errorNumber, ref string sError, ref bool bRetry)
        {
            //  >= 300                  VXN WHNITE Errors
            //  1..299                  VXN errors
            //  200..299 inclusive      Host Errors

            switch (errorNumber)
            {
                case 1:
                    sError = "VXN: 01 Authentication Failed";
                    bRetry = false;
                    break;
                case 2:
                    sError = "VXN: 02 Invalid Packet ID";
                    bRetry = true;
                    break;
                case 5:
                    sError = "VXN: 05 Invallid Packet ID";
                    bRetry = true;
                    break;
                case 8:
                    sError = "VXN: 08 Network Eror";
                    bRetry = true;
                    break;
                case 9:
                    sError = "VXN: 09 Send Error";
                    bRetry = true;
                    break;
                case 11:
                    sError = "VXN: 11 Timeout Error";
                    bRetry = true;
                    break;
                case 13:
                    sError = "VXN: 13 Authentication Failed";
                    bRetry = false;
                    break;
                case 35:
                    sError = "VXN: 35 Invalid Service Name";
                    bRetry = false;
                    break;
                case 40:
                    sError = "VXN: 40 Service Unavailable";
                    bRetry = false;
                    break;
                case 41:
                    sError = "VXN: 41 XML Error";
                    bRetry = true;
                    break;
                case 42:
                    sError = "VXN: 42 HTTP Error";
                    bRetry = true;
                    break;
                case 43:
                    sError = "VXN: 43 Internet Error";
                    bRetry = true;
                    break;
                case 52:
                    sError = "VXN: 52 Internet Timeout";
                    bRetry = true;
                    break;
                case 53:
                    sError = "VXN: 53 Send Error";
                    bRetry = true;
                    break;
                case 54:
                    sError = "VXN: 54 Receive Error";
                    bRetry = true;
                    break;
                case 55:
                    sError = "VXN: 55 Retry Registration";
                    bRetry = true;
                    break;
                case 56:
                    sError = "VXN: 56 Duplicate Registration";
                    bRetry = false;
                    break;
                case 57:
                    sError = "VXN: 57 Registration Failed";
                    bRetry = false;
                    break;
                case 58:
                    sError = "VXN: 58 Access Denied";
                    bRetry = false;
                    break;
                case 59:
                    sError = "VXN: 59 MID or TID not correct";
                    bRetry = false;
                    break;
                case 60:
                    sError = "VXN: 60 Data not in provisioning database";
                    bRetry = false;
                    break;
                case 200:
                    sError = "VXN: 200 Host Busy";
                    bRetry = true;
                    break;
                case 201:
                    sError = "VXN: 201 Host Unavailable";
                    bRetry = true;
                    break;
                case 202:
                    sError = "VXN: 202 Host Connect Error";
                    bRetry = true;
                    break;
                case 203:
                    sError = "VXN: 203 Host Drop";
                    bRetry = true;
                    break;
                case 204:
                    sError = "VXN: 204 Host Comm Error";
                    bRetry = true;
                    break;
                case 205:
                    sError = "VXN: 205 No Response";
                    bRetry = true;
                    break;
                case 206:
                    sError = "VXN: 206 Host Send Error";
                    bRetry = true;
                    break;
                case 405:
                    sError = "VXN: 405 Timeout";
                    bRetry = true;
                    break;
                case 505:
                    sError = "VXN: 505 Network Error";
                    bRetry = true;
                    break;
                default:
                    sError = string.Format("VXN: {0} Other Error", errorNumber);
                    bRetry = true;
                    break;

            }
        }

        /// <summary>
        /// Lock check code
        /// </summary>
        private static bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                // Opening for read-write with FileShare.None throws an IOException while another
                // handle is open, so success means nothing else holds the file. The stream is
                // closed again at once in finally.
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// Input/Output Files
        /// </summary>
        public static byte[] Req_GetTerminalRecord()
        {
            // Returns one record of exactly CTerminalRec.RecordLength bytes. It returns null when
            // the file is missing, cannot be opened for access reasons, is empty, or is shorter
            // than a record.
            string fileName = sInputFile;

            byte[] record = new byte[CTerminalRec.RecordLength];
            int bytesRead;

            if (File.Exists(fileName))
            {
                FileInfo file = new FileInfo(fileName);

                while (IsFileLocked(file)) Thread.Sleep(500);

                FileStream fs;
                try
                {
                    // An access-denied open returns null and leaves the file in place, so the next
                    // poll tries it again.
                    fs = File.Open(fileName, FileMode.Open);
                }
                catch (UnauthorizedAccessException e)
                {
                    log.Append(string.Format("File Exception Get Terminal Record: {0}", e));
                    return null;
                }
                BinaryReader br = new BinaryReader(fs);

                try
                {
                    // PeekChar returns -1 at end of stream, so an empty file yields null; the
                    // finally block still removes it.
                    if (br.PeekChar() == -1)
                    {
                        return null;
                    }
                    else
                    {

                        // ReadBytes returns fewer bytes at end of file rather than throwing, so
                        // the length check catches a short file. Only the first RecordLength bytes
                        // are read, and any extra bytes are lost when the file is removed.
                        record = br.ReadBytes(CTerminalRec.RecordLength);
                        bytesRead = record.Length;
                        if (bytesRead != CTerminalRec.RecordLength)
                        {
                            return null;
                        }
                        else
                        {
                            return record;
                        }
                    }
                }
                catch (EndOfStreamException)
                {
                    return record;
                }
                finally
                {
                    // Runs on every return after a successful open, deleting the input file (or
                    // renaming it when bDebug is set). A record, complete or short, is therefore
                    // consumed only once.
                    br.Close();
                    fs.Close();
                    if (bDebug)
                    {
                        File.Delete(fileName + "old");
                        File.Move(fileName, fileName + "old");
                    }
                    else
                    {
                        File.Delete(fileName);
                    }
                }
            }
            else
            {
                return null;
            }

        }  // Req_GetTerminalRecord


        public static void Rsp_PutTerminalRecord(byte[] rec)
        {
            string fd = sOutputFile;

            // FileMode.Create truncates any earlier reply, and exactly RecordLength bytes of rec
            // are written.
            using (BinaryWriter tBinWriter = new BinaryWriter(File.Open(fd, FileMode.Create)))
            {
                try
                {
                    tBinWriter.Write(rec, 0, CTerminalRec.RecordLength);
                }
                catch (IOException e)
                {
                    log.Append(string.Format("IO Error: {0}", e));
                }
                finally
                {
                    tBinWriter.Close();
                }
            }
        }  // Rsp_PutTerminalRecord
    }  // Program
}
