/*
 * Reads the Heartland gateway's addresses, account ids and login from the registry under
 * HKEY_LOCAL_MACHINE in one pass and hands each back through its own getter. RegRead has to be
 * called first: until it runs, every getter returns null, because the fields start unset.
 */
using Microsoft.Win32;

namespace RegRead
{
    public class CRegRead
    {
        private string sUrl;
        private string sUrlReport;
        private string sLicenseID;
        private string sSiteID;
        private string sDeviceID;
        private string sUserName;
        private string sPassword;

        /// <summary>
        /// Walks HKEY_LOCAL_MACHINE\Software down to the Heartland key, creating any missing level.
        /// Missing values read as empty strings.
        /// </summary>
        public void RegRead()
        {
            RegistryKey regKey = Registry.LocalMachine;

            // Opening a key writable (true) or creating a missing one needs write rights under
            // HKEY_LOCAL_MACHINE; without them these calls throw rather than return null.
            RegistryKey swkey = regKey.OpenSubKey("Software", true);
            if (swkey == null)
            {
                swkey = regKey.CreateSubKey("Software");
            }
            regKey = swkey;

            RegistryKey companyKey = regKey.OpenSubKey("QualeFen", true);
            if (companyKey == null)
            {
                companyKey = regKey.CreateSubKey("QualeFen");
            }
            regKey = companyKey;

            RegistryKey CAkey = regKey.OpenSubKey("Credit Authorization", true);
            if (CAkey == null)
            {
                CAkey = regKey.CreateSubKey("Credit Authorization");
            }
            regKey = CAkey;

            // Unlike the levels above, Heartland is opened read-only. Only when it is missing is
            // it created, and then with read-write access to its subtree.
            RegistryKey HeartlandKey = regKey.OpenSubKey("Heartland");
            if (HeartlandKey == null)
            {
                HeartlandKey = regKey.CreateSubKey("Heartland",
                    RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
            regKey = HeartlandKey;

            // ToString turns a value stored as another registry type, such as a DWORD, into its
            // text, so each field always ends up a string.
            sUrl = regKey.GetValue("URL", "").ToString();
            sUrlReport = regKey.GetValue("URL Report", "").ToString();
            sLicenseID = regKey.GetValue("LicenseID", "").ToString();
            sSiteID = regKey.GetValue("SiteID", "").ToString();
            sDeviceID = regKey.GetValue("DeviceID", "").ToString();
            sUserName = regKey.GetValue("UserName", "").ToString();
            sPassword = regKey.GetValue("Password", "").ToString();

            // regKey is HeartlandKey by now, so this line and the next close all four keys that
            // were opened or created.
            regKey.Close();
            CAkey.Close(); companyKey.Close(); swkey.Close();
        }

        public string GetUrl()
        {
            return sUrl;
        }

        public string GetUrlReport()
        {
            return sUrlReport;
        }

        public string GetLicenseID()
        {
            return sLicenseID;
        }

        public string GetSiteID()
        {
            return sSiteID;
        }

        public string GetDeviceID()
        {
            return sDeviceID;
        }

        public string GetUserName()
        {
            return sUserName;
        }

        public string GetPassword()
        {
            return sPassword;
        }
    }
}
