// Stand-in for the Heartland POS gateway client and the gateway behind it. It checks the header
// credentials and the card, gives every request a gateway transaction id, and keeps transactions,
// activity and batches in the journal file Heartland.journal in the working folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using StandIn;

namespace Hps.Exchange.PosGateway.Client
{
    /// <summary>The gateway's journal, kept between runs (public for XmlSerializer).</summary>
    public class GatewayJournal
    {
        public int LastTxnId;
        public List<TxnDetail> Txns = new List<TxnDetail>();
        public List<TxnDetail> Activity = new List<TxnDetail>();
        public List<BatchDetail> Batches = new List<BatchDetail>();
    }

    public class PosGatewayInterface
    {
        // The merchant account this gateway knows.
        const string LicenseId = "20903", SiteId = "20904", DeviceId = "1520193", UserName = "777700004035", Password = "$Test1234";
        const string MerchName = "QualeFen Test Merchant";
        const string JournalFile = "Heartland.journal";

        static readonly XmlSerializer serializer = new XmlSerializer(typeof(GatewayJournal));
        static readonly Random random = new Random();

        Uri url;

        /// <summary>The gateway's address; a malformed one is refused with UriFormatException.</summary>
        public string Url
        {
            get { return url == null ? null : url.ToString(); }
            set { url = new Uri(value); }
        }

        /// <summary>
        /// Unlike the SDK's web service client, which posts the request to the gateway at Url, this
        /// stub answers it locally. The address is checked only for being set and is never used to
        /// send anything.
        /// </summary>
        public PosResponse DoTransaction(PosRequest request)
        {
            if (url == null)
                throw new InvalidOperationException("No gateway address to send to");
            GatewayJournal j = new GatewayJournal();
            if (File.Exists(JournalFile))
                using (Stream s = File.OpenRead(JournalFile))
                    j = (GatewayJournal)serializer.Deserialize(s);

            PosRequestVer10Header h = request.Item.Header;
            PosRequestVer10Transaction q = request.Item.Transaction;
            PosResponseVer10 rsp = new PosResponseVer10();
            rsp.Header = new PosResponseVer10Header();
            rsp.Header.GatewayTxnId = ++j.LastTxnId;
            TxnDetail act = new TxnDetail
            {
                GatewayTxnId = j.LastTxnId, DeviceId = h.DeviceId, UserName = h.UserName,
                ServiceName = q.ItemElementName.ToString(), TxnUtcDT = DateTime.UtcNow
            };
            int code = h.LicenseId != LicenseId ? -2 : h.SiteId != SiteId ? -5 : h.DeviceId != DeviceId ? -8
                : h.UserName != UserName ? -11 : h.Password != Password ? -12 : Handle(q, rsp, j, act);
            rsp.Header.GatewayRspCode = act.GatewayRspCode = code;
            rsp.Header.GatewayRspMsg = act.GatewayRspMsg = code == 0 ? "Success" : null;
            j.Activity.Add(act);
            using (Stream s = File.Create(JournalFile))
                serializer.Serialize(s, j);
            return new PosResponse { Item = rsp };
        }

        static void Answer(PosResponseVer10 rsp, ItemChoiceTypePosResponseVer10Transaction kind, object item)
        {
            rsp.Transaction = new PosResponseVer10Transaction { ItemElementName = kind, Item = item };
        }

        /// <summary>Does the request and returns the gateway's response code (0 when done).</summary>
        int Handle(PosRequestVer10Transaction q, PosResponseVer10 rsp, GatewayJournal j, TxnDetail act)
        {
            object o = q.Item;
            switch (q.ItemElementName)
            {
                case ItemChoiceTypePosRequestVer10Transaction.CreditSaleReq:
                    var sale = ((PosCreditSaleReqType)o).Block1;
                    return Charge(j, rsp, act, sale, sale.CardData.Item, null, sale.GratuityAmtInfo, 0m, sale.CardHolderData, true, ItemChoiceTypePosResponseVer10Transaction.CreditSaleRsp);
                case ItemChoiceTypePosRequestVer10Transaction.CreditAuthReq:
                    var auth = ((PosCreditAuthReqType)o).Block1;
                    return Charge(j, rsp, act, auth, auth.CardData.Item, null, auth.GratuityAmtInfo, 0m, auth.CardHolderData, false, ItemChoiceTypePosResponseVer10Transaction.CreditAuthRsp);
                case ItemChoiceTypePosRequestVer10Transaction.CreditOfflineAuthReq:
                    var oauth = ((PosCreditOfflineAuthReqType)o).Block1;
                    return Charge(j, rsp, act, oauth, oauth.CardData.Item, null, oauth.GratuityAmtInfo, 0m, null, false, ItemChoiceTypePosResponseVer10Transaction.CreditOfflineAuthRsp, oauth.OfflineAuthCode);
                case ItemChoiceTypePosRequestVer10Transaction.CreditOfflineSaleReq:
                    var osale = ((PosCreditOfflineSaleReqType)o).Block1;
                    return Charge(j, rsp, act, osale, osale.CardData.Item, null, osale.GratuityAmtInfo, 0m, null, true, ItemChoiceTypePosResponseVer10Transaction.CreditOfflineSaleRsp, osale.OfflineAuthCode);
                case ItemChoiceTypePosRequestVer10Transaction.CreditReturnReq:
                    var ret = ((PosCreditReturnReqType)o).Block1;
                    return Charge(j, rsp, act, ret, ret.CardData.Item, null, 0m, 0m, null, true, ItemChoiceTypePosResponseVer10Transaction.CreditReturnRsp);
                case ItemChoiceTypePosRequestVer10Transaction.DebitSaleReq:
                    var dsale = ((PosDebitSaleReqType)o).Block1;
                    return Charge(j, rsp, act, dsale, dsale.TrackData, dsale.PinBlock, 0m, dsale.CashbackAmtInfoSpecified ? dsale.CashbackAmtInfo : 0m, null, true, ItemChoiceTypePosResponseVer10Transaction.DebitSaleRsp);
                case ItemChoiceTypePosRequestVer10Transaction.DebitReturnReq:
                    var dret = ((PosDebitReturnReqType)o).Block1;
                    return Charge(j, rsp, act, dret, dret.TrackData, dret.PinBlock, 0m, 0m, null, true, ItemChoiceTypePosResponseVer10Transaction.DebitReturnRsp);

                case ItemChoiceTypePosRequestVer10Transaction.CreditTxnEditReq:
                case ItemChoiceTypePosRequestVer10Transaction.CreditAddToBatch:
                    var edit = (PosCreditAddToBatchReqType)o;
                    bool add = q.ItemElementName == ItemChoiceTypePosRequestVer10Transaction.CreditAddToBatch;
                    TxnDetail d = Find(j, edit.GatewayTxnId, act);
                    if (d == null || d.DebitCreditInd != "C" || !(d.TxnStatus == "A" || d.TxnStatus == "B"))
                        return 3;
                    if (add && d.TxnStatus == "B")
                        return 4;
                    if ((edit.AmtSpecified && edit.Amt <= 0) || (edit.GratuityAmtInfoSpecified && edit.GratuityAmtInfo < 0))
                        return 13;
                    if (edit.AmtSpecified)
                        d.Amt = d.SettlementAmt = edit.Amt;
                    if (edit.GratuityAmtInfoSpecified)
                        d.GratuityAmtInfo = edit.GratuityAmtInfo;
                    if (add)
                    {
                        d.TxnStatus = "B";
                        d.BatchId = OpenBatch(j, act).BatchId;
                    }
                    Answer(rsp, add ? ItemChoiceTypePosResponseVer10Transaction.CreditAddToBatchRsp : ItemChoiceTypePosResponseVer10Transaction.CreditTxnEditRsp, null);
                    return 0;

                case ItemChoiceTypePosRequestVer10Transaction.CreditVoidReq:
                    d = Find(j, ((PosCreditVoidReqType)o).GatewayTxnId, act);
                    if (d == null || d.DebitCreditInd != "C" || !(d.TxnStatus == "A" || d.TxnStatus == "B"))
                        return 3;
                    d.TxnStatus = "V";
                    Answer(rsp, ItemChoiceTypePosResponseVer10Transaction.CreditVoidRsp, null);
                    return 0;

                case ItemChoiceTypePosRequestVer10Transaction.BatchClose:
                    BatchDetail b = j.Batches.LastOrDefault(x => x.BatchStatus == "Open");
                    if (b == null)
                        return 5;
                    List<TxnDetail> inBatch = Tally(j, b);
                    b.BatchStatus = "Closed";
                    b.CloseTxnId = act.GatewayTxnId;
                    b.CloseUtcDT = DateTime.UtcNow;
                    inBatch.ForEach(x => x.TxnStatus = "C");
                    Answer(rsp, ItemChoiceTypePosResponseVer10Transaction.BatchCloseRsp,
                        new PosBatchCloseRspType { BatchId = b.BatchId, TxnCnt = b.BatchTxnCnt, TotalAmt = b.BatchTxnAmt });
                    return 0;

                case ItemChoiceTypePosRequestVer10Transaction.ReportBatchSummaryReq:
                case ItemChoiceTypePosRequestVer10Transaction.ReportBatchDetailReq:
                    b = j.Batches.LastOrDefault(x => x.BatchStatus == "Open");
                    if (b == null)
                        return 5;
                    ReportHeader head = new ReportHeader { BatchId = b.BatchId, OpenUtcDT = b.OpenUtcDT, MerchName = MerchName };
                    if (q.ItemElementName == ItemChoiceTypePosRequestVer10Transaction.ReportBatchDetailReq)
                        Answer(rsp, ItemChoiceTypePosResponseVer10Transaction.ReportBatchDetailRsp, new PosReportBatchDetailRspType
                        {
                            Header = head, Details = j.Txns.Where(x => x.BatchId == b.BatchId).ToArray()
                        });
                    else
                        Answer(rsp, ItemChoiceTypePosResponseVer10Transaction.ReportBatchSummaryRsp, new PosReportBatchSummaryRspType
                        {
                            Header = head,
                            Details = Batch(j, b).GroupBy(x => x.CardType).Select(g => new SummaryDetail
                            {
                                CardType = g.Key, TotalCnt = g.Count(), TotalAmt = g.Sum(Net),
                                CreditCnt = g.Count(x => x.DebitCreditInd == "C"), CreditAmt = g.Where(x => x.DebitCreditInd == "C").Sum(Net),
                                DebitCnt = g.Count(x => x.DebitCreditInd == "D"), DebitAmt = g.Where(x => x.DebitCreditInd == "D").Sum(Net),
                                SaleCnt = g.Count(x => x.SaleReturnInd == "S"), SaleAmt = g.Where(x => x.SaleReturnInd == "S").Sum(x => x.SettlementAmt),
                                ReturnCnt = g.Count(x => x.SaleReturnInd == "R"), ReturnAmt = g.Where(x => x.SaleReturnInd == "R").Sum(x => x.SettlementAmt),
                                TotalGratuityAmtInfo = g.Sum(x => x.GratuityAmtInfo)
                            }).ToArray()
                        });
                    return 0;

                case ItemChoiceTypePosRequestVer10Transaction.ReportOpenAuthsReq:
                    TxnDetail[] open = j.Txns.Where(x => x.TxnStatus == "A").ToArray();
                    Answer(rsp, ItemChoiceTypePosResponseVer10Transaction.ReportOpenAuthsRsp, new PosReportOpenAuthsRspType
                    {
                        Header = new ReportHeader { MerchName = MerchName }, Details = open.Length == 0 ? null : open
                    });
                    return 0;

                case ItemChoiceTypePosRequestVer10Transaction.ReportBatchHistoryReq:
                case ItemChoiceTypePosRequestVer10Transaction.ReportActivityReq:
                    var range = (PosReportBatchHistoryReqType)o;
                    DateTime start = range.RptStartUtcDTSpecified ? range.RptStartUtcDT : DateTime.MinValue;
                    DateTime end = range.RptEndUtcDTSpecified ? range.RptEndUtcDT : DateTime.MaxValue;
                    if (start > end)
                        return 7;
                    head = new ReportHeader { MerchName = MerchName, RptStartUtcDT = start, RptEndUtcDT = end };
                    if (q.ItemElementName == ItemChoiceTypePosRequestVer10Transaction.ReportActivityReq)
                    {
                        Answer(rsp, ItemChoiceTypePosResponseVer10Transaction.ReportActivityRsp, new PosReportActivityRspType
                        {
                            Header = head, Details = j.Activity.Where(x => x.TxnUtcDT.ToUniversalTime() >= start && x.TxnUtcDT.ToUniversalTime() <= end).ToArray()
                        });
                        return 0;
                    }
                    BatchDetail[] batches = j.Batches.Where(x => x.OpenUtcDT.ToUniversalTime() <= end
                        && (x.BatchStatus == "Open" || x.CloseUtcDT.ToUniversalTime() >= start)).ToArray();
                    head.BatchCnt = batches.Length;
                    foreach (BatchDetail ob in batches.Where(x => x.BatchStatus == "Open"))   // the open batch as it stands
                        Tally(j, ob);
                    Answer(rsp, ItemChoiceTypePosResponseVer10Transaction.ReportBatchHistoryRsp, new PosReportBatchHistoryRspType { Header = head, Details = batches });
                    return 0;

                case ItemChoiceTypePosRequestVer10Transaction.ReportTxnDetailReq:
                    d = j.Txns.FirstOrDefault(x => x.GatewayTxnId == ((PosReportTxnDetailReqType)o).TxnId);
                    if (d == null)
                        return 7;
                    Answer(rsp, ItemChoiceTypePosResponseVer10Transaction.ReportTxnDetailRsp, new PosReportTxnDetailRspType
                    {
                        GatewayTxnId = d.GatewayTxnId, SiteId = SiteId, MerchName = MerchName, DeviceId = d.DeviceId,
                        UserName = d.UserName, ServiceName = d.ServiceName, GatewayRspCode = d.GatewayRspCode,
                        GatewayRspMsg = d.GatewayRspMsg, ReqUtcDT = d.TxnUtcDT, RspUtcDT = d.TxnUtcDT,
                        OriginalGatewayTxnId = d.OriginalGatewayTxnId, Data = d
                    });
                    return 0;
            }
            return 1;
        }

        static TxnDetail Find(GatewayJournal j, int txnId, TxnDetail act)
        {
            act.OriginalGatewayTxnId = txnId;
            return j.Txns.FirstOrDefault(x => x.GatewayTxnId == txnId);
        }

        // A return counts against the batch.
        static decimal Net(TxnDetail x) { return x.SaleReturnInd == "R" ? -x.SettlementAmt : x.SettlementAmt; }

        static List<TxnDetail> Batch(GatewayJournal j, BatchDetail b)
        {
            return j.Txns.Where(x => x.BatchId == b.BatchId && x.TxnStatus == "B").ToList();
        }

        /// <summary>Sets the batch's transaction count and net amount; returns its transactions.</summary>
        static List<TxnDetail> Tally(GatewayJournal j, BatchDetail b)
        {
            List<TxnDetail> inBatch = Batch(j, b);
            b.BatchTxnCnt = inBatch.Count;
            b.BatchTxnAmt = inBatch.Sum(Net);
            return inBatch;
        }

        static BatchDetail OpenBatch(GatewayJournal j, TxnDetail act)
        {
            BatchDetail b = j.Batches.LastOrDefault(x => x.BatchStatus == "Open");
            if (b == null)
            {
                b = new BatchDetail
                {
                    BatchId = j.Batches.Count + 1, BatchSeqNbr = j.Batches.Count + 1, BatchStatus = "Open",
                    OpenTxnId = act.GatewayTxnId, OpenUtcDT = DateTime.UtcNow
                };
                j.Batches.Add(b);
            }
            return b;
        }

        /// <summary>
        /// A new card transaction. A card the gateway can't read gives its error code; the issuer
        /// checks (expiry, amount, PIN block) answer in the status of the types that carry one; the
        /// other types refuse an amount of 0 or below with the gateway's code 13.
        /// </summary>
        int Charge(GatewayJournal j, PosResponseVer10 rsp, TxnDetail act, AmountBlock block, object card, string pinBlock,
            decimal gratuity, decimal cashback, CardHolderDataType holder, bool batch, ItemChoiceTypePosResponseVer10Transaction kind, string offlineCode = null)
        {
            string pan, yymm;
            CardDataTypeManualEntry manual = card as CardDataTypeManualEntry;
            if (manual != null)
            {
                pan = manual.CardNbr;
                yymm = (manual.ExpYear % 100).ToString("00") + manual.ExpMonth.ToString("00");
            }
            else if (!CardCheck.Track2(card as string, out pan, out yymm))
                return 8;
            if (!CardCheck.Luhn(pan))
                return 14;
            pan = pan.Trim();
            bool status = kind == ItemChoiceTypePosResponseVer10Transaction.CreditSaleRsp || kind == ItemChoiceTypePosResponseVer10Transaction.CreditAuthRsp
                || kind == ItemChoiceTypePosResponseVer10Transaction.DebitSaleRsp || kind == ItemChoiceTypePosResponseVer10Transaction.DebitReturnRsp;
            if (!status && block.Amt <= 0)
                return 13;
            bool debit = pinBlock != null;
            TxnDetail d = act;
            d.CardType = pan[0] == '4' ? "Visa" : pan[0] == '5' ? "MC" : pan.StartsWith("34") || pan.StartsWith("37") ? "Amex" : pan[0] == '6' ? "Disc" : "Other";
            d.MaskedCardNbr = new string('*', pan.Length - 4) + pan.Substring(pan.Length - 4);
            d.CardSwiped = manual == null ? "Y" : "N";
            d.CardPresent = d.ReaderPresent = manual == null || manual.CardPresent == booleanType.Y ? "Y" : "N";
            d.CVVReq = manual != null && !string.IsNullOrEmpty((manual.CVV2 ?? "").Trim()) ? "Y" : "N";
            d.CVVRsltCode = d.CVVReq == "Y" ? "M" : "";
            d.CardHolderZip = holder == null ? "" : holder.CardHolderZip.Trim();
            d.AVSRsltCode = d.CardHolderZip == "" ? "" : "Z";
            d.DebitCreditInd = debit ? "D" : "C";
            d.SaleReturnInd = kind == ItemChoiceTypePosResponseVer10Transaction.CreditReturnRsp || kind == ItemChoiceTypePosResponseVer10Transaction.DebitReturnRsp ? "R" : "S";
            d.Amt = d.AuthAmt = d.SettlementAmt = block.Amt;
            d.GratuityAmtInfo = gratuity;
            d.CashbackAmtInfo = cashback;
            d.RefNbr = DateTime.UtcNow.ToString("yyMMdd") + d.GatewayTxnId.ToString("000000");
            d.RspCode = "00";
            d.RspText = "APPROVAL";
            if (status && !CardCheck.UnexpiredYYMM(yymm))
            {
                d.RspCode = "54";
                d.RspText = "EXPIRED CARD";
            }
            else if (status && block.Amt <= 0)
            {
                d.RspCode = "13";
                d.RspText = "INVALID AMOUNT";
            }
            else if (debit && !(pinBlock.Length == 32 && pinBlock.All(Uri.IsHexDigit)))
            {
                d.RspCode = "55";
                d.RspText = "INCORRECT PIN";
            }
            if (d.RspCode == "00")
            {
                d.AuthCode = offlineCode ?? random.Next(100000, 1000000).ToString();
                d.TxnStatus = batch ? "B" : "A";
                if (batch)
                    d.BatchId = OpenBatch(j, act).BatchId;
            }
            else
                d.TxnStatus = "D";
            j.Txns.Add(d);
            Answer(rsp, kind, status ? new AuthRspStatusType { RspCode = d.RspCode, RspText = d.RspText, AuthCode = d.AuthCode ?? "", RefNbr = d.RefNbr } : null);
            return 0;
        }
    }
}
