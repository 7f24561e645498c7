/*
 * Loads the gateway account name and token from a fixed key path under HKEY_LOCAL_MACHINE,
 * creating each missing key along the way and defaulting both values to empty strings. RegRead
 * must be called before the getters, which return null until then.
 */
using System;
using Microsoft.Win32;

namespace RegRead
{
	public class CRegRead
	{
		private String sAccountName;
		private String sAccountToken;

		public void RegRead()
		{

	

			RegistryKey hklm = Registry.LocalMachine;
			RegistryKey sftKey;
			RegistryKey sierra;
			RegistryKey posKeys;
			RegistryKey key;


			// Opening with write access lets missing children be created, but needs write rights
			// on the machine hive.
			sftKey = hklm.OpenSubKey(@"Software", true);

			if (sftKey == null)
			{
				sftKey = hklm.CreateSubKey(@"Software");
			}

			sierra = sftKey.OpenSubKey(@"QualeFen",true);

			if (sierra == null)
			{
				sierra = sftKey.CreateSubKey(@"QualeFen");
			}
			
			posKeys = sierra.OpenSubKey(@"Credit Authorization",true);

			if (posKeys == null)
			{
				posKeys = sierra.CreateSubKey(@"Credit Authorization");
			}

			key = posKeys.OpenSubKey(@"PPI");

			if (key == null)
			{					
				key = posKeys.CreateSubKey(@"PPI",RegistryKeyPermissionCheck.ReadWriteSubTree);
			}

			// A value that is absent reads as an empty string instead of null.
			sAccountName = key.GetValue("AccountName","").ToString();
			sAccountToken = key.GetValue("AccountToken","").ToString();
			key.Close();
			posKeys.Close(); sierra.Close(); sftKey.Close();
		
		}

		public String GetAccountToken()
		{
			return sAccountToken;
		}

		public String GetAccountName()
		{
			return sAccountName;
		}
	}
}
