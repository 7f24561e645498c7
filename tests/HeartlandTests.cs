/*
 * Runs the second bridge exe once per request through Bridge.Send, with each test in its own
 * folder and registry copy. Approved checks an AP code, reply type 11 and a non-zero transaction
 * id. Refer links a request to an earlier one by copying only that id. Report sends an empty
 * record with a command-line option and reads the text file the run writes. The tests rely on
 * state that outlasts each run, such as consecutive transaction ids, open authorizations and the
 * batch.
 */
using System;
using TerminalRecord;
using Xunit;
using static Tests.Bridge;

namespace Tests
{
    public class HeartlandTests : IDisposable
    {
        readonly Bridge heartland = new Bridge("HeartlandCreditApplication1.exe");

        public void Dispose() { heartland.Dispose(); }

        /// <summary>
        /// A swiped good card with a PIN block and KSN, but with no KSN extension or date fields.
        /// </summary>
        static CTerminalRec Debit(char type, string amount)
        {
            CTerminalRec r = Request(type, amount, Track2);
            r.Put(CTerminalRec.oPinPadBlock, CTerminalRec.wPinPadBlock, "1A2B3C4D5E6F7A8B");
            r.Put(CTerminalRec.oPinPadKsn, CTerminalRec.wPinPadKsn, "FFFF9876543210E0");
            return r;
        }

        CTerminalRec Approved(CTerminalRec req)
        {
            CTerminalRec rsp = heartland.Send(req);
            Assert.Equal("AP", Code(rsp));
            // 11 is the reply type this bridge writes.
            Assert.Equal(11, rsp.GetMessageType());
            Assert.NotEqual(0, rsp.Req_GetTxID());
            return rsp;
        }

        static CTerminalRec Refer(CTerminalRec req, CTerminalRec earlier)
        {
            req.Req_PutTxID(earlier.Req_GetTxID());
            return req;
        }

        string Report(string option, string file)
        {
            // An empty record plus an option asks for a report instead of a transaction; the reply
            // must still be AP before the file is read.
            CTerminalRec rsp = heartland.Send(new CTerminalRec(), option);
            Assert.Equal("AP", Code(rsp));
            return heartland.Text(file);
        }

        [Fact]
        public void CreditSaleKeyedAndSwiped()
        {
            CTerminalRec keyed = Approved(Request('S', "12.50"));
            Assert.Equal("APPROVAL", Message(keyed));
            Assert.Matches("^[0-9]{6}$", AuthNumber(keyed));
            Assert.Matches("^[0-9]{12}$", Image(keyed));
            CTerminalRec swiped = Approved(Request('S', "7.00", Track2));
            // Ids are consecutive across separate runs: the second one is the first plus one.
            Assert.Equal(keyed.Req_GetTxID() + 1, swiped.Req_GetTxID());
        }

        [Fact]
        public void AuthEditAddToBatchAndOpenAuths()
        {
            CTerminalRec auth = Approved(Request('C', "20.00"));
            // A blank type with a swiped card shows up in the -a report of open authorizations.
            CTerminalRec swiped = Approved(Request(' ', "5.00", Track2));
            Assert.Contains("TxnID " + swiped.Req_GetTxID(), Report("-a", "BatchOpenAuth.txt"));
            Approved(Refer(Request('A', "24.00"), auth));
            Approved(Refer(Request('F', "24.00"), auth));
            string batch = Report("-d", "BatchDetail.txt");
            Assert.Contains("TxnID " + auth.Req_GetTxID(), batch);
            Assert.Contains("24", batch);
            // Once the authorization is in the batch, adding it again gives gateway error 4.
            Assert.StartsWith("Gateway Error:  4", Message(heartland.Send(Refer(Request('F', "24.00"), auth))));
        }

        [Fact]
        public void OfflineAuthAndOfflineSaleAnswerAP()
        {
            CTerminalRec auth = Request('P', "15.00");
            auth.Put(CTerminalRec.oAuthorizationCode, CTerminalRec.wAuthorizationCode, "VOICE1");
            // An offline authorization answers with auth number 0 rather than the code it was
            // sent.
            Assert.Equal("0", AuthNumber(Approved(auth)));
            CTerminalRec sale = Request('Q', "15.00", Track2);
            sale.Put(CTerminalRec.oAuthorizationCode, CTerminalRec.wAuthorizationCode, "VOICE2");
            Approved(sale);
            Assert.Contains("Batch ID 1", Report("-s", "BatchSummary.txt"));
        }

        [Fact]
        public void ReturnVoidAndBatchSummary()
        {
            Approved(Request('S', "30.00"));
            CTerminalRec sale = Approved(Request('S', "10.00"));
            // A return with a positive amount is approved, while one with -5.00 is refused below
            // with error 13.
            Approved(Request('R', "4.00"));
            Approved(Refer(Request('V', ""), sale));
            string summary = Report("-s", "BatchSummary.txt");
            Assert.Contains("# Total     2", summary);
            Assert.Contains("# Return     1", summary);
            Assert.StartsWith("Gateway Error:  13", Message(heartland.Send(Request('R', "-5.00"))));
            // Voiding the same sale a second time gives error 3.
            Assert.StartsWith("Gateway Error:  3  Invalid original transaction", Message(heartland.Send(Refer(Request('V', ""), sale))));
        }

        [Fact]
        public void DebitSaleWithAndWithoutCashBackAndDebitReturn()
        {
            CTerminalRec cashback = Debit('D', "40.00");
            cashback.Put(CTerminalRec.oMoneyBack, CTerminalRec.wMoneyBack, "20.00");
            CTerminalRec sale = Approved(cashback);
            Approved(Debit('D', "10.00"));
            Approved(Debit('E', "5.00"));
            // Start joins its arguments with spaces, so "-t " plus the id reaches the exe as two
            // arguments.
            Assert.Contains("CashbackAmtInfo 20", Report("-t " + sale.Req_GetTxID(), "TrDetail.txt"));
            CTerminalRec noPin = Request('D', "10.00", Track2);
            // With no PIN block the debit sale is answered IN.
            Assert.Equal("IN", Code(heartland.Send(noPin)));
        }

        [Fact]
        public void HistoryActivityAndBatchCloseStartANewBatch()
        {
            Approved(Request('S', "30.00"));
            Approved(Request('R', "5.00"));
            Assert.Contains("CreditSaleReq", Report("-v", "Activity.txt"));
            Report("-c", "BatchClose.txt");
            // The closed batch counts the sale and the return, for a total of 30 − 5 = 25.
            Assert.Contains("Batch ID 1  Transactions 2 Total $ 25", heartland.Text("BatchClose.txt"));
            // Right after the close there is no open batch, so the summary request fails with
            // error 5 until the next sale opens batch 2.
            Assert.StartsWith("Gateway Error:  5", Message(heartland.Send(new CTerminalRec(), "-s")));
            Approved(Request('S', "1.00"));
            Assert.Contains("Batch ID 2", Report("-s", "BatchSummary.txt"));
            string history = Report("-h", "BatchHistory.txt");
            Assert.Contains("Batch Count 2", history);
            Assert.Contains("BatchStatus Open BatchTxnAmt 1.00 BatchTxnCnt 1", history);
            Report("-b", "BatchClose.txt");
        }

        [Fact]
        public void ErrorsGiveERReplies()
        {
            // When the input file is missing, no reply file is written.
            heartland.Run("missing", "out");
            Assert.False(heartland.Exists("out"));
            Assert.Equal("Gateway Error:  14  Invalid card number", Message(heartland.Send(Request('S', "1.00", null, "4111111111111112"))));
            CTerminalRec expired = Request('C', "1.00");
            expired.Put(CTerminalRec.oExpirationDate, CTerminalRec.wExpirationDate, "0120");
            Assert.Equal("EXPIRED CARD", Message(heartland.Send(expired)));
            Assert.Equal("ER", Code(heartland.Send(Request('x', "1.00"))));
            // Each Setting stays in the registry copy, so the bad URL below is tried with the
            // wrong password still in place.
            heartland.Setting("qualefen/credit authorization/heartland", "Password", "wrong");
            Assert.Equal("Gateway Error:  -12  Invalid user password", Message(heartland.Send(Request('S', "1.00"))));
            heartland.Setting("qualefen/credit authorization/heartland", "URL", "not a url");
            CTerminalRec noGateway = heartland.Send(Request('S', "1.00"));
            Assert.Equal("ER", Code(noGateway));
            Assert.Equal("Communication Error", Message(noGateway));
        }
    }
}
