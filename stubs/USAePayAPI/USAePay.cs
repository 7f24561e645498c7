// Stand-in for the USAePay client API and its gateway: the vendor's DLL and service can't be had,
// so this library does the gateway's work itself. It checks the source key and PIN, the card and
// the amount, answers approved ("AP"), declined ("DE") or error ("ER"), and keeps its transactions
// and batches in the journal file USAePay.journal in the working folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using StandIn;

namespace USAePayAPI
{
    public class BatchStatus
    {
        public string BatchID { get; set; }
        public string Status { get; set; }
        public int TransactionCount { get; set; }
        public decimal Total { get; set; }
    }

    public class USAePay
    {
        // The merchant account this gateway knows.
        const string AccountSourceKey = "_QF7Y3kLw1Bq9ZcT2mV8nR4xD6hJ0sPa";
        const string AccountPin = "4321";
        const string JournalFile = "USAePay.journal";

        /// <summary>
        /// GatewayURL, UseSandbox, Description and Tip are never read in this stub, whereas the
        /// real client uses the first two to choose the gateway server and sends the other two with
        /// the transaction.
        /// </summary>
        public string GatewayURL { get; set; }
        public string SourceKey { get; set; }
        public string Pin { get; set; }
        public string OrderID { get; set; }
        public decimal Amount { get; set; }
        public string Description { get; set; }
        public decimal Tip { get; set; }
        public string CardNumber { get; set; }
        public string CardExp { get; set; }
        public string AvsZip { get; set; }
        public string Cvv2 { get; set; }
        public string MagStripe { get; set; }
        public string OrigAuthCode { get; set; }
        public bool UseSandbox { get; set; }

        public string ResultCode { get; private set; }
        public string Result { get; private set; }
        public string ErrorMesg { get; private set; }
        public string AuthCode { get; private set; }
        public string ResultRefNum { get; private set; }
        public string RefNum { get; private set; }
        public string AvsResult { get; private set; }
        public string AvsResultCode { get; private set; }
        public string Cvv2Result { get; private set; }
        public string Cvv2ResultCode { get; private set; }

        // One journal line: reference, kind, state, amount, auth code, batch, order id.
        class Entry
        {
            public string Ref, Kind, State, AuthCode, Batch, Order;
            public decimal Amount;
            public override string ToString()
            {
                return string.Join("\t", Ref, Kind, State, Amount.ToString(CultureInfo.InvariantCulture), AuthCode, Batch, Order);
            }
        }

        static List<Entry> Load()
        {
            var list = new List<Entry>();
            if (!File.Exists(JournalFile))
                return list;
            foreach (string line in File.ReadAllLines(JournalFile))
            {
                string[] f = line.Split('\t');
                list.Add(new Entry { Ref = f[0], Kind = f[1], State = f[2], Amount = decimal.Parse(f[3], CultureInfo.InvariantCulture), AuthCode = f[4], Batch = f[5], Order = f[6] });
            }
            return list;
        }

        static void Save(List<Entry> list)
        {
            File.WriteAllLines(JournalFile, list.Select(e => e.ToString()).ToArray());
        }

        // The open batch is one past the last one closed.
        static string OpenBatch(List<Entry> list)
        {
            return (list.Count(e => e.Kind == "CLOSE") + 1).ToString();
        }

        void Answer(string code, string result, string message)
        {
            ResultCode = code;
            Result = result;
            ErrorMesg = message;
        }

        bool Credentials()
        {
            if (SourceKey != AccountSourceKey || (Pin ?? "") != AccountPin)
            {
                Answer("ER", "Error", "Specified source key not found");
                return false;
            }
            return true;
        }

        // A new card transaction: credentials, amount and card checked, then journaled.
        void Charge(string kind, string state, bool needAuthCode)
        {
            AuthCode = ResultRefNum = RefNum = "";
            AvsResult = AvsResultCode = Cvv2Result = Cvv2ResultCode = "";
            if (!Credentials())
                return;
            if (Amount <= 0)
            {
                Answer("ER", "Error", "Invalid amount");
                return;
            }
            string refusal = CardCheck.Refusal(CardNumber, CardExp, MagStripe);
            if (refusal != null)
            {
                Answer("DE", "Declined", refusal);
                return;
            }
            if (needAuthCode && string.IsNullOrEmpty((OrigAuthCode ?? "").Trim()))
            {
                Answer("ER", "Error", "Missing authorization code");
                return;
            }
            // AVS and CVV2 results here come only from the format of the zip and the code, where
            // the real gateway reports how they compare with the issuer's records. A five- or
            // nine-digit zip gives "Y", any other non-empty zip gives "N", a three- or four-digit
            // code gives "M", and an empty code gives "P".
            string zip = (AvsZip ?? "").Trim();
            AvsResultCode = zip.Length == 0 ? "" : (zip.Length == 5 || zip.Length == 9) && zip.All(char.IsDigit) ? "Y" : "N";
            AvsResult = zip.Length == 0 ? "Not Processed" : AvsResultCode == "Y" ? "Zip Match" : "Zip No Match";
            string cvv = (Cvv2 ?? "").Trim();
            Cvv2ResultCode = cvv.Length == 0 ? "P" : (cvv.Length == 3 || cvv.Length == 4) && cvv.All(char.IsDigit) ? "M" : "N";
            Cvv2Result = cvv.Length == 0 ? "Not Processed" : Cvv2ResultCode == "M" ? "Match" : "No Match";

            List<Entry> list = Load();
            AuthCode = needAuthCode ? OrigAuthCode.Trim() : new Random().Next(100000, 1000000).ToString();
            ResultRefNum = RefNum = (1000001 + list.Count).ToString();
            list.Add(new Entry { Ref = ResultRefNum, Kind = kind, State = state, Amount = Amount, AuthCode = AuthCode, Batch = OpenBatch(list), Order = OrderID ?? "" });
            Save(list);
            Answer("AP", "Approved", "Approved");
        }

        public void AuthOnly() { Charge("AUTH", "authorized", false); }
        public void PostAuth() { Charge("SALE", "captured", true); }
        public void Sale() { Charge("SALE", "captured", false); }
        public void Credit() { Charge("CREDIT", "captured", false); }

        // Finds an earlier transaction of the open batch by reference number and moves it on.
        void Follow(string refNum, Func<Entry, bool> fits, Action<Entry> change)
        {
            AuthCode = ResultRefNum = "";
            RefNum = refNum;
            if (!Credentials())
                return;
            List<Entry> list = Load();
            Entry e = list.FirstOrDefault(x => x.Ref == (refNum ?? "").Trim() && x.Batch == OpenBatch(list));
            if (e == null || !fits(e))
            {
                Answer("ER", "Error", "Invalid transaction reference number");
                return;
            }
            change(e);
            Save(list);
            AuthCode = e.AuthCode;
            Answer("AP", "Approved", "Approved");
        }

        public void Capture(string refNum, string amount)
        {
            decimal a;
            bool given = decimal.TryParse(amount, NumberStyles.Number, CultureInfo.CurrentCulture, out a);
            Follow(refNum, e => e.Kind == "AUTH" && e.State == "authorized",
                e => { e.State = "captured"; if (given) e.Amount = a; });   // no amount: the one authorized
        }

        public void Void(string refNum)
        {
            Follow(refNum, e => (e.Kind == "AUTH" || e.Kind == "SALE") && e.State != "voided", e => e.State = "voided");
        }

        public void CreditVoid(string refNum)
        {
            Follow(refNum, e => e.Kind == "CREDIT" && e.State != "voided", e => e.State = "voided");
        }

        // Batch "0" is the open batch.
        BatchStatus Batch(string batchId, bool close)
        {
            if (!Credentials())
                throw new Exception(ErrorMesg);
            List<Entry> list = Load();
            string open = OpenBatch(list);
            if (batchId != "0" && batchId != open)
                throw new Exception("Batch " + batchId + " is not open");
            var done = list.Where(e => e.Batch == open && e.Kind != "CLOSE" && e.State == "captured").ToList();
            BatchStatus s = new BatchStatus();
            s.BatchID = open;
            s.TransactionCount = done.Count;
            s.Total = done.Sum(e => e.Kind == "CREDIT" ? -e.Amount : e.Amount);
            s.Status = close ? "Closed" : "Open";
            if (close)
            {
                list.Add(new Entry { Ref = "", Kind = "CLOSE", State = "", Amount = s.Total, AuthCode = "", Batch = open, Order = "" });
                Save(list);
            }
            return s;
        }

        public BatchStatus BatchSummary(string batchId) { return Batch(batchId, false); }
        public BatchStatus CloseBatch(string batchId) { return Batch(batchId, true); }
    }
}
