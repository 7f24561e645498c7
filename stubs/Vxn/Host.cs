// Stand-in for the First Data host behind the VXN service. It reads each request with the
// program's own ISO8583 class and answers it: the reply's message type, a retrieval reference
// number, an authorization id and a response code; a Table 14 with its transaction data; for EBT
// a Table 62R with the card's balances. It keeps the run's transactions and, per EBT card, a
// ledger that opens at OpeningBalance for each benefit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ISO8583_NS;
using StandIn;
using String_NS;

namespace Vxn_NS
{
    class Host
    {
        /// <summary>
        /// Each EBT card opens here with the fixed 500.00 in both of its benefit balances, whereas
        /// a real host answers with the card's actual balances.
        /// </summary>
        public const decimal OpeningBalance = 500.00m;

        class Txn
        {
            public string Rrn, Kind, AuthId, TranId, Account, Pan;
            public decimal Amount;
            public bool Voided;
        }

        /// <summary>
        /// The journal and the ledger live only in memory, so each new Host starts with no
        /// transactions and fresh balances, unlike a real host, whose records outlast the process.
        /// </summary>
        private readonly List<Txn> journal = new List<Txn>();
        private readonly Dictionary<string, decimal[]> ledger = new Dictionary<string, decimal[]>();
        private readonly Random random = new Random();
        private int nSequence;

        public byte[] Answer(byte[] request, string sMid, string sTid)
        {
            ISO8583 q = new ISO8583();
            q.uRecord = request;
            q.UnFormatRecord();
            ISO8583 a = new ISO8583();
            string mti = q.sMessageTypeID;
            a.SetMessageTypeID(mti.Substring(0, 2) + "1" + mti.Substring(3));
            foreach (int n in new int[] { 3, 11, 41, 42 })
                a.AddField(n, q.sFields[n]);
            decimal amount = q.sFields[4] == null ? 0m : decimal.Parse(q.sFields[4]) / 100m;
            if (q.sFields[4] != null)
                a.AddField(4, amount.ToString("0.00", CultureInfo.InvariantCulture));
            a.AddField(37, DateTime.Now.ToString("yyMMdd") + (++nSequence).ToString("000000"));
            string code = (q.sFields[41] ?? "").Trim() != sTid ? "89"
                : (q.sFields[42] ?? "").Trim() != sMid ? "03"
                : mti == "0400" ? Void(q, a) : Transact(q, a, amount);
            a.AddField(39, code);
            a.FormatRecord();
            return a.uRecord;
        }

        private string Transact(ISO8583 q, ISO8583 a, decimal amount)
        {
            string proc = q.sFields[3] ?? "000000";
            string account = proc.Substring(2, 2);
            bool ebt = account == "98" || account == "96";
            bool debit = account == "90";
            bool swiped = q.sFields[35] != null;
            string pan = q.sFields[2] ?? q.PrimaryAcctFromTrack2(q.sFields[35] ?? "");
            string yymm;
            if (!swiped)
                yymm = q.sFields[14] == null ? "" : q.sFields[14].Substring(2, 2) + q.sFields[14].Substring(0, 2);
            else if (!CardCheck.Track2(q.sFields[35], out pan, out yymm))
                return "14";
            if (!CardCheck.Luhn(pan))
                return "14";
            if (!ebt && !debit && !CardCheck.UnexpiredYYMM(yymm))
                return "54";
            int nLength;
            string cvv = q.bTable49 ? q.t49.GetTable49(out nLength).Substring(2) : "";
            if (cvv.StartsWith("1") && !System.Text.RegularExpressions.Regex.IsMatch(cvv.Substring(1).Trim(), "^[0-9]{3,4}$"))
                return "C2";
            bool inquiry = proc.StartsWith("31");
            if (amount <= 0 && !inquiry)
                return "13";
            if ((debit || (ebt && swiped)) && (q.sFields[52] == null || q.sFields[52].Trim('0').Length == 0))
                return "55";

            Txn t = new Txn { Rrn = a.sFields[37], Amount = amount, Account = account, Pan = pan, TranId = DateTime.Now.ToString("yyMMddHHmmss") + nSequence.ToString("000") };
            string f31 = q.sFields[31] ?? "";
            if (ebt)
            {
                decimal[] balance;
                if (!ledger.TryGetValue(pan, out balance))
                    ledger[pan] = balance = new decimal[] { OpeningBalance, OpeningBalance };
                int n = account == "98" ? 0 : 1;
                decimal cash = q.sFields[54] == null ? 0m : decimal.Parse(q.sFields[54].Trim()) / 100m;
                t.Kind = proc.StartsWith("20") ? "EBTRETURN" : inquiry ? "EBTINQUIRY" : "EBTSALE";
                t.Amount = t.Kind == "EBTRETURN" ? -amount : inquiry ? 0m : amount + cash;
                if (t.Amount > balance[n])
                    return "51";
                balance[n] -= t.Amount;
                Balances(a, balance);
            }
            else if (debit)
                t.Kind = proc.StartsWith("20") ? "DRETURN" : "DSALE";
            else if (proc.StartsWith("20"))
                t.Kind = "RETURN";
            else if (proc.StartsWith("45"))
            {
                if (q.sFields[38] == null)
                    return "12";
                t.Kind = "VOICE";
                t.AuthId = q.sFields[38].Trim();
            }
            else if (f31 == "2")
            {
                // A capture: the authorization it names by reference number, once.
                Txn auth = journal.FirstOrDefault(x => x.Rrn == (q.sFields[37] ?? "").Trim() && !x.Voided && (x.Kind == "PREAUTH" || x.Kind == "VOICE"));
                string tranId = q.bTable14 ? q.t14.GetTable14(out nLength).Substring(3, 15).Trim() : "";
                if (auth == null || (tranId.Length > 0 && tranId != auth.TranId))
                    return "12";
                auth.Kind = "CAPTURE";
                auth.Amount = amount;
                a.AddField(37, auth.Rrn);
                t = auth;
            }
            else
                t.Kind = f31 == "0" ? "PREAUTH" : "SALE";
            if (t.AuthId == null)
                t.AuthId = random.Next(100000, 1000000).ToString();
            if (!journal.Contains(t))
                journal.Add(t);
            a.AddField(38, t.AuthId);
            if (q.bTable14)
            {
                a.bTable14 = true;
                a.t14.SetTable14("E" + t.TranId + t.AuthId.Substring(0, 4));
                a.t14.SetFirstAuthAmt(amount.ToString(CultureInfo.InvariantCulture));
                a.t14.SetTotalAuthAmt(amount.ToString(CultureInfo.InvariantCulture));
            }
            if (q.bTableVI && t.Kind != "CAPTURE")
            {
                a.bTableVI = true;
                a.tVI.SetTableVI("CR" + t.TranId.Substring(t.TranId.Length - 2) + (char)28 + "RSA" + (char)28);
            }
            return "00";
        }

        private string Void(ISO8583 q, ISO8583 a)
        {
            string proc = q.sFields[3] ?? "000000";
            string[] kinds = proc == "009000" ? new string[] { "DSALE", "DRETURN" }
                : proc == "009800" || proc == "009600" ? new string[] { "EBTSALE" }
                : q.sFields[31] == "2" ? new string[] { "PREAUTH", "VOICE", "CAPTURE" }
                : q.sFields[31] == "1" ? new string[] { "SALE" } : new string[] { "RETURN" };
            Txn t = journal.FirstOrDefault(x => x.Rrn == (q.sFields[37] ?? "").Trim() && !x.Voided && kinds.Contains(x.Kind));
            if (t == null)
                return "12";
            t.Voided = true;
            if (t.Kind == "EBTSALE")
            {
                decimal[] balance = ledger[t.Pan];
                balance[t.Account == "98" ? 0 : 1] += t.Amount;
                Balances(a, balance);
            }
            a.AddField(38, t.AuthId);
            return "00";
        }

        // Table 62R: a count byte, then per benefit account its type, the amount type (02
        // available balance), two spare bytes, the sign ('C' credit) and 12 BCD digits of cents.
        private static void Balances(ISO8583 a, decimal[] balance)
        {
            StringBuilder data = new StringBuilder("62");
            data.Append((char)2);
            for (int i = 0; i < 2; i++)
            {
                byte[] entry = StringConvert.StringToBCD((i == 0 ? "98" : "96") + "02" + "0000");
                data.Append(StringConvert.Latin1(entry, 0, entry.Length));
                data.Append(balance[i] < 0 ? 'D' : 'C');
                byte[] cents = StringConvert.StringToBCD(Math.Round(Math.Abs(balance[i]) * 100).ToString("000000000000"));
                data.Append(StringConvert.Latin1(cents, 0, cents.Length));
            }
            StringBuilder sb = new StringBuilder();
            ISO8583.Table(sb, data.ToString());
            a.AddField(63, sb.ToString());
        }
    }
}
