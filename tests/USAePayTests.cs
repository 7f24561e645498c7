/*
 * Drives the USAePay executable through a Bridge and checks its replies and batch logs. Approved
 * sends a request and insists on approval, and RefNum reads the reference each approval carries,
 * which captures and voids echo back in the request's acquirer reference field. Batch commands
 * write status and close logs that the tests read back for counts and totals.
 */
using TerminalRecord;
using Xunit;
using static Tests.Bridge;

namespace Tests
{
    public class USAePayTests : System.IDisposable
    {
        public void Dispose() { usaepay.Dispose(); }

        /// <summary>
        /// xUnit builds a new instance, and so a new Bridge, for each Fact and disposes it
        /// afterwards.
        /// </summary>
        readonly Bridge usaepay = new Bridge("USAePay.exe");

        /// <summary>
        /// The reference comes from a reply's acquirer reference data and goes into the same field
        /// of a later request.
        /// </summary>
        static string RefNum(CTerminalRec r) { return r.Req_GetAcqRefData(); }

        CTerminalRec Approved(CTerminalRec req)
        {
            CTerminalRec rsp = usaepay.Send(req);
            Assert.Equal("AP", Code(rsp));
            Assert.Equal(11, rsp.GetMessageType());
            return rsp;
        }

        [Fact]
        public void AuthOnlyKeyedAndSwipedCarryAuthNumberAndReference()
        {
            CTerminalRec keyed = Approved(Request(' ', "$12.50"));
            Assert.Equal("Approved", Message(keyed));
            Assert.Matches("^[0-9]{6}$", AuthNumber(keyed));
            Assert.NotEqual("", RefNum(keyed));
            usaepay.Input = "pos-in";
            CTerminalRec swiped = Approved(Request('C', "8.00", Track2));
            Assert.NotEqual(RefNum(keyed), RefNum(swiped));
        }

        [Fact]
        public void PostAuthEchoesTheRequestsAuthCode()
        {
            CTerminalRec req = Request('P', "20.00");
            req.Put(CTerminalRec.oAuthorizationCode, CTerminalRec.wAuthorizationCode, "654321");
            Assert.Equal("654321", AuthNumber(Approved(req)));
        }

        [Fact]
        public void CaptureFindsTheAuthByReferenceOnce()
        {
            CTerminalRec auth = Approved(Request(' ', "30.00"));
            CTerminalRec capture = Request('F', "33.00");
            capture.Req_PutAcqRefData(RefNum(auth));
            // The capture reply reuses the auth's approval number, and resending the same capture
            // gets ER.
            Assert.Equal(AuthNumber(auth), AuthNumber(Approved(capture)));
            Assert.Equal("ER", Code(usaepay.Send(capture)));
            CTerminalRec blank = Request('F', "");
            // An empty amount still captures; the status total 53.00 matches 33.00 + 20.00, the
            // first capture's amount plus the second auth's.
            blank.Req_PutAcqRefData(RefNum(Approved(Request(' ', "20.00"))));
            Approved(blank);
            usaepay.Run("-s");
            Assert.Contains("53.00", usaepay.Text(@"C:\POS\USAePayBatchStatus.log"));
        }

        [Fact]
        public void VoidOfASaleAndOfACredit()
        {
            CTerminalRec sale = Approved(Request('S', "10.00"));
            CTerminalRec credit = Approved(Request('R', "4.00"));
            CTerminalRec creditVoid = Request('r', "4.00");
            creditVoid.Req_PutAcqRefData(RefNum(sale));
            // A credit void pointing at the sale's reference is refused; only the credit's own
            // reference is accepted.
            Assert.Equal("ER", Code(usaepay.Send(creditVoid)));
            creditVoid.Req_PutAcqRefData(RefNum(credit));
            Approved(creditVoid);
            CTerminalRec saleVoid = Request('V', "10.00");
            saleVoid.Req_PutAcqRefData(RefNum(sale));
            Approved(saleVoid);
            usaepay.Run("-s");
            // With both the sale and the credit voided, the open batch counts no transactions.
            Assert.Contains("Transactions: 0", usaepay.Text(@"C:\POS\USAePayBatchStatus.log"));
        }

        [Fact]
        public void BatchSummaryAndCloseShowTheOpenBatch()
        {
            Approved(Request('S', "10.00"));
            Approved(Request('S', "2.50", Track2));
            Approved(Request('R', "1.00"));
            Approved(Request(' ', "99.00"));
            // A sale sent together with -s runs the summary and writes no out file; the summary
            // counts three transactions and shows 11.50, which matches 10.00 + 2.50 - 1.00.
            usaepay.Send(Request('S', "1.00"), "-s");
            string summary = usaepay.Text(@"C:\POS\USAePayBatchStatus.log");
            Assert.Contains("Batch ID: 1", summary);
            Assert.Contains("Status: Open", summary);
            Assert.Contains("Transactions: 3", summary);
            Assert.Contains("11.50", summary);
            Assert.False(usaepay.Exists("out"));
            // Closing with -b logs the batch as Closed, and the next summary reports an empty
            // batch with ID 2.
            usaepay.Run("-b");
            Assert.Contains("Status: Closed", usaepay.Text(@"C:\POS\USAePayBatchClose.log"));
            usaepay.Run("-s");
            Assert.Contains("Batch ID: 2", usaepay.Text(@"C:\POS\USAePayBatchStatus.log"));
            Assert.Contains("Transactions: 0", usaepay.Text(@"C:\POS\USAePayBatchStatus.log"));
        }

        [Fact]
        public void RefusedCardsAndCredentials()
        {
            CTerminalRec luhn = usaepay.Send(Request('S', "10.00", null, "4111111111111112"));
            // A bad card number comes back as DE here, while a wrong Source Key gives ER below.
            Assert.Equal("DE", Code(luhn));
            Assert.Equal("Invalid card number", Message(luhn));
            CTerminalRec expired = Request('S', "10.00");
            expired.Put(CTerminalRec.oExpirationDate, CTerminalRec.wExpirationDate, "0120");
            Assert.Equal("Card expired", Message(usaepay.Send(expired)));
            usaepay.Setting("qualefen/credit authorization/usaepay", "Source Key", "wrong");
            Assert.Equal("ER", Code(usaepay.Send(Request('S', "10.00"))));
        }

        [Fact]
        public void NoReplyForABadAmountOrAMissingInput()
        {
            // A non-numeric amount draws no reply record at all.
            Assert.Null(usaepay.Send(Request('S', "ten")));
            usaepay.Run("missing", "out");
            Assert.False(usaepay.Exists("out"));
        }
    }
}
