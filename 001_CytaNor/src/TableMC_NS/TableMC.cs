/*
 * Holds MC table text in a char buffer. SetTableMCAuth keeps only the 0x1C-separated fields that
 * begin with CR or RS, while SetTableMC copies a raw string. Print dumps the whole buffer.
 */
namespace TableMC_NS
{
	using System;
	using System.IO;
	/// <summary>
	/// Keeps MC table data in a char buffer of 50, or of a longer table's length.
	/// </summary>
	internal class TableMC
	{
		private char[] caTableMC;
		private int nTable;

		public TableMC()
		{
			caTableMC = new char[50];
			for (int i = 0; i < 10; i++)
			{
				caTableMC[i] = '\0';
			}
			nTable = 0;
		}

		public void SetTableMCAuth(string sTableMC)
		{
			char[] cDelim = {(char)0x1c};
			string[] sSplit = sTableMC.Split(cDelim);

			string sAuth = "";
			foreach(string sField in sSplit)
			{
				// Shorter pieces, such as the empty piece after a trailing separator, are skipped.
				if (sField.Length < 2) continue;
				switch(sField.Substring(0, 2))
				{
					case "CR":
					case "RS":
						// For example, "CR12␜XX9␜RS3" becomes "CR12␜RS3␜", which is 10 chars, with
						// a separator after each kept field.
						sAuth += sField;
						sAuth += (char)0x1c;
					break;
				}
			}

			nTable = sAuth.Length;
			// The buffer only grows, so a shorter table leaves older characters after its end.
			if (nTable > caTableMC.Length) caTableMC = new char[nTable];
			for (int i = 0; i < nTable; i++)
			{
				caTableMC[i] = sAuth[i];
			}
		}

		public string GetTableMC(out int length)
		{
			length = 2;

			// Returns a fixed "MC" whatever the buffer holds.
			return ("MC");
		}
		
		public void SetTableMC(string sTableMC)
		{
			if (sTableMC.Length > caTableMC.Length) caTableMC = new char[sTableMC.Length];
			for (int i = 0; i < sTableMC.Length; i++)
			{
				caTableMC[i] = sTableMC[i];
			}
		}

		public void Print(TextWriter tWriter)
		{
			tWriter.WriteLine("Table MC");
			string s = new string(caTableMC);
			tWriter.WriteLine(s);
			tWriter.WriteLine();
		}
	}
}
