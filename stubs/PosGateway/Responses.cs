// Stand-in for the Heartland POS gateway client's response types: what the program reads.
using System;

namespace Hps.Exchange.PosGateway.Client
{
    public enum ItemChoiceTypePosResponseVer10Transaction
    {
        CreditSaleRsp, CreditAuthRsp, CreditOfflineAuthRsp, CreditOfflineSaleRsp, CreditTxnEditRsp,
        CreditAddToBatchRsp, CreditReturnRsp, CreditVoidRsp, DebitSaleRsp, DebitReturnRsp,
        ReportBatchSummaryRsp, ReportBatchDetailRsp, ReportOpenAuthsRsp, ReportBatchHistoryRsp,
        ReportTxnDetailRsp, ReportActivityRsp, BatchCloseRsp
    }

    public class PosResponse
    {
        public PosResponseVer10 Item;
    }

    public class PosResponseVer10
    {
        public PosResponseVer10Header Header;
        public PosResponseVer10Transaction Transaction;
    }

    public class PosResponseVer10Header
    {
        public int GatewayRspCode, GatewayTxnId;
        public string GatewayRspMsg;
    }

    public class PosResponseVer10Transaction
    {
        public object Item;
        public ItemChoiceTypePosResponseVer10Transaction ItemElementName;
    }

    /// <summary>The issuer's answer: RspText starts with "AP" when approved.</summary>
    public class AuthRspStatusType
    {
        public string RspCode, RspText, AuthCode, RefNbr;
    }

    /// <summary>
    /// One card transaction as the gateway keeps it in its journal; the batch detail, open
    /// authorizations, transaction detail and activity reports show it.
    /// </summary>
    public class TxnDetail
    {
        public int GatewayTxnId, OriginalGatewayTxnId, GatewayRspCode, BatchId;
        public string ServiceName, DeviceId, UserName, GatewayRspMsg;
        public string CardType, MaskedCardNbr, CardPresent, ReaderPresent, CardSwiped, DebitCreditInd, SaleReturnInd;
        public string CVVReq, CVVRsltCode, AVSRsltCode, CPCReq, CPCInd, TxnStatus, RspCode, RspText, AuthCode, RefNbr;
        public string CardHolderFirstName, CardHolderLastName, CardHolderAddr, CardHolderCity, CardHolderState;
        public string CardHolderZip, CardHolderPhone, CardHolderEmail;
        public decimal Amt, AuthAmt, GratuityAmtInfo, CashbackAmtInfo, SettlementAmt;
        public DateTime TxnUtcDT;
    }

    /// <summary>One batch, as the journal keeps it and the batch history shows it.</summary>
    public class BatchDetail
    {
        public int BatchId, BatchSeqNbr, BatchTxnCnt, OpenTxnId, CloseTxnId;
        public string BatchStatus;
        public decimal BatchTxnAmt;
        public DateTime OpenUtcDT, CloseUtcDT;
    }

    public class SummaryDetail
    {
        public string CardType;
        public int TotalCnt, CreditCnt, DebitCnt, ReturnCnt, SaleCnt;
        public decimal TotalAmt, CreditAmt, DebitAmt, ReturnAmt, SaleAmt, TotalGratuityAmtInfo;
    }

    public class ReportHeader
    {
        public int BatchId, BatchCnt;
        public string MerchName;
        public DateTime OpenUtcDT, RptStartUtcDT, RptEndUtcDT;
    }

    public class PosReportBatchSummaryRspType { public ReportHeader Header; public SummaryDetail[] Details; }
    public class PosReportBatchDetailRspType { public ReportHeader Header; public TxnDetail[] Details; }
    public class PosReportOpenAuthsRspType { public ReportHeader Header; public TxnDetail[] Details; }
    public class PosReportActivityRspType { public ReportHeader Header; public TxnDetail[] Details; }
    public class PosReportBatchHistoryRspType { public ReportHeader Header; public BatchDetail[] Details; }

    public class PosReportTxnDetailRspType
    {
        public int GatewayTxnId, GatewayRspCode, OriginalGatewayTxnId;
        public string SiteId, MerchName, DeviceId, UserName, ServiceName, GatewayRspMsg;
        public DateTime ReqUtcDT, RspUtcDT;
        public TxnDetail Data;
    }

    public class PosBatchCloseRspType
    {
        public int BatchId, TxnCnt;
        public decimal TotalAmt;
    }
}
