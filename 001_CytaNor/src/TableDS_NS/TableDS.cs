namespace TableDS_NS
{
    /// <summary>Table DS. Nothing gives it data, so it is sent as its tag alone.</summary>
    class TableDS
    {
        public TableDS()
        {
        }

        public string GetTableDS(out int length)
        {
            length = 2;
            return ("DS");
        }
    }
}
