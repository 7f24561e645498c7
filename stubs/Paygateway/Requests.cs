// Stand-in for the PayMover SDK's requests: the setters check what they are given and refuse
// what the gateway could not take with a TransactionProtocolException.
using System;
using System.Globalization;
using System.Linq;

namespace Paygateway
{
    public class TransactionProtocolException : Exception
    {
        public TransactionProtocolException(string message) : base(message) { }
    }

    /// <summary>What every request carries; the checks the setters share.</summary>
    public abstract class TransactionRequest
    {
        internal string OrderId = "", ChargeType = "", ChargeTotal = "", ReferenceId = "";
        internal string CardNumber = "", ExpireMonth = "", ExpireYear = "", Track2 = "";

        public string getOrderId() { return OrderId; }
        public string getReferenceId() { return ReferenceId; }
        public string getChargeTotal() { return ChargeTotal; }

        public void setOrderId(string s) { OrderId = (s ?? "").Trim(); }
        public void setChargeType(string s) { ChargeType = s; }

        public void setChargeTotal(string s)
        {
            decimal d;
            s = (s ?? "").Trim();
            if (!decimal.TryParse(s, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out d))
                throw new TransactionProtocolException("Charge total is not an amount: " + s);
            ChargeTotal = s;
        }

        internal decimal Total { get { return ChargeTotal == "" ? 0m : decimal.Parse(ChargeTotal, CultureInfo.InvariantCulture); } }

        internal static string Digits(string s, int min, int max, string what)
        {
            s = (s ?? "").Trim();
            if (s.Length < min || s.Length > max || !s.All(char.IsDigit))
                throw new TransactionProtocolException(what + " is not " + min + " to " + max + " digits");
            return s;
        }

        protected void Number(string s) { CardNumber = Digits(s, 12, 19, "Card number"); }

        public void setExpireMonth(string s)
        {
            ExpireMonth = Digits(s, 1, 2, "Expire month");
            if (int.Parse(ExpireMonth) < 1 || int.Parse(ExpireMonth) > 12)
                throw new TransactionProtocolException("Expire month out of range: " + s);
        }

        public void setExpireYear(string s) { ExpireYear = Digits(s, 4, 4, "Expire year"); }

        public void setTrack2(string s)
        {
            if (s == null || !s.StartsWith(";") || !s.EndsWith("?"))
                throw new TransactionProtocolException("Track 2 must begin with ';' and end with '?'");
            Track2 = s;
        }

        /// <summary>
        /// The condition code is dropped here, whereas the SDK's request passes it on to the
        /// gateway; setIndustry, setAccountType and setBatchType ignore their argument in the same
        /// way.
        /// </summary>
        public void setTransactionConditionCode(int code) { }

        internal bool HasCard { get { return CardNumber != "" || Track2 != ""; } }

        /// <summary>YYMM of the keyed expiry, empty when not keyed.</summary>
        internal string Expiry
        {
            get { return ExpireYear == "" ? "" : ExpireYear.Substring(2) + ExpireMonth.PadLeft(2, '0'); }
        }
    }

    public class CreditCardRequest : TransactionRequest
    {
        public const string AUTH = "AUTH", SALE = "SALE", FORCE_AUTH = "FORCE_AUTH", FORCE_SALE = "FORCE_SALE";
        public const string CAPTURE = "CAPTURE", ADJUSTMENT = "ADJUSTMENT", CREDIT = "CREDIT", VOID = "VOID";
        public const string QUERY_PAYMENT = "QUERY_PAYMENT", QUERY_CREDIT = "QUERY_CREDIT";
        public const string RESTAURANT = "RESTAURANT", RETAIL = "RETAIL";
        public const int TCC_CARDHOLDER_PRESENT_RETAIL_ORDER = 7, TCC_CARDHOLDER_PRESENT_RETAIL_ORDER_KEYED = 8;

        internal string Cvv = "", PostalCode = "", BankApprovalCode = "";

        public void setIndustry(string s) { }
        public void setCreditCardNumber(string s) { Number(s); }
        public void setCreditCardVerificationNumber(string s) { Cvv = Digits(s, 0, 4, "Card verification number"); }
        public void setBillPostalCode(string s) { PostalCode = (s ?? "").Trim(); }
        public void setReferenceId(string s) { ReferenceId = (s ?? "").Trim(); }

        public void setBankApprovalCode(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length > 6 || !s.All(char.IsLetterOrDigit))
                throw new TransactionProtocolException("Bank approval code is not up to 6 letters or digits");
            BankApprovalCode = s;
        }
    }

    public class DebitCardRequest : TransactionRequest
    {
        public const string ACCOUNTTYPE_DEFAULT = "DEFAULT";
        public const string PURCHASE = "PURCHASE", REFUND = "REFUND", BALANCE_INQUIRY = "BALANCE_INQUIRY";
        public const string QUERY_PURCHASE = "QUERY_PURCHASE", QUERY_REFUND = "QUERY_REFUND";
        public const int TCC_CARDHOLDER_PRESENT_KEYED_PIN_SUPPLIED = 3, TCC_CARDHOLDER_PRESENT_SWIPED_PIN_SUPPLIED = 4;

        internal string KeySerialNumber = "", EncryptedPIN = "";

        public void setAccountType(string s) { }
        public void setPrimaryAccountNumber(string s) { Number(s); }
        public void setKeySerialNumber(string s) { KeySerialNumber = Hex16(s, "Key serial number"); }
        public void setEncryptedPIN(string s) { EncryptedPIN = Hex16(s, "Encrypted PIN"); }

        static string Hex16(string s, string what)
        {
            if (s == null || s.Length != 16 || !s.All(Uri.IsHexDigit))
                throw new TransactionProtocolException(what + " is not 16 hex digits");
            return s;
        }
    }

    public class BatchRequest
    {
        public const string CREDIT_CARD_BATCH_TYPE = "CREDIT_CARD";
        public const string SETTLE_ACTION = "SETTLE", TOTALS_ACTION = "TOTALS";

        internal string Action = "", BatchId = "";

        public void setBatchType(string s) { }
        public void setAction(string s) { Action = s; }
        public void setBatchId(string s) { BatchId = (s ?? "").Trim(); }
    }
}
