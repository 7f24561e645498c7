namespace Table22_NS
{
    /// <summary>Table 22. The requests create it but give it no data and do not send it.</summary>
    class Table22
    {
        public Table22()
        {
        }
    }
}
