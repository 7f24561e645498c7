/*
 * Reads merchant and endpoint settings from a fixed chain of subkeys under
 * HKEY_LOCAL_MACHINE\Software into fields, creating any missing key on the way. The getters only
 * return those cached fields. RegRead must run first, or every getter returns null and GetLog
 * returns false. The DID and the two SDC URLs can be changed through the Put methods, but they
 * reach the registry only when RegWrite is called, and RegWrite writes only those three values.
 */
namespace RegRead {
	using System;
	using Microsoft.Win32;

	public class CRegRead
	{
        private string sMidDefault = "";
        private string sTidDefault = "";
        private string sPurlDefault = "";
        private string sSurlDefault = "";
        private string sMerchantZipDefault = "92103";
        private string sMerchantMCCDefault = "5812";
        private string sDidDefault = "";
        private string sPrimarySDCURLDefault = "";
        private string sSecondarySDCURLDefault = "";
        private string sMid;
        private string sTid;
        private string sPurl;
        private string sSurl;
        private string sMerchantZip;
        private string sMerchantMCC;
        private string sDid;
        private string sPrimarySDCURL;
        private string sSecondarySDCURL;
        private bool bLog;

		public void RegRead()
		{
			// Each level is opened for writing, so the caller needs write access even when
			// reading. A level that does not exist is created, and then the code descends into it.
			RegistryKey rk = Registry.LocalMachine;
			RegistryKey rk1;
			if ((rk1 = rk.OpenSubKey("Software", true)) == null)
			{
				rk1 = rk.CreateSubKey("Software");
			}
			rk = rk1;
			if ((rk1 = rk.OpenSubKey("Sierra National Corporation", true)) == null)
			{
				rk1 = rk.CreateSubKey("Sierra National Corporation");
			}
			// Each parent handle is closed once its child is open, so only the deepest key stays
			// open.
			rk.Close();
			rk = rk1;
			if ((rk1 = rk.OpenSubKey("Credit Authorization", true)) == null)
			{
				rk1 = rk.CreateSubKey("Credit Authorization");
			}
			rk.Close();
			rk = rk1;
			// This is the only level opened read-only here, because RegRead never writes to it.
			if ((rk1 = rk.OpenSubKey("First Data")) == null)
			{
				rk1 = rk.CreateSubKey("First Data", RegistryKeyPermissionCheck.ReadWriteSubTree);
			}
			rk.Close();
			rk = rk1;

			// GetValue returns the given default when the value name is absent, and ToString turns
			// a stored non-string value, such as a DWORD, into text.
			sMid = rk.GetValue("MerchantID", sMidDefault).ToString();
			sTid = rk.GetValue("ServerID", sTidDefault).ToString();
			sPurl = rk.GetValue("PrimaryURL", sPurlDefault).ToString();
			sSurl = rk.GetValue("SecondaryURL", sSurlDefault).ToString();
            // Unlike the other settings, zip and MCC fall back to non-empty defaults when absent.
            sMerchantZip = rk.GetValue("Merchant Zip", sMerchantZipDefault).ToString();
            sMerchantMCC = rk.GetValue("Merchant MCC", sMerchantMCCDefault).ToString();
            sDid = rk.GetValue("Merchant DID", sDidDefault).ToString();
            sPrimarySDCURL = rk.GetValue("PrimarySDCURL", sPrimarySDCURLDefault).ToString();
            sSecondarySDCURL = rk.GetValue("SecondarySDCURL", sSecondarySDCURLDefault).ToString();

            string sLog = rk.GetValue("Debug Logging", "NO").ToString();
			// The comparison is exact and case-sensitive, so "yes" or "Yes" leaves logging off.
			if (sLog == "YES")
			{
				bLog = true;
			}
			else
			{
				bLog = false;
			}
			rk.Close();
            return;
        }

        public void RegWrite()
		{
			RegistryKey rk = Registry.LocalMachine;
			RegistryKey rk1;
			if ((rk1 = rk.OpenSubKey("Software", true)) == null)
			{
				rk1 = rk.CreateSubKey("Software");
			}
			rk = rk1;
			if ((rk1 = rk.OpenSubKey("Sierra National Corporation", true)) == null)
			{
				rk1 = rk.CreateSubKey("Sierra National Corporation");
			}
			rk.Close();
			rk = rk1;
			if ((rk1 = rk.OpenSubKey("Credit Authorization", true)) == null)
			{
				rk1 = rk.CreateSubKey("Credit Authorization");
			}
			rk.Close();
			rk = rk1;
			// This key is opened writable because the SetValue calls below need write access.
			if ((rk1 = rk.OpenSubKey("First Data", true)) == null)
			{
				rk1 = rk.CreateSubKey("First Data", RegistryKeyPermissionCheck.ReadWriteSubTree);
			}
			rk.Close();
			rk = rk1;

			try
			{
				// If a Put method stored null, SetValue throws ArgumentNullException. The finally
				// block still closes the key.
				rk.SetValue("Merchant DID", sDid, RegistryValueKind.String);
				rk.SetValue("PrimarySDCURL", sPrimarySDCURL, RegistryValueKind.String);
				rk.SetValue("SecondarySDCURL", sSecondarySDCURL, RegistryValueKind.String);
			}
			finally
			{
				rk.Close();
			}

            return;
        }

        public string GetMid()
        {
            return (sMid);
        }

        public string GetTid()
        {
            return (sTid);
        }

        public string GetPurl()
        {
            return (sPurl);
        }

        public string GetSurl()
        {
            return (sSurl);
        }

        public string GetMerchantZip()
        {
            return (sMerchantZip);
        }

        public string GetMerchantMCC()
        {
            return (sMerchantMCC);
        }

        public string GetDid()
        {
            return (sDid);
        }

        public string GetPrimarySDCURL()
        {
            return (sPrimarySDCURL);
        }

        public string GetSecondarySDCURL()
        {
            return (sSecondarySDCURL);
        }

        /// <summary>
        /// This only changes the cached field. Call RegWrite to persist it.
        /// </summary>
        public void PutDid(string d)
        {
            sDid = d;
        }

        public void PutPrimarySDCURL(string d)
        {
            sPrimarySDCURL = d;
        }

        public void PutSecondarySDCURL(string d)
        {
            sSecondarySDCURL = d;
        }

        public bool GetLog()
        {
            return (bLog);
        }
    }
}
