/*
 * Drives the PayMover executable through a Bridge and checks each reply's code, message and
 * fields. Req and Debit build requests keyed by order number, Approved sends one and insists on
 * approval, and Refer links a follow-up to an earlier reply, so tests can chain authorizations,
 * adjustments, captures and voids on one order. Queries read back each payment's state and amounts
 * from the reply message, and batch commands run without a request and are checked through the PPI
 * log.
 */
using System;
using TerminalRecord;
using Xunit;
using static Tests.Bridge;

namespace Tests
{
    public class PayMoverTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each Fact and calls Dispose after it, so every test
        /// drives its own Bridge.
        /// </summary>
        readonly Bridge paymover = new Bridge("PayMover.exe");

        public void Dispose() { paymover.Dispose(); }

        /// <summary>
        /// Builds the request through Request and stamps the order number, which later queries and
        /// follow-ups in the same test reuse to reach the same payment.
        /// </summary>
        static CTerminalRec Req(char type, string amount, string order, string track2 = null)
        {
            CTerminalRec r = Request(type, amount, track2);
            r.Put(CTerminalRec.oOrderNumber, CTerminalRec.wOrderNumber, order);
            return r;
        }

        /// <summary>
        /// Swiped request carrying Track2 plus fixed pin pad key serial and PIN block values, as
        /// the debit tests need.
        /// </summary>
        static CTerminalRec Debit(char type, string amount, string order)
        {
            CTerminalRec r = Req(type, amount, order, Track2);
            r.Put(CTerminalRec.oPinPadKsn, CTerminalRec.wPinPadKsn, "FFFF9876543210E0");
            r.Put(CTerminalRec.oPinPadBlock, CTerminalRec.wPinPadBlock, "1A2B3C4D5E6F7A8B");
            return r;
        }

        /// <summary>
        /// Fails the test unless the reply has code AP and message type 11, then returns the reply
        /// so its fields can be read or passed to Refer.
        /// </summary>
        CTerminalRec Approved(CTerminalRec req)
        {
            CTerminalRec rsp = paymover.Send(req);
            Assert.Equal("AP", Code(rsp));
            Assert.Equal(11, rsp.GetMessageType());
            return rsp;
        }

        // The reference id goes back in a later request at the transaction id's offset.
        static CTerminalRec Refer(CTerminalRec req, CTerminalRec earlier)
        {
            // The request is changed in place and returned, so Refer can wrap Req inline and the
            // result can still be resent as the same object.
            req.Rsp_PutTxIDc(earlier.Req_GetTxIDc());
            return req;
        }

        [Fact]
        public void AuthKeyedAndSwiped()
        {
            CTerminalRec keyed = Approved(Req(' ', "$25.00", "P100"));
            Assert.Equal("Approved", Message(keyed));
            Assert.Matches("^[0-9]{6}$", AuthNumber(keyed));
            Assert.Equal(Image(keyed), keyed.Req_GetTxIDc().Trim());
            Assert.Equal("P100", keyed.Req_PPI_Order_Number());
            paymover.Input = "pos-in";
            Approved(Req('C', "5.00", "P101", Track2));
        }

        [Fact]
        public void SaleThenPaymentQueryShowsStateAndAmounts()
        {
            Approved(Req('S', "30.00", "P200"));
            Assert.Equal("CAPTURED A: 30.00 C: 30.00", Message(Approved(Req('?', "", "P200"))));
            Assert.Equal("ER", Code(paymover.Send(Req('S', "1.00", "P200"))));
        }

        [Fact]
        public void ForceAuthAndForceSaleCarryTheBankApprovalCode()
        {
            CTerminalRec auth = Req('P', "12.00", "P300");
            auth.Put(CTerminalRec.oAuthorizationCode, CTerminalRec.wAuthorizationCode, "AB1234");
            Assert.Equal("AB1234", AuthNumber(Approved(auth)));
            CTerminalRec sale = Req('Q', "12.00", "P301", Track2);
            sale.Put(CTerminalRec.oAuthorizationCode, CTerminalRec.wAuthorizationCode, "777777");
            Assert.Equal("777777", AuthNumber(Approved(sale)));
            Assert.Equal("ER", Code(paymover.Send(Req('Q', "12.00", "P302"))));
        }

        [Fact]
        public void AdjustmentAndCaptureOfAnAuth()
        {
            CTerminalRec auth = Approved(Req(' ', "40.00", "P400"));
            Approved(Refer(Req('A', "44.00", "P400"), auth));
            Assert.Equal("AUTHORIZED A: 44.00 C: 0.00", Message(Approved(Req('?', "", "P400"))));
            Approved(Refer(Req('F', "48.00", "P400"), auth));
            // Capturing 48.00 leaves the authorized 44.00 as it was, so the two amounts may
            // differ; a second capture of the same auth is then refused.
            Assert.Equal("CAPTURED A: 44.00 C: 48.00", Message(Approved(Req('?', "", "P400"))));
            Assert.Equal("ER", Code(paymover.Send(Refer(Req('F', "48.00", "P400"), auth))));
        }

        [Fact]
        public void IndependentAndDependentCreditsThenCreditQuery()
        {
            Approved(Req('R', "-7.50", "P500"));
            // The credit sent as -7.50 is reported by the credit query as 7.50, without the sign.
            Assert.Equal("ISSUED C: 7.50", Message(Approved(Req('X', "", "P500"))));
            Approved(Req('S', "20.00", "P501"));
            CTerminalRec dependent = Req('r', "-15.00", "P501");
            // Card use M and a blank account number make this credit lean on order P501 rather
            // than card data; it is approved once, the identical resend gets ER, and the sale's
            // query stays unchanged.
            dependent.Put(CTerminalRec.oCardUse, 1, "M");
            dependent.Put(CTerminalRec.oAccountNumber, CTerminalRec.wAccountNumber, "");
            Approved(dependent);
            Assert.Equal("ER", Code(paymover.Send(dependent)));
            Assert.Equal("CAPTURED A: 20.00 C: 20.00", Message(Approved(Req('?', "", "P501"))));
        }

        [Fact]
        public void VoidOfASale()
        {
            CTerminalRec sale = Approved(Req('S', "9.00", "P600"));
            // The void carries no amount, yet the query keeps the sale's 9.00 for both amounts.
            Approved(Refer(Req('V', "", "P600"), sale));
            Assert.Equal("VOIDED A: 9.00 C: 9.00", Message(Approved(Req('?', "", "P600"))));
            Assert.Equal("ER", Code(paymover.Send(Refer(Req('V', "", "P600"), sale))));
        }

        [Fact]
        public void DebitPurchaseRefundBalanceAndQueries()
        {
            CTerminalRec purchase = Approved(Debit('D', "18.00", "P700"));
            Assert.NotEqual("", Image(purchase));
            Approved(Debit('E', "3.00", "P701"));
            Approved(Debit('I', "", "P702"));
            // Query x finds order P700 from the D request and y finds P701 from the E request, but
            // y on P700 gets ER, so neither query answers for the other's order.
            Approved(Req('x', "", "P700"));
            Approved(Req('y', "", "P701"));
            Assert.Equal("ER", Code(paymover.Send(Req('y', "", "P700"))));
            CTerminalRec badPin = Debit('D', "1.00", "P703");
            badPin.Put(CTerminalRec.oPinPadBlock, CTerminalRec.wPinPadBlock, "not a pin block!");
            // Replacing the PIN block with plain text draws no reply at all, unlike the ER records
            // elsewhere.
            Assert.Null(paymover.Send(badPin));
        }

        [Fact]
        public void BatchTotalsAndSettleAreLoggedWithoutReply()
        {
            Approved(Req('S', "30.00", "P800"));
            Approved(Req('S', "10.00", "P801"));
            Approved(Req('R', "5.00", "P802"));
            // Order matters: the first -s logs the open totals, -b settles, and the second -s logs
            // the emptied batch, so the log holds both 2 payments of 30.00 + 10.00 = 40.00 and the
            // later 0 payments.
            paymover.Run("-s");
            paymover.Run("-b");
            paymover.Run("-s");
            string log = paymover.Text(@"C:\POS\PPI.log");
            Assert.Contains("Batch Payments     2  40.00", log);
            Assert.Contains("Batch Credits      1  5.00", log);
            Assert.Contains("Batch State        SETTLED", log);
            Assert.Contains("Batch Payments     0  0.00", log);
            Assert.Equal("SETTLED A: 30.00 C: 30.00", Message(Approved(Req('?', "", "P800"))));
        }

        [Fact]
        public void ErrorsFromTheGatewayAndRefusedData()
        {
            // Request is called directly, so this sale has no order number.
            CTerminalRec luhn = paymover.Send(Request('S', "10.00", null, "4111111111111112"));
            Assert.Equal("ER", Code(luhn));
            Assert.Equal("Invalid card number", Message(luhn));
            CTerminalRec month = Req('S', "10.00", "P900");
            month.Put(CTerminalRec.oExpirationDate, CTerminalRec.wExpirationDate, "1399");
            // This expiration date is refused without any reply record, unlike the card number
            // error above.
            Assert.Null(paymover.Send(month));
            paymover.Run("missing", "out");
            Assert.False(paymover.Exists("out"));
            paymover.Setting("qualefen/credit authorization/ppi", "AccountToken", "unknown");
            Assert.Equal("Unknown account token", Message(paymover.Send(Req('S', "10.00", "P901"))));
        }
    }
}
