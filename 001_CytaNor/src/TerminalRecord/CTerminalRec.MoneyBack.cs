namespace TerminalRecord
{
    public partial class CTerminalRec
    {
        /// <summary>The cash back amount as the record holds it, e.g. "5.00", blank padded.</summary>
        public string Req_GetMoneyBack() { return Field(oMoneyBack, wMoneyBack); }
    }
}
