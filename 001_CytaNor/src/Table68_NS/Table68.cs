namespace Table68_NS
{
    /// <summary>Table 68. Nothing gives it data, so it is sent as its tag alone.</summary>
    class Table68
    {
        public Table68()
        {
        }

        public string GetTable68(out int length)
        {
            length = 2;
            return ("68");
        }
    }
}
