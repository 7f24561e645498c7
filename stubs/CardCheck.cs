// Stand-in code: the card checks that the stand-in gateways share (linked into each of them).
using System;

namespace StandIn
{
    /// <summary>
    /// The checks a gateway makes on card data before it approves: the account number's Luhn
    /// digit, a keyed expiry date against today, and the account and expiry held in a track 2.
    /// </summary>
    internal static class CardCheck
    {
        /// <summary>True for 12 to 19 digits whose Luhn check digit is right.</summary>
        public static bool Luhn(string pan)
        {
            pan = (pan ?? "").Trim();
            if (pan.Length < 12 || pan.Length > 19)
                return false;
            int sum = 0;
            for (int i = 0; i < pan.Length; i++)
            {
                char c = pan[pan.Length - 1 - i];
                if (c < '0' || c > '9')
                    return false;
                int d = c - '0';
                if (i % 2 == 1)
                {
                    d *= 2;
                    if (d > 9)
                        d -= 9;
                }
                sum += d;
            }
            return sum % 10 == 0;
        }

        /// <summary>
        /// True when a card that runs to the end of the given month (two-digit year) is still
        /// good today; false for a month out of range.
        /// </summary>
        public static bool Unexpired(int yy, int mm)
        {
            if (mm < 1 || mm > 12 || yy < 0)
                return false;
            DateTime end = new DateTime(2000 + yy, mm, 1).AddMonths(1);
            return DateTime.Today < end;
        }

        /// <summary>An expiry date written YYMM.</summary>
        public static bool UnexpiredYYMM(string yymm)
        {
            int yy, mm;
            yymm = (yymm ?? "").Trim();
            return yymm.Length == 4 && int.TryParse(yymm.Substring(0, 2), out yy)
                && int.TryParse(yymm.Substring(2, 2), out mm) && Unexpired(yy, mm);
        }

        /// <summary>
        /// Splits a track 2 ("PAN=YYMM...", sentinels optional) into its account number and its
        /// YYMM expiry date; false when it has no separator.
        /// </summary>
        public static bool Track2(string track2, out string pan, out string yymm)
        {
            string t = (track2 ?? "").Trim().Trim(';', '?');
            int sep = t.IndexOfAny(new char[] { '=', 'D' });
            pan = sep < 0 ? t : t.Substring(0, sep);
            yymm = sep < 0 || t.Length < sep + 5 ? "" : t.Substring(sep + 1, 4);
            return sep > 0;
        }

        /// <summary>
        /// The reason a card is refused, or null when it passes: a keyed card by its number and
        /// YYMM expiry, a swiped one by the same two taken from its track 2.
        /// </summary>
        public static string Refusal(string pan, string yymm, string track2)
        {
            if (!string.IsNullOrEmpty((track2 ?? "").Trim()) && !Track2(track2, out pan, out yymm))
                return "Invalid track 2 data";
            if (!Luhn(pan))
                return "Invalid card number";
            if (!UnexpiredYYMM(yymm))
                return "Card expired";
            return null;
        }
    }
}
