namespace Table69_NS
{
    /// <summary>Table 69. Nothing gives it data, so it is sent as its tag alone.</summary>
    class Table69
    {
        public Table69()
        {
        }

        public string GetTable69(out int length)
        {
            length = 2;
            return ("69");
        }
    }
}
