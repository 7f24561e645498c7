using System;
using System.Globalization;

//About Table 14 - Carries the card association's transaction data: the authorization
//                 characteristics indicator, the transaction identifier and validation code that
//                 an authorization's reply hands back, and the first and total authorized amounts
//                 that a capture or void sends with them.

namespace Table14_NS
{
    /// <summary>
    /// Holds ACI (1), transaction id (15), validation code (4), first auth amount (12) and total
    /// auth amount (12); the "14" prefix is added only when the table is read out.
    /// </summary>
    class Table14
    {
        char[] caTable14;

        public Table14()
        {
            caTable14 = new char[44];
            Clear();
        }

        private void Clear()
        {
            for (int nIndex = 0; nIndex < 44; nIndex++)
            {
                caTable14[nIndex] = nIndex < 20 ? ' ' : '0';
            }
        }

        /// <summary>Starts a new authorization's table, asking for the card type's qualification.</summary>
        public void SetAuth(string sCardType)
        {
            Clear();
            caTable14[0] = 'Y';
        }

        /// <summary>
        /// Loads the table as a reply handed it back, without its "14"; a shorter text leaves the
        /// rest as it was.
        /// </summary>
        public void SetTable14(string sTable14)
        {
            for (int nIndex = 0; nIndex < sTable14.Length && nIndex < 44; nIndex++)
            {
                caTable14[nIndex] = sTable14[nIndex];
            }
        }

        public void SetFirstAuthAmt(string sAmount)
        {
            SetAmount(20, sAmount);
        }

        public void SetTotalAuthAmt(string sAmount)
        {
            SetAmount(32, sAmount);
        }

        // A decimal amount such as "20.00" goes in as 12 digits of cents.
        private void SetAmount(int nOffset, string sAmount)
        {
            decimal d = decimal.Parse(sAmount, CultureInfo.InvariantCulture);
            string s = Math.Round(Math.Abs(d) * 100).ToString("000000000000");
            for (int nIndex = 0; nIndex < 12; nIndex++)
            {
                caTable14[nOffset + nIndex] = s[nIndex];
            }
        }

        public string GetTable14(out int length)
        {
            length = 46;
            return ("14" + new string(caTable14));
        }
    }
}
