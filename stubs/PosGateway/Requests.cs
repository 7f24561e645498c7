// Stand-in for the Heartland POS gateway client's request types: only what the program sets.
using System;

namespace Hps.Exchange.PosGateway.Client
{
    public enum booleanType { Y, N }

    public enum ItemChoiceTypePosRequestVer10Transaction
    {
        CreditSaleReq, CreditAuthReq, CreditOfflineAuthReq, CreditOfflineSaleReq, CreditTxnEditReq,
        CreditAddToBatch, CreditReturnReq, CreditVoidReq, DebitSaleReq, DebitReturnReq,
        ReportBatchSummaryReq, ReportBatchDetailReq, ReportOpenAuthsReq, ReportBatchHistoryReq,
        ReportTxnDetailReq, ReportActivityReq, BatchClose
    }

    public class PosRequest
    {
        public PosRequestVer10 Item;
    }

    public class PosRequestVer10
    {
        public PosRequestVer10Header Header;
        public PosRequestVer10Transaction Transaction;
    }

    public class PosRequestVer10Header
    {
        public string LicenseId, SiteId, DeviceId, UserName, Password;
    }

    public class PosRequestVer10Transaction
    {
        public object Item;
        public ItemChoiceTypePosRequestVer10Transaction ItemElementName;
    }

    /// <summary>Item is a CardDataTypeManualEntry or a track 2 string with its sentinels.</summary>
    public class CardDataType
    {
        public object Item;
    }

    public class CardDataTypeManualEntry
    {
        public string CardNbr, CVV2;
        public int ExpMonth, ExpYear;
        public booleanType CardPresent, ReaderPresent;
        public bool CardPresentSpecified, ReaderPresentSpecified;
    }

    public class CardHolderDataType
    {
        public string CardHolderZip;
    }

    // The blocks, from what they share.
    public abstract class AmountBlock
    {
        public booleanType AllowDup;
        public bool AllowDupSpecified;
        public decimal Amt;
    }

    public class CreditReturnReqBlock1Type : AmountBlock
    {
        public CardDataType CardData;
    }

    public class CreditOfflineSaleReqBlock1Type : CreditReturnReqBlock1Type
    {
        public decimal GratuityAmtInfo;
        public bool GratuityAmtInfoSpecified;
        public string OfflineAuthCode;
    }

    public class CreditOfflineAuthReqBlock1Type : CreditOfflineSaleReqBlock1Type { }

    public class CreditSaleReqBlock1Type : CreditReturnReqBlock1Type
    {
        public decimal GratuityAmtInfo;
        public bool GratuityAmtInfoSpecified;
        public CardHolderDataType CardHolderData;
    }

    public class CreditAuthReqBlock1Type : CreditSaleReqBlock1Type { }

    public class DebitReturnReqBlock1Type : AmountBlock
    {
        /// <summary>The PIN block followed by the key serial number.</summary>
        public string TrackData, PinBlock;
    }

    public class DebitSaleReqBlock1Type : DebitReturnReqBlock1Type
    {
        public decimal CashbackAmtInfo;
        public bool CashbackAmtInfoSpecified;
    }

    public class PosCreditSaleReqType { public CreditSaleReqBlock1Type Block1; }
    public class PosCreditAuthReqType { public CreditAuthReqBlock1Type Block1; }
    public class PosCreditOfflineAuthReqType { public CreditOfflineAuthReqBlock1Type Block1; }
    public class PosCreditOfflineSaleReqType { public CreditOfflineSaleReqBlock1Type Block1; }
    public class PosCreditReturnReqType { public CreditReturnReqBlock1Type Block1; }
    public class PosDebitSaleReqType { public DebitSaleReqBlock1Type Block1; }
    public class PosDebitReturnReqType { public DebitReturnReqBlock1Type Block1; }

    public class PosCreditVoidReqType { public int GatewayTxnId; }

    public class PosCreditAddToBatchReqType
    {
        public int GatewayTxnId;
        public decimal Amt, GratuityAmtInfo;
        public bool AmtSpecified, GratuityAmtInfoSpecified;
    }

    public class PosCreditTxnEditReqType : PosCreditAddToBatchReqType { }

    public class PosReportBatchSummaryReqType { }
    public class PosReportBatchDetailReqType { }
    public class PosReportOpenAuthsReqType { }

    public class PosReportBatchHistoryReqType
    {
        public DateTime RptStartUtcDT, RptEndUtcDT;
        public bool RptStartUtcDTSpecified, RptEndUtcDTSpecified;
    }

    public class PosReportActivityReqType : PosReportBatchHistoryReqType { }

    public class PosReportTxnDetailReqType { public int TxnId; }
}
