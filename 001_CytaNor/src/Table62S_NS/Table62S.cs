namespace Table62S_NS
{
    /// <summary>
    /// Table 62S, sent with EBT requests, carries the food stamp voucher number (15 characters,
    /// blank when there is none).
    /// </summary>
    class Table62S
    {
        string sVoucherNumber;

        public Table62S()
        {
            Initialize();
        }

        public void Initialize()
        {
            sVoucherNumber = "";
        }

        public void SetVoucherNumber(string sVoucher)
        {
            sVoucherNumber = sVoucher.Trim();
        }

        public string GetTable62S(out int length)
        {
            length = 17;
            return ("62" + sVoucherNumber.PadRight(15, ' ').Substring(0, 15));
        }
    }
}
