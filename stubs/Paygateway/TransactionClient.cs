// Stand-in for the PayMover SDK's client and its gateway. It checks the account token and the card
// data, and keeps payments, credits and batches in the journal file PayMover.journal in the
// working folder, by order id and reference id.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using StandIn;

namespace Paygateway
{
    public static class TransactionClient
    {
        // The merchant account this gateway knows.
        const string Account = "PM-7C41-99E2-QUALEFEN";
        const string JournalFile = "PayMover.journal";

        // One payment ("P") or credit ("C"), or one batch ("B": Order holds its opened time,
        // Ref its closed time).
        class Entry
        {
            public string Kind, Order, Ref, State, Approval, Batch;
            public bool Debit;
            public decimal Authorized, Captured, Credited;

            public override string ToString()
            {
                return string.Join("\t", Kind, Order, Ref, State, Approval, Batch, Debit ? "1" : "0",
                    Money(Authorized), Money(Captured), Money(Credited));
            }
        }

        static string Money(decimal d) { return d.ToString("0.00", CultureInfo.InvariantCulture); }

        static List<Entry> Load()
        {
            var list = new List<Entry>();
            if (File.Exists(JournalFile))
                foreach (string line in File.ReadAllLines(JournalFile))
                {
                    string[] f = line.Split('\t');
                    list.Add(new Entry
                    {
                        Kind = f[0], Order = f[1], Ref = f[2], State = f[3], Approval = f[4], Batch = f[5], Debit = f[6] == "1",
                        Authorized = decimal.Parse(f[7], CultureInfo.InvariantCulture),
                        Captured = decimal.Parse(f[8], CultureInfo.InvariantCulture),
                        Credited = decimal.Parse(f[9], CultureInfo.InvariantCulture)
                    });
                }
            return list;
        }

        static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); }

        /// <summary>The open batch, opened now when there is none.</summary>
        static Entry OpenBatch(List<Entry> list)
        {
            Entry b = list.LastOrDefault(e => e.Kind == "B");
            if (b == null || b.State == "SETTLED")
            {
                b = new Entry { Kind = "B", Order = Now(), Ref = "", State = "OPEN", Approval = "", Batch = (list.Count(e => e.Kind == "B") + 1).ToString() };
                list.Add(b);
            }
            return b;
        }

        /// <summary>
        /// Nothing is sent over a network here, so no connection error can arise, unlike the SDK's
        /// client, which sends each request to the gateway.
        /// </summary>
        public static TransactionResponse doTransaction(object request, string accountToken)
        {
            TransactionResponse r = request is BatchRequest ? new BatchResponse()
                : request is DebitCardRequest ? (TransactionResponse)new DebitCardResponse() : new CreditCardResponse();
            r.TimeStamp = Now();
            if (accountToken != Account)
                return Answer(r, 4, "Unknown account token");
            List<Entry> list = Load();
            r.BatchId = OpenBatch(list).Batch;
            if (request is BatchRequest)
                Batch((BatchRequest)request, (BatchResponse)r, list);
            else
                Transact((TransactionRequest)request, r, list);
            if (r.Code == 1)
                File.WriteAllLines(JournalFile, list.Select(e => e.ToString()).ToArray());
            return r;
        }

        static TransactionResponse Answer(TransactionResponse r, int code, string text)
        {
            r.Code = code;
            r.Text = text;
            return r;
        }

        static void Transact(TransactionRequest q, TransactionResponse r, List<Entry> list)
        {
            bool debit = q is DebitCardRequest;
            CreditCardRequest cc = q as CreditCardRequest;
            string batch = r.BatchId;
            Entry e;
            switch (q.ChargeType)
            {
                case CreditCardRequest.AUTH:
                case CreditCardRequest.SALE:
                case CreditCardRequest.FORCE_AUTH:
                case CreditCardRequest.FORCE_SALE:
                case DebitCardRequest.PURCHASE:
                    bool force = q.ChargeType.StartsWith("FORCE");
                    if (!Card(q, r) || !Amount(q, r))
                        return;
                    if (force && cc.BankApprovalCode == "")
                    {
                        Answer(r, 3, "A forced charge needs a bank approval code");
                        return;
                    }
                    if (q.OrderId != "" && list.Any(x => x.Kind == "P" && x.Order == q.OrderId))
                    {
                        Answer(r, 3, "Duplicate order id " + q.OrderId);
                        return;
                    }
                    bool captured = !q.ChargeType.EndsWith("AUTH");
                    e = New(list, "P", q, debit, batch, force ? cc.BankApprovalCode : null);
                    e.State = captured ? "PAYMENT_CAPTURED" : "PAYMENT_AUTHORIZED";
                    e.Authorized = q.Total;
                    e.Captured = captured ? q.Total : 0m;
                    break;

                case CreditCardRequest.CAPTURE:
                case CreditCardRequest.ADJUSTMENT:
                    e = list.FirstOrDefault(x => x.Kind == "P" && !x.Debit && x.Ref == q.ReferenceId);
                    bool capture = q.ChargeType == CreditCardRequest.CAPTURE;
                    if (e == null || !(e.State == "PAYMENT_AUTHORIZED" || (!capture && e.State == "PAYMENT_CAPTURED")))
                    {
                        Answer(r, 3, "No authorized payment with reference id " + q.ReferenceId);
                        return;
                    }
                    if (!Amount(q, r))
                        return;
                    if (e.State == "PAYMENT_AUTHORIZED" && !capture)
                        e.Authorized = q.Total;
                    else
                    {
                        e.Captured = q.Total;
                        e.State = "PAYMENT_CAPTURED";
                        e.Batch = batch;
                    }
                    break;

                case CreditCardRequest.VOID:
                    e = list.FirstOrDefault(x => x.Kind == "P" && !x.Debit && x.Ref == q.ReferenceId);
                    if (e == null || !(e.State == "PAYMENT_CAPTURED" || e.State == "PAYMENT_AUTHORIZED"))
                    {
                        Answer(r, 3, "No unsettled payment with reference id " + q.ReferenceId);
                        return;
                    }
                    e.State = "PAYMENT_VOIDED";
                    break;

                case CreditCardRequest.CREDIT:
                case DebitCardRequest.REFUND:
                    if (!Amount(q, r))
                        return;
                    if (q.HasCard || debit)
                    {
                        if (!Card(q, r))
                            return;
                    }
                    else
                    {
                        // A dependent credit: against what the order's payment captured.
                        Entry p = list.LastOrDefault(x => x.Kind == "P" && !x.Debit && x.Order == q.OrderId
                            && (x.State == "PAYMENT_CAPTURED" || x.State == "PAYMENT_SETTLED"));
                        if (p == null || q.Total > p.Captured - p.Credited)
                        {
                            Answer(r, 3, "No captured payment of order " + q.OrderId + " to credit that much");
                            return;
                        }
                        p.Credited += q.Total;
                    }
                    e = New(list, "C", q, debit, batch, null);
                    e.State = "CREDIT_ISSUED";
                    e.Credited = q.Total;
                    break;

                case CreditCardRequest.QUERY_PAYMENT:
                case CreditCardRequest.QUERY_CREDIT:
                case DebitCardRequest.QUERY_PURCHASE:
                case DebitCardRequest.QUERY_REFUND:
                    string kind = q.ChargeType.EndsWith("PAYMENT") || q.ChargeType.EndsWith("PURCHASE") ? "P" : "C";
                    e = list.LastOrDefault(x => x.Kind == kind && x.Debit == debit && x.Order == q.OrderId);
                    if (e == null)
                    {
                        Answer(r, 3, "No " + (kind == "P" ? "payment" : "credit") + " with order id " + q.OrderId);
                        return;
                    }
                    break;

                case DebitCardRequest.BALANCE_INQUIRY:
                    if (!Card(q, r))
                        return;
                    Answer(r, 1, "Balance inquiry approved");
                    return;

                default:
                    Answer(r, 3, "Unknown charge type " + q.ChargeType);
                    return;
            }
            r.OrderId = e.Order;
            r.ReferenceId = e.Ref;
            r.ApprovalCode = e.Approval;
            r.State = e.State;
            CreditCardResponse c = r as CreditCardResponse;
            if (c != null)
            {
                c.Authorized = Money(e.Authorized);
                c.Captured = Money(e.Captured);
                c.Credited = Money(e.Credited);
                c.BankTransactionId = "BT" + e.Ref;
                if (cc.PostalCode != "")
                    c.AvsCode = cc.PostalCode.Length == 5 && cc.PostalCode.All(char.IsDigit) ? "Z" : "N";
                if (cc.Cvv != "")
                    c.CvvResponse = cc.Cvv.Length >= 3 ? "M" : "N";
            }
            Answer(r, 1, "Approved");
        }

        static bool Refuse(TransactionResponse r, int code, string text)
        {
            Answer(r, code, text);
            return false;
        }

        static Entry New(List<Entry> list, string kind, TransactionRequest q, bool debit, string batch, string approval)
        {
            int n = list.Count(x => x.Kind != "B") + 1;
            Entry e = new Entry
            {
                Kind = kind, Debit = debit, Batch = batch,
                Order = q.OrderId != "" ? q.OrderId : "PM" + n.ToString("000000"),
                Ref = (700000 + n).ToString(),
                Approval = approval ?? new Random().Next(100000, 1000000).ToString()
            };
            list.Add(e);
            return e;
        }

        // The card: by Luhn, a keyed expiry date (when one is given) or the track 2; debit needs a PIN.
        static bool Card(TransactionRequest q, TransactionResponse r)
        {
            if (!q.HasCard)
                return Refuse(r, 3, "No card data");
            string refusal = q.Track2 == "" && q.Expiry == ""
                ? (CardCheck.Luhn(q.CardNumber) ? null : "Invalid card number")
                : CardCheck.Refusal(q.CardNumber, q.Expiry, q.Track2);
            if (refusal != null)
                return Refuse(r, 2, refusal);
            DebitCardRequest d = q as DebitCardRequest;
            if (d != null && d.EncryptedPIN == "")
                return Refuse(r, 3, "No PIN block");
            return true;
        }

        static bool Amount(TransactionRequest q, TransactionResponse r)
        {
            return q.Total > 0m || Refuse(r, 3, "Invalid charge total");
        }

        static void Batch(BatchRequest q, BatchResponse r, List<Entry> list)
        {
            Entry b = OpenBatch(list);
            if (q.BatchId != "" && q.BatchId != b.Batch)
            {
                Answer(r, 3, "Batch " + q.BatchId + " is not open");
                return;
            }
            var payments = list.Where(x => x.Kind == "P" && x.Batch == b.Batch && x.State == "PAYMENT_CAPTURED").ToList();
            var credits = list.Where(x => x.Kind == "C" && x.Batch == b.Batch && x.State == "CREDIT_ISSUED").ToList();
            r.Payments = payments.Count;
            r.PaymentTotal = Money(payments.Sum(x => x.Captured));
            r.Credits = credits.Count;
            r.CreditTotal = Money(credits.Sum(x => x.Credited));
            r.Opened = b.Order;
            if (q.Action == BatchRequest.SETTLE_ACTION)
            {
                payments.ForEach(x => x.State = "PAYMENT_SETTLED");
                credits.ForEach(x => x.State = "CREDIT_SETTLED");
                b.State = "SETTLED";
                b.Ref = Now();
            }
            else if (q.Action != BatchRequest.TOTALS_ACTION)
            {
                Answer(r, 3, "Unknown batch action " + q.Action);
                return;
            }
            r.State = b.State;
            r.Closed = b.Ref;
            r.BalanceState = "BALANCED";
            Answer(r, 1, "Batch " + (b.State == "SETTLED" ? "settled" : "totals"));
        }
    }
}
