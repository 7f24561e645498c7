/*
 * Drives the CytaNor bridge as one long-running process per test: the first Send starts it with
 * "in" and "out", and every request after that is handed over by file exchange and checked for
 * reply type 13 and terminal 3. Requests come from Bridge.Request and are then adjusted by Refer,
 * Dated and Pin. Because one process answers every request of a test, authorizations, voids and
 * EBT balances carry over from request to request, so the order of steps inside a test matters.
 * Dispose ends that process and deletes the folder.
 */
using System;
using System.Diagnostics;
using TerminalRecord;
using Xunit;
using static Tests.Bridge;

namespace Tests
{
    public class CytaNorTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, its own
        /// registry copy and, through running, its own process.
        /// </summary>
        readonly Bridge cytanor = new Bridge("CytaNor.exe");
        /// <summary>
        /// Null until the first Send; after that it is the one process that answers the rest of the
        /// test.
        /// </summary>
        Process running;

        public void Dispose()
        {
            if (running != null && !running.HasExited)
                running.Kill();
            // Waits up to five seconds for the process to end before its working folder is
            // deleted.
            running?.WaitForExit(5000);
            cytanor.Dispose();
        }

        CTerminalRec Send(CTerminalRec req)
        {
            // Starting lazily means Setting calls made before the first request are already in the
            // registry copy when the process starts.
            if (running == null)
                running = cytanor.Start("in", "out");
            CTerminalRec rsp = cytanor.Exchange(req);
            // 13 is the reply type this bridge writes; terminal 3 echoes Request's
            // PutTerminalNumber(3).
            Assert.Equal(13, rsp.GetMessageType());
            Assert.Equal(3, rsp.GetTerminalNumber());
            return rsp;
        }

        CTerminalRec Approved(CTerminalRec req)
        {
            CTerminalRec rsp = Send(req);
            Assert.Equal("Approved", Message(rsp));
            Assert.Equal("AP", Code(rsp));
            Assert.Matches("^[0-9]{12}$", rsp.Req_GetAcqRefData());
            return rsp;
        }

        // A request that names an earlier one: its reference number, tables and auth number.
        static CTerminalRec Refer(CTerminalRec req, CTerminalRec earlier)
        {
            // The host finds captures and voids by this reference number, and for a capture it
            // also compares the transaction id carried in Table 14.
            req.Req_PutAcqRefData(earlier.Req_GetAcqRefData());
            req.Rsp_PutTable14(earlier.Req_GetTable14());
            req.Rsp_PutTableVI(earlier.Req_GetTableVI());
            req.Put(CTerminalRec.oAuthorizationCode, CTerminalRec.wAuthorizationCode, AuthNumber(earlier));
            return Dated(req);
        }

        static CTerminalRec Dated(CTerminalRec req)
        {
            req.Put(CTerminalRec.oTransactionTime, CTerminalRec.wTransactionTime, "103000");
            req.Put(CTerminalRec.oTransactionDate, CTerminalRec.wTransactionDate, "121426");
            req.Put(CTerminalRec.oFolioNo, CTerminalRec.wFolioNo, "42");
            return req;
        }

        static CTerminalRec Pin(CTerminalRec req)
        {
            // Without a PIN block the host answers 55 for debit and for swiped EBT, which noPin
            // below relies on.
            req.Put(CTerminalRec.oPinPadBlock, CTerminalRec.wPinPadBlock, "1A2B3C4D5E6F7A8B");
            req.Put(CTerminalRec.oPinPadKsn, CTerminalRec.wPinPadKsn, "FFFF9876543210E0");
            req.Put(CTerminalRec.oKsnX, CTerminalRec.wKsnX, "0001");
            return Dated(req);
        }

        static CTerminalRec Ebt(char type, char ebtType, string amount)
        {
            // The EBT card is swiped, so Pin is needed; its track 2 has no discretionary data
            // after the YYMM expiry and "12".
            CTerminalRec r = Pin(Request(type, amount, "5077081234567896=" + Expiry.Substring(2) + "12"));
            r.Put(CTerminalRec.oEBT_Type, 1, ebtType.ToString());
            r.Put(CTerminalRec.oAccountNumber, CTerminalRec.wAccountNumber, "5077081234567896");
            return r;
        }

        [Fact]
        public void RegistrationFailsForEveryRequestWithoutMerchantId()
        {
            cytanor.Setting("sierra national corporation/credit authorization/first data", "MerchantID", "");
            // Two rounds check that the failed registration repeats for a later request in the
            // same process and is not reported only once.
            for (int i = 0; i < 2; i++)
            {
                CTerminalRec rsp = Send(Request('S', "10.00"));
                Assert.Equal("ER", Code(rsp));
                Assert.Equal("VXN: 59 MID or TID not correct", Message(rsp));
            }
        }

        [Fact]
        public void CreditSaleKeyedWithAvsAndCvvThenSwiped()
        {
            CTerminalRec keyed = Approved(Request('S', "12.50"));
            Assert.Matches("^[0-9]{6}$", AuthNumber(keyed));
            Assert.StartsWith("14E", keyed.Req_GetTable14());
            // The log holds field 48 as "999" followed by the ZIP, and a 0110 reply, which is the
            // 0100 request type with its third digit set to 1 as the host does.
            Assert.Contains("48: 9992103", cytanor.Text(@"C:\POS\DrameMex.log"));
            Assert.Contains("Response: 0110", cytanor.Text(@"C:\POS\DrameMex.log"));
            CTerminalRec badCvv = Request('S', "12.50");
            // "12X" fails the host's check of three or four digits, so it answers C2.
            badCvv.Put(CTerminalRec.oCVV, CTerminalRec.wCVV, "12X");
            Assert.Equal("CVV2 Declined", Message(Send(badCvv)));
            CTerminalRec swiped = Approved(Request('S', "8.00", Track2));
            // The host's counter rises with each request, so two requests never share a reference
            // number.
            Assert.NotEqual(keyed.Req_GetAcqRefData(), swiped.Req_GetAcqRefData());
        }

        [Fact]
        public void PreAuthCaptureWithTables14AndVIThenVoid()
        {
            CTerminalRec auth = Approved(Request('C', "20.00"));
            Assert.StartsWith("CR", auth.Req_GetTableVI());
            // A Table 14 naming another transaction id is refused and leaves the authorization
            // open, which is why the next capture still succeeds.
            CTerminalRec wrongTable = Refer(Request('F', "24.00"), auth);
            wrongTable.Rsp_PutTable14("14E000000000000000");
            Assert.Equal("Invalid Transaction", Message(Send(wrongTable)));
            CTerminalRec capture = Approved(Refer(Request('F', "24.00"), auth));
            // A capture is answered under the authorization's own reference number, not a new one.
            Assert.Equal(auth.Req_GetAcqRefData(), capture.Req_GetAcqRefData());
            // After the capture the journal entry is no longer a pre-authorization, so a second
            // capture of it finds nothing.
            Assert.Equal("Invalid Transaction", Message(Send(Refer(Request('F', "24.00"), auth))));
            Approved(Refer(Request('V', "24.00"), capture));
            CTerminalRec named = Refer(Request('F', "20.00"), Approved(Request('C', "20.00")));
            // Changed Table VI text does not block the capture; the host matches only the
            // reference number and the Table 14 transaction id.
            named.Rsp_PutTableVI("CRJO MORSE");
            Approved(named);
            Approved(Request('\0', "5.00", Track2));
        }

        [Fact]
        public void VoiceAuthKeepsItsCodeAndVoidOfSaleAndReturn()
        {
            CTerminalRec voice = Request('P', "30.00");
            voice.Put(CTerminalRec.oAuthorizationCode, CTerminalRec.wAuthorizationCode, "V12345");
            // The host keeps the voice authorization code as given instead of drawing a random
            // one.
            Assert.Equal("V12345", AuthNumber(Approved(voice)));
            CTerminalRec sale = Approved(Request('S', "9.00"));
            CTerminalRec ret = Approved(Request('R', "-4.00"));
            // A void of type K is refused for a return; L voids the return, K voids the sale, and
            // a second K on that sale fails because it is already marked voided.
            Assert.Equal("Invalid Transaction", Message(Send(Refer(Request('K', "4.00"), ret))));
            Approved(Refer(Request('L', "-4.00"), ret));
            Approved(Refer(Request('K', "9.00"), sale));
            Assert.Equal("Invalid Transaction", Message(Send(Refer(Request('K', "9.00"), sale))));
        }

        [Fact]
        public void DebitSaleWithCashBackReturnAndVoid()
        {
            CTerminalRec cashback = Pin(Request('D', "40.00", Track2));
            cashback.Put(CTerminalRec.oMoneyBack, CTerminalRec.wMoneyBack, "20.00");
            CTerminalRec sale = Approved(cashback);
            // The 20.00 cash back goes to field 54 as 12 digits of cents: 2000.
            Assert.Contains("54: 000000002000", cytanor.Text(@"C:\POS\DrameMex.log"));
            Approved(Pin(Request('E', "-5.00", Track2)));
            Approved(Refer(Pin(Request('v', "40.00")), sale));
            // Dated alone supplies no PIN block, so the host answers 55.
            CTerminalRec noPin = Dated(Request('D', "5.00", Track2));
            Assert.Equal("Incorrect PIN", Message(Send(noPin)));
            CTerminalRec shortDate = Pin(Request('D', "5.00", Track2));
            shortDate.Put(CTerminalRec.oTransactionDate, CTerminalRec.wTransactionDate, "12");
            Assert.Equal("Invalid Date/Time", Message(Send(shortDate)));
        }

        [Fact]
        public void EbtSalesReturnAndVoidMoveTheBalanceFile()
        {
            // The balances run: food 500 − 100 = 400; cash 500 − 50 = 450 on its own ledger; the
            // voucher takes food to 375; the return of 10 brings it to 385; voiding the first sale
            // adds 100 back for 485; 600 is more than 485, so the reply is 51, "Decline".
            CTerminalRec food = Approved(Ebt('T', 'F', "100.00"));
            Assert.Contains("RefNo = " + food.Req_GetAcqRefData(), cytanor.Text("BA03.dat"));
            Assert.Contains("Food Stamps    Available Balance   +0000000400.00", cytanor.Text("BA03.dat"));
            Approved(Ebt('T', 'C', "50.00"));
            Assert.Contains("Cash Benefit   Available Balance   +0000000450.00", cytanor.Text("BA03.dat"));
            // Types B and b with no amount are still approved.
            Approved(Ebt('T', 'B', ""));
            Approved(Ebt('T', 'b', ""));
            CTerminalRec voucher = Ebt('T', 'V', "25.00");
            voucher.Put(CTerminalRec.oFoodStampVoucher, CTerminalRec.wFoodStampVoucher, "VCH123");
            voucher.Put(CTerminalRec.oAuthorizationCode, CTerminalRec.wAuthorizationCode, "654321");
            Approved(voucher);
            Assert.Contains("Food Stamps    Available Balance   +0000000375.00", cytanor.Text("BA03.dat"));
            Approved(Ebt('t', 'F', "-10.00"));
            Assert.Contains("+0000000385.00", cytanor.Text("BA03.dat"));
            Approved(Refer(Ebt('b', 'F', "100.00"), food));
            Assert.Contains("+0000000485.00", cytanor.Text("BA03.dat"));
            Assert.Equal("Decline", Message(Send(Ebt('T', 'F', "600.00"))));
            // A cash-benefit request of type t is refused with this message.
            Assert.Equal("Invalid EBT type: C", Message(Send(Ebt('t', 'C', "1.00"))));
        }

        [Fact]
        public void ErrorRepliesForBadTypeAndCard()
        {
            CTerminalRec bad = Send(Request('x', "1.00"));
            Assert.Equal("ER", Code(bad));
            Assert.Equal("Invalid Function Type: x", Message(bad));
            // The last digit breaks the Luhn check, so the host answers 14.
            Assert.Equal("Invalid Account Num", Message(Send(Request('S', "1.00", null, "4111111111111112"))));
            CTerminalRec expired = Request('S', "1.00");
            // The expiry is MMYY and lies in the past; for credit the host answers 54.
            expired.Put(CTerminalRec.oExpirationDate, CTerminalRec.wExpirationDate, "0120");
            Assert.Equal("Expired Card", Message(Send(expired)));
        }
    }
}
