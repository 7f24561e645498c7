namespace TerminalRecord
{
    public partial class CTerminalRec
    {
        /// <summary>The cash back amount as a number; blank reads as 0.</summary>
        public decimal Req_GetMoneyBack() { return Decimal(oMoneyBack, wMoneyBack); }
    }
}
