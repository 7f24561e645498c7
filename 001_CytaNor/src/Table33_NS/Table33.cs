namespace Table33_NS
{
    /// <summary>
    /// Table 33 carries the PIN pad's key serial number (20 characters, blank padded) for a PIN
    /// debit or EBT request.
    /// </summary>
    class Table33
    {
        char[] caTable33;

        public Table33()
        {
            caTable33 = new string(' ', 20).ToCharArray();
        }

        public void SetKeySer(char[] caKeySer)
        {
            for (int nIndex = 0; nIndex < 20; nIndex++)
            {
                caTable33[nIndex] = nIndex < caKeySer.Length ? caKeySer[nIndex] : ' ';
            }
        }

        public string GetTable33(out int length)
        {
            length = 22;
            return ("33" + new string(caTable33));
        }
    }
}
