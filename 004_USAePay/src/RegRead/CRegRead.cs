/*
 * Reads the payment gateway settings from the local machine registry under Software, a company
 * key, Credit Authorization and USAePay, and creates any key missing on that path. RegRead must
 * run first. Until it does, the getters return null and false. Main copies the four values once at
 * startup.
 */
using Microsoft.Win32;

namespace RegRead
{
    public class CRegRead
    {

        /// <summary>
        /// These hold an empty string when the registry value is missing, and null if RegRead has
        /// not run.
        /// </summary>
        private string sGatewayURL;
        private string sSourceKey;
        private string sPIN;
        private bool bLog;

        /// <summary>
        /// Each level is opened writable and created if absent, so the whole path exists afterwards
        /// even on a fresh machine. The innermost key is opened read-only unless it had to be
        /// created.
        /// </summary>
        public void RegRead()
        {
            RegistryKey regKey = Registry.LocalMachine;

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

            RegistryKey USAePayKey = regKey.OpenSubKey("USAePay");
            if (USAePayKey == null)
            {
                USAePayKey = regKey.CreateSubKey("USAePay",
                    RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
            regKey = USAePayKey;

            sGatewayURL = regKey.GetValue("Gateway URL", "").ToString();
            sSourceKey = regKey.GetValue("Source Key", "").ToString();
            sPIN = regKey.GetValue("PIN", "").ToString();

            // Only text exactly equal to "1" enables logging. A string "1" or a DWORD 1 gives
            // true; "true", "yes" or a missing value gives false.
            string sLog = regKey.GetValue("Log", "").ToString();
            if (sLog == "1")
                bLog = true;
            else
                bLog = false;
            

            // Keys are closed from the innermost outward. regKey here is the USAePay key.
            regKey.Close();
            CAkey.Close(); companyKey.Close(); swkey.Close();

        }

        public string GetGatewayURL()
        {
            return sGatewayURL;
        }

        public string GetSourceKey()
        {
            return sSourceKey;
        }

        public string GetPIN()
        {
            return sPIN;
        }

        public bool GetLog()
        {
            return bLog;
        }

    }
}
