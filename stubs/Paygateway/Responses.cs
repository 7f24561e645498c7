// Stand-in for the PayMover SDK's responses: what the stand-in gateway answers.
namespace Paygateway
{
    /// <summary>Response code 1 is success; 2 a declined card, 3 a request the gateway can't act on, 4 an unknown account.</summary>
    public abstract class TransactionResponse
    {
        internal int Code = 1;
        internal string Text = "", TimeStamp = "", OrderId = "", ReferenceId = "", BatchId = "", State = "", ApprovalCode = "";

        public int getResponseCode() { return Code; }
        public string getResponseCodeText() { return Text; }
        public string getTimeStamp() { return TimeStamp; }
        /// <summary>
        /// These are fixed here: a retry is never recommended and the secondary code is always 0,
        /// whereas the SDK's response reports what the gateway returned.
        /// </summary>
        public bool getRetryRecommended() { return false; }
        public int getSecondaryResponseCode() { return 0; }
    }

    public class CreditCardResponse : TransactionResponse
    {
        internal string AvsCode = "", CvvResponse = "", BankTransactionId = "";
        internal string Authorized = "", Captured = "", Credited = "";

        public string getOrderId() { return OrderId; }
        public string getReferenceId() { return ReferenceId; }
        public string getIsoCode() { return Code == 1 ? "00" : "05"; }
        public string getBankApprovalCode() { return ApprovalCode; }
        public string getBankTransactionId() { return BankTransactionId; }
        public string getBatchId() { return BatchId; }
        public string getAvsCode() { return AvsCode; }
        public string getCreditCardVerificationResponse() { return CvvResponse; }
        public string getState() { return State; }
        public string getAuthorizedAmount() { return Authorized; }
        public string getCapturedAmount() { return Captured; }
        public string getCreditedAmount() { return Credited; }
    }

    public class DebitCardResponse : TransactionResponse
    {
        public string getOrderId() { return OrderId; }
        public string getReferenceId() { return ReferenceId; }
        public string getBatchId() { return BatchId; }
        public string getState() { return State; }
        public string getBankApprovalCode() { return ApprovalCode; }
    }

    public class BatchResponse : TransactionResponse
    {
        internal string BalanceState = "", Opened = "", Closed = "";
        internal int Payments, Credits;
        internal string PaymentTotal = "", CreditTotal = "";

        public string getBatchId() { return BatchId; }
        public string getBatchState() { return State; }
        public string getBatchBalanceState() { return BalanceState; }
        public int getNumberOfPayments() { return Payments; }
        public string getPaymentTotal() { return PaymentTotal; }
        public int getNumberOfCredits() { return Credits; }
        public string getCreditTotal() { return CreditTotal; }
        public string getBatchOpenedTimestamp() { return Opened; }
        public string getBatchClosedTimestamp() { return Closed; }
    }
}
