/*
 * Builds card authorization request messages for credit, debit and EBT transactions by copying a
 * terminal record and the merchant registry settings into one shared ISO8583 builder. Each public
 * Format method calls iso.Initialize, sets the message type and fields, and takes the card details
 * either from the stored account number or from track 2 data. It then turns on optional table
 * flags by card type code and calls FormatRecord, DumpRecord and LogTransactions in that order.
 * The formatted bytes stay in the builder and are read through GetReqRecord after a Format call.
 * Every Format method returns true, so failures show up only as exceptions.
 */
using System;
using ISO8583_NS;

namespace ccRequest_NS
{
	/// <summary>
	/// Summary description for ccRequest.
	/// </summary>
	 class ccRequest
	{
		/// <summary>
		/// One builder is shared by every Format method, and each method starts by calling
		/// iso.Initialize, so calls must not interleave. The bytes it holds are those of the latest
		/// Format call.
		/// </summary>
		public ISO8583_NS.ISO8583 iso = new ISO8583_NS.ISO8583();
		Table14_NS.Table14 t14		= new Table14_NS.Table14();
		Table22_NS.Table22 t22		= new Table22_NS.Table22();
		Table33_NS.Table33 t33		= new Table33_NS.Table33();
		Table49_NS.Table49 t49		= new Table49_NS.Table49();
		Table62S_NS.Table62S t62	= new Table62S_NS.Table62S();
		Table68_NS.Table68 t68		= new Table68_NS.Table68();
		Table69_NS.Table69 t69		= new Table69_NS.Table69();
		TableDS_NS.TableDS tDS		= new TableDS_NS.TableDS();
		TableVI_NS.TableVI tVI		= new TableVI_NS.TableVI();

		/// <summary>
		/// Public so a caller can set it before calling FormatVoid, which copies it into
		/// Acquirer_Reference_Data. FormatVoid is the only method that reads it; the other methods
		/// write fixed values into that field.
		/// </summary>
		public string sVoidType = "0";

		public ccRequest()
		{}

		/// <summary>
		/// Builds an 0100 message with processing code 450000 that carries the record's
		/// authorization code as Authorization_Identification_Response. Unlike FormatSale it sets
		/// bCapture to true, and for the six listed card types it turns on only the Table 68 flag,
		/// never Tables 14 or 69.
		/// </summary>
		public bool FormatVoiceAuth( TerminalRecord.CTerminalRec tr, RegRead.CRegRead regread )
		{
			iso.Initialize();

			// Start of message.
			iso.sOrderNumber = tr.Req_GetOrderNumber();
			iso.SetMessageTypeID( "0100" );
			iso.AddField( iso.Processing_Code, "450000" );
			iso.AddField( iso.Merchant_ID, regread.GetMid() );
			iso.AddField( iso.Terminal_ID, regread.GetTid() );
			iso.AddField( iso.Merchant_ZIP_Postal_Code, regread.GetMerchantZip() );
			iso.AddField( iso.Network_International_ID_NII, "001" );
			iso.AddField( iso.Merchant_Category_Code, regread.GetMerchantMCC() );
			iso.AddField( iso.POS_Condition_Code, "00" );
			iso.AddField( iso.Amount_of_Transaction, tr.Req_GetAmount() );
			// The folio is trimmed and left-padded with zeros to six characters, so "123 " becomes
			// "000123". PadLeft never shortens, so a folio longer than six characters passes
			// through at full length. Every Format method builds System_Trace the same way.
			iso.AddField( iso.System_Trace, tr.Req_GetFolioNo().Trim().PadLeft(6, '0') );
			iso.AddField( iso.Retrieval_Reference_Number, tr.Req_GetAcqRefData() );

			// The acquirer reference differs by method: 2 here and in Return, Capture,
			// DebitReturn, EBTReturn and EBTVoid; 1 in Sale, DebitAuth, EBTSale and DebitVoid; 0
			// in PreAuth; and sVoidType in FormatVoid.
			iso.AddField( iso.Acquirer_Reference_Data, "2" );
			iso.AddField( iso.Authorization_Identification_Response, tr.Req_GetAuthorizationCode() );

			// Account, expiry and entry mode 901 are added here for every card. They are then
			// added again inside the branch below, with values that depend on Req_GetCardUse.
			iso.AddField( iso.Primary_Account_Number, tr.Req_GetAccountNumber() );

			string sDate = tr.Req_GetExpirationDate();
			// Only a four-character expiry is sent. The two substrings are joined in their
			// original order, so "1225" goes out as "1225"; any other length leaves the field out.
			if( sDate.Length == 4 )
			{
					iso.AddField( iso.Expiration_Date,
						tr.Req_GetExpirationDate().Substring( 0, 2) +
						tr.Req_GetExpirationDate().Substring( 2, 2) );
			}

			iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "901" );

			// sType is first computed from the stored account number. Each branch then replaces
			// it: from the account number again when Req_GetCardUse is false, or from the track 2
			// string when it is true.
			string sType = iso.GetCCType( tr.Req_GetAccountNumber() );
			// When Req_GetCardUse is false, the account number and expiry come from the record,
			// entry mode is 011 and AddAVS may add the ZIP field. When it is true, track 2 is sent
			// and the PAN is extracted from it.
			if( !tr.Req_GetCardUse() )
			{
				iso.AddField( iso.Primary_Account_Number, tr.Req_GetAccountNumber() );

				sDate = tr.Req_GetExpirationDate();
				sType = iso.GetCCType( tr.Req_GetAccountNumber() );
				if( sDate.Length == 4 )
					iso.AddField( iso.Expiration_Date,
								  tr.Req_GetExpirationDate().Substring( 0, 2 ) +
								  tr.Req_GetExpirationDate().Substring( 2, 2 ) );

				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "011" );
				sDate = AddAVS(tr, sDate);
			}
			else
			{
				iso.AddField( iso.Track_2_Data, tr.Req_GetTrack2() );
				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "901" );
				iso.AddField( iso.Primary_Account_Number,
					iso.PrimaryAcctFromTrack2( tr.Req_GetTrack2() ) );
				sType = iso.GetCCType( tr.Req_GetTrack2() );
			}
			// The card type code is saved on the builder and then compared against the six codes
			// below. A code outside those six sets no table flag here.
			iso.sCCtype = sType;

			if( sType == "VI" )
			{
				iso.bTable68 = true;
			}

			if( sType == "MC" )
			{
				iso.bTable68 = true;
			}

			if( sType == "DS" )
			{
				iso.bTable68 = true;
			}

			if( sType == "AX" )
			{
				iso.bTable68 = true;
			}

			if( sType == "DN" )
			{
				iso.bTable68 = true;
			}

			if( sType == "JC" )
			{
				iso.bTable68 = true;
			}

			// bCapture is true only here and in FormatCapture; every other Format method sets it
			// false.
			iso.bCapture = true;
			// FormatRecord is called only after all fields and flags are set. DumpRecord and
			// LogTransactions follow it in the same order in every Format method.
			iso.FormatRecord();
			iso.DumpRecord( 128 );
			iso.LogTransactions( "Request:VoiceAuth" );
			return true;
		}


		/// <summary>
		/// Builds an 0100 sale request with acquirer reference 1. On the non-track path it adds CVV
		/// and ZIP data, and it turns on tables by card type.
		/// </summary>
		public bool FormatSale( TerminalRecord.CTerminalRec tr, RegRead.CRegRead regread )
		{
			iso.Initialize();

			// Start of message.
			iso.sOrderNumber = tr.Req_GetOrderNumber();
			iso.SetMessageTypeID( "0100" );
			// Processing code 000000 is shared with PreAuth, Capture and FormatVoid. The message
			// type, acquirer reference and table flags are what tell these messages apart.
			iso.AddField( iso.Processing_Code, "000000" );
			iso.AddField( iso.Merchant_ID, regread.GetMid() );
			iso.AddField( iso.Terminal_ID, regread.GetTid() );
			iso.AddField( iso.Merchant_ZIP_Postal_Code, regread.GetMerchantZip() );
			iso.AddField( iso.Merchant_Category_Code, regread.GetMerchantMCC() );
			iso.AddField( iso.Network_International_ID_NII, "001" );
			iso.AddField( iso.POS_Condition_Code, "00" );
			iso.AddField( iso.Amount_of_Transaction, tr.Req_GetAmount() );
			iso.AddField( iso.System_Trace, tr.Req_GetFolioNo().Trim().PadLeft(6, '0') );
			iso.AddField( iso.Retrieval_Reference_Number, tr.Req_GetAcqRefData() );
			iso.AddField( iso.Acquirer_Reference_Data, "1" );

			string sDate, sType;
			if( !tr.Req_GetCardUse() )
			{
				iso.AddField( iso.Primary_Account_Number, tr.Req_GetAccountNumber() );

				sDate = tr.Req_GetExpirationDate();
				sType = iso.GetCCType( tr.Req_GetAccountNumber() );
				if( sDate.Length == 4 )
				{
					iso.AddField( iso.Expiration_Date,
								  tr.Req_GetExpirationDate().Substring( 0, 2 ) +
								  tr.Req_GetExpirationDate().Substring( 2, 2 ) );
				}

				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "011" );
				// AddAVS returns the padded ZIP field when it added one, or the trimmed ZIP when
				// that is shorter than five characters. A return longer than five characters
				// therefore means the field was added, and only then is POS condition changed from
				// 00 to 71. For example, ZIP "12345" returns a 31-character string and sets 71,
				// while "1234" returns "1234" and leaves 00.
				sDate = AddAVS(tr, sDate);
				if( sDate.Length > 5 )
					iso.AddField( iso.POS_Condition_Code, "71" );
				// A CVV that is empty after trimming is skipped. Otherwise it goes into Table 49
				// and that table's flag is set.
				string sCvv = tr.Req_GetCVV().Trim();
				if( sCvv.Length > 0 )
				{
					iso.t49.SetCCV(sCvv);
					iso.bTable49 = true;
				}
			}
			else
			{
				// On the track path, the PAN is taken out of the track 2 string, and the card type
				// is derived from the whole track rather than from the account number.
				iso.AddField( iso.Primary_Account_Number,
					iso.PrimaryAcctFromTrack2( tr.Req_GetTrack2() ) );
				iso.AddField( iso.Track_2_Data, tr.Req_GetTrack2() );
				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "901" );
				sType = iso.GetCCType( tr.Req_GetTrack2() );
			}
			iso.sCCtype = sType;
			// Table 14 is seeded with the card type, and the VI table is given an empty value for
			// every type, before the flags below are set.
			iso.t14.SetAuth(sType);
			iso.tVI.SetTableVI("");

			// Each listed type sets Tables 14, 68 and 69. VI also sets the VI table and MC sets
			// the MC table, while DS, DN and JC all share the DS table. Codes outside these six
			// set no table flags.
			if( sType == "VI" )
			{
				iso.bTable14 = true;
				iso.bTable68 = true;
				iso.bTable69 = true;
				iso.bTableVI = true;
			}

			if( sType == "MC" )
			{
				iso.bTable14 = true;
				iso.bTable68 = true;
				iso.bTable69 = true;
				iso.bTableMC = true;
			}

			if( sType == "DS" )
			{
				iso.bTable14 = true;
				iso.bTable68 = true;
				iso.bTable69 = true;
				iso.bTableDS = true;
			}

			// Amex takes Table 14, 68, 69 but not MC DS etc.
			if( sType == "AX" )
			{
				iso.bTable14 = true;
				iso.bTable68 = true;
				iso.bTable69 = true;
			}

			if( sType == "DN" )
			{
				iso.bTable14 = true;
				iso.bTable68 = true;
				iso.bTable69 = true;
				iso.bTableDS = true;
			}

			if( sType == "JC" )
			{
				iso.bTable14 = true;
				iso.bTable68 = true;
				iso.bTable69 = true;
				iso.bTableDS = true;
			}

			iso.bCapture = false;
			iso.FormatRecord();
			iso.DumpRecord( 128 );
			iso.LogTransactions( "Request:Sale" );
			return true;
		}


		/// <summary>
		/// Builds an 0200 debit request. The money back amount decides the processing code, the PIN
		/// block and key serial data are always sent, and the PAN always comes from track 2, since
		/// this method has no non-track branch.
		/// </summary>
		public bool FormatDebitAuth( TerminalRecord.CTerminalRec tr, RegRead.CRegRead regread )
		{
			iso.Initialize();

			// Start of message.
			iso.sOrderNumber = tr.Req_GetOrderNumber();
			string sAmount = tr.Req_GetAmount();
			// Money back becomes twelve digits by dropping the decimal point and left-padding with
			// zeros, so "5.00" becomes "000000000500". An all-zero result gives processing code
			// 009000 with no Additional_Amounts; any other value gives 099000 and sends the
			// amount.
			string sMoneyBack = tr.Req_GetMoneyBack().Replace(".","").Trim().PadLeft(12,'0');
			iso.SetMessageTypeID( "0200" );
			if(sMoneyBack.Trim() == "000000000000")
				iso.AddField( iso.Processing_Code, "009000" );
			else
			{
				iso.AddField( iso.Processing_Code, "099000" );
				iso.AddField( iso.Additional_Amounts, sMoneyBack );
			}

			// Time and the first four characters of the date are added inside a try. Any exception
			// there, such as a date shorter than four characters failing Substring, is rethrown as
			// a plain "Invalid Date/Time" exception. The other Format methods let such errors pass
			// unchanged.
			try
			{
				iso.AddField( (int)FieldNumber.fLocalTime, tr.Req_GetTransactionTime() );
				iso.AddField( (int)FieldNumber.fLocalDate, tr.Req_GetTransactionDate().Substring(0, 4) );
			}
			catch(Exception)
			{
				throw new Exception("Invalid Date/Time");
			}
			iso.AddField( iso.Merchant_ID, regread.GetMid() );
			iso.AddField( iso.Terminal_ID, regread.GetTid() );
			iso.AddField( iso.Merchant_Category_Code, regread.GetMerchantMCC() );
			iso.AddField( iso.Network_International_ID_NII, "001" );
			iso.AddField( iso.POS_Condition_Code, "00" );
			iso.AddField( iso.Amount_of_Transaction, sAmount );
			iso.AddField( iso.System_Trace, tr.Req_GetFolioNo().Trim().PadLeft(6, '0') );
			iso.AddField( iso.Retrieval_Reference_Number, tr.Req_GetAcqRefData() );
			iso.AddField( iso.Acquirer_Reference_Data, "1" );

			// Unlike the credit methods, this sends a PIN block and adds no expiry or ZIP field.
			iso.AddField( iso.Encrypted_PIN_Data, tr.Req_GetPinPadBlock() );
			iso.AddField( iso.Primary_Account_Number,
				iso.PrimaryAcctFromTrack2( tr.Req_GetTrack2() ) );
			iso.AddField( iso.Track_2_Data, tr.Req_GetTrack2() );
			iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "901" );
			string sType = iso.GetCCType( tr.Req_GetTrack2() );
			iso.bTable33 = true;
			// The key serial data for Table 33 is the pin pad KSN followed by the KsnX value,
			// joined into one string and passed as a char array.
			iso.t33.SetKeySer((tr.Req_GetPinPadKsn()+tr.Req_GetKsnX()).ToCharArray());

			iso.sCCtype = sType;
			iso.bCapture = false;
			iso.FormatRecord();
			iso.DumpRecord( 128 );
			iso.LogTransactions( "Request:Debit Auth" );
			return true;
		}


		/// <summary>
		/// Builds an 0200 EBT request whose processing code is assembled from three two-character
		/// parts, chosen by the EBT type and the money back amount. Table 62S is enabled for every
		/// type.
		/// </summary>
		public bool FormatEBTSale( TerminalRecord.CTerminalRec tr, RegRead.CRegRead regread )
		{
			iso.Initialize();

			// Start of message.
			iso.sOrderNumber = tr.Req_GetOrderNumber();
			string sAmount = tr.Req_GetAmount();
			string sMoneyBack = tr.Req_GetMoneyBack().Replace(".","").Trim().PadLeft(12,'0');
			iso.SetMessageTypeID( "0200" );

			char cEbtType = tr.Req_GetEBT_Type();
			string sTransType = "00";
			string sFromAcct  = "00";
			string sToAcct    = "00";

			// Any nonzero money back changes the transaction part to 09 and sends the amount.
			// Types B and b later reassign this part to 31.
			if(sMoneyBack.Trim() != "000000000000") 
			{
				sTransType = "09";
				iso.AddField( iso.Additional_Amounts, sMoneyBack );
			}
			// Table 62S is initialized and enabled for every EBT type, though only type V gives it
			// a voucher number.
			iso.t62S.Initialize();
			iso.bTable62S = true;
			iso.AddField( iso.Acquirer_Reference_Data, "1" );
			iso.AddField( iso.POS_Condition_Code, "00" );

			// Worked codes: F with no money back gives "00"+"98"+"00" = 009800, and C with money
			// back gives 099600. B gives 319600 whatever the money back. An unknown type leaves
			// all three parts at 00, giving 000000.
			switch(cEbtType)
			{
				case 'F':		//Food Stamp on a No Voucher terminal.
					sToAcct = "98"; 
					break;
				case 'C':		//Cash Benefits F-DF-0200
					sToAcct = "96";
					break;
				case 'B':
					sTransType = "31"; 
					sToAcct    = "96";
					break;
				case 'b':
					sTransType = "31"; 
					sToAcct    = "98";
					break;
				case 'V':		//Food Stamp on a Voucher terminal
					sToAcct = "98"; 
					iso.t62S.SetVoucherNumber( tr.Req_GetFoodStampVoucher() );
					iso.AddField( iso.Authorization_Identification_Response, tr.Req_GetAuthorizationCode());
					iso.AddField( iso.POS_Condition_Code, "00" );
					// For type V, acquirer reference 2 and POS condition 00 are added after the
					// generic 1 and 00 set before the switch, so those fields are given twice.
					iso.AddField( iso.Acquirer_Reference_Data, "2");
					break;
				default:
					break;
			}


			// The processing code is added only after the switch, because the EBT type can change
			// the parts it is built from.
			iso.AddField( iso.Processing_Code, sTransType + sToAcct + sFromAcct );
			iso.AddField( (int)FieldNumber.fLocalTime, tr.Req_GetTransactionTime() );
			iso.AddField( (int)FieldNumber.fLocalDate, tr.Req_GetTransactionDate().Substring(0, 4) );
			iso.AddField( iso.Merchant_ID, regread.GetMid() );
			iso.AddField( iso.Terminal_ID, regread.GetTid() );
			iso.AddField( iso.Merchant_Category_Code, regread.GetMerchantMCC() );
			iso.AddField( iso.Network_International_ID_NII, "001" );
			iso.AddField( iso.Amount_of_Transaction, sAmount );
			iso.AddField( iso.System_Trace, tr.Req_GetFolioNo().Trim().PadLeft(6, '0') );
			iso.AddField( iso.Retrieval_Reference_Number, tr.Req_GetAcqRefData() );

			string sDate, sType;

			if( !tr.Req_GetCardUse() )
			{
				iso.AddField( iso.Primary_Account_Number, tr.Req_GetAccountNumber() );
				// On the non-track path a fixed four-character expiry is used instead of the
				// record's, so the length test always passes and the field is always sent.
				sDate ="1204";
				sType = iso.GetCCType( tr.Req_GetAccountNumber() );
				if( sDate.Length == 4 )
				{
					iso.AddField( iso.Expiration_Date,
						sDate.Substring( 0, 2 ) +
						sDate.Substring( 2, 2 ) );
				}
				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "011" );
			}
			else
			{
				iso.AddField( iso.Primary_Account_Number,
					iso.PrimaryAcctFromTrack2( tr.Req_GetTrack2() ) );
				iso.AddField( iso.Track_2_Data, tr.Req_GetTrack2() );
				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "901" );
				sType = iso.GetCCType( tr.Req_GetTrack2() );
				// The PIN block and Table 33 key serial data are sent only on the track path; the
				// other path sends neither.
				iso.AddField( iso.Encrypted_PIN_Data, tr.Req_GetPinPadBlock() );
				iso.bTable33 = true;
				iso.t33.SetKeySer((tr.Req_GetPinPadKsn()+tr.Req_GetKsnX()).ToCharArray());
			}
			iso.sCCtype = sType;
			iso.bCapture = false;
			iso.FormatRecord();
			iso.DumpRecord( 128 );
			iso.LogTransactions( String.Format("EBT Type {0}", cEbtType) );
			return true;
		}


		/// <summary>
		/// Builds an 0100 return with processing code 200000 and acquirer reference 2. Each of the
		/// six listed card types clears Tables 14, 68 and 69.
		/// </summary>
		public bool FormatReturn( TerminalRecord.CTerminalRec tr, RegRead.CRegRead regread )
		{
			iso.Initialize();

			// Start of message.
			iso.sOrderNumber = tr.Req_GetOrderNumber();
			iso.SetMessageTypeID( "0100" );
			iso.AddField( iso.Processing_Code, "200000" );
			iso.AddField( iso.Merchant_ID, regread.GetMid() );
			iso.AddField( iso.Terminal_ID, regread.GetTid() );
			iso.AddField( iso.Merchant_ZIP_Postal_Code, regread.GetMerchantZip() );
			iso.AddField( iso.Merchant_Category_Code, regread.GetMerchantMCC() );
			iso.AddField( iso.Network_International_ID_NII, "001" );
			iso.AddField( iso.POS_Condition_Code, "00" );
			string sDate, sType;

			// Convert to positive amount
			string sAmount = tr.Req_GetAmount();
			// The minus sign is replaced by a space rather than removed, so the length stays the
			// same: "-12.50" becomes " 12.50".
			sAmount  = sAmount.Replace( '-', ' ' );
			iso.AddField( iso.Amount_of_Transaction, sAmount );
			iso.AddField( iso.System_Trace, tr.Req_GetFolioNo().Trim().PadLeft(6, '0') );
			iso.AddField( iso.Retrieval_Reference_Number, tr.Req_GetAcqRefData() );

			iso.AddField( iso.Acquirer_Reference_Data, "2" );
			if( !tr.Req_GetCardUse() )
			{
				iso.AddField( iso.Primary_Account_Number, tr.Req_GetAccountNumber() );

				sDate = tr.Req_GetExpirationDate();
				sType = iso.GetCCType( tr.Req_GetAccountNumber() );
				if( sDate.Length == 4 )
				{
					iso.AddField( iso.Expiration_Date,
								  tr.Req_GetExpirationDate().Substring( 0, 2 ) +
								  tr.Req_GetExpirationDate().Substring( 2, 2 ) );
				}

				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "011" );
				sDate = AddAVS(tr, sDate);
			}
			else
			{
				iso.AddField( iso.Track_2_Data, tr.Req_GetTrack2() );
				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "901" );
				iso.AddField( iso.Primary_Account_Number,
					iso.PrimaryAcctFromTrack2( tr.Req_GetTrack2() ) );
				sType = iso.GetCCType( tr.Req_GetTrack2() );
			}

			string sTable14 = tr.Req_GetTable14();
			iso.sCCtype = sType;


			// Every listed type clears the same three flags. A type outside the six leaves them
			// untouched here.
			if( sType == "VI" )
			{
				iso.bTable14 = false;
				iso.bTable68 = false;
				iso.bTable69 = false;
			}

			if( sType == "MC" )
			{
				iso.bTable14 = false;
				iso.bTable68 = false;
				iso.bTable69 = false;
			}

			if( sType == "DS" )
			{
				iso.bTable14 = false;
				iso.bTable68 = false;
				iso.bTable69 = false;
			}

			if( sType == "AX" )
			{
				iso.bTable14 = false;
				iso.bTable68 = false;
				iso.bTable69 = false;
			}

			if( sType == "DN" )
			{
				iso.bTable14 = false;
				iso.bTable68 = false;
				iso.bTable69 = false;
			}

			if( sType == "JC" )
			{
				iso.bTable14 = false;
				iso.bTable68 = false;
				iso.bTable69 = false;
			}

			iso.bCapture = false;
			iso.FormatRecord();
			iso.DumpRecord( 128 );
			iso.LogTransactions( "Request:Return" );
			return true;
		}


		/// <summary>
		/// Builds an 0400 credit void. Unless bRetryVoid is set, it resends the original Table 14
		/// with first and total auth amounts; a retry sends no Table 14 and is logged as a timeout
		/// void.
		/// </summary>
		public bool FormatVoid( TerminalRecord.CTerminalRec tr, RegRead.CRegRead regread, bool bRetryVoid )
		{
			iso.Initialize();

			// Start of message.
			iso.sOrderNumber = tr.Req_GetOrderNumber();
			iso.SetMessageTypeID( "0400" );
			iso.AddField( iso.Processing_Code, "000000" );
			iso.AddField( iso.Merchant_ID, regread.GetMid() );
			iso.AddField( iso.Terminal_ID, regread.GetTid() );
			iso.AddField( iso.Merchant_ZIP_Postal_Code, regread.GetMerchantZip() );
			iso.AddField( (int)FieldNumber.fLocalTime, tr.Req_GetTransactionTime() );
			iso.AddField( (int)FieldNumber.fLocalDate, tr.Req_GetTransactionDate().Substring(0, 4) );
			iso.AddField( iso.Merchant_Category_Code, regread.GetMerchantMCC() );
			iso.AddField( iso.Network_International_ID_NII, "001" );
			iso.AddField( iso.POS_Condition_Code, "00" );
			string sDate, sType;

			// Convert to positive amount
			string sAmount = tr.Req_GetAmount();
			sAmount  = sAmount.Replace( '-', ' ' );
			iso.AddField( iso.Amount_of_Transaction, sAmount );
			iso.AddField( iso.Authorization_Identification_Response, tr.Req_GetAuthorizationCode() );
			iso.AddField( iso.System_Trace, tr.Req_GetFolioNo().Trim().PadLeft(6, '0') );
			iso.AddField( iso.Retrieval_Reference_Number, tr.Req_GetAcqRefData() );

			iso.AddField( iso.Acquirer_Reference_Data, sVoidType );
			// The PAN comes from the stored account number on both entry paths, and only the entry
			// mode differs between them; no track data is sent.
			iso.AddField( iso.Primary_Account_Number, tr.Req_GetAccountNumber() );

			sDate = tr.Req_GetExpirationDate();
			if( sDate.Length == 4 )
			{
				iso.AddField( iso.Expiration_Date,
						 tr.Req_GetExpirationDate().Substring( 0, 2 ) +
						 tr.Req_GetExpirationDate().Substring( 2, 2 ) );
			}

			if( !tr.Req_GetCardUse() )
			{
				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "011" );
			}
			else
			{
				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "901" );
			}

			if( !bRetryVoid )
			{
				string sTable14 = tr.Req_GetTable14();
				// The Table 14 text must be at least two characters long, because Substring(2)
				// throws otherwise. Its first two characters are skipped.
				iso.t14.SetTable14( sTable14.Substring(2) );
				// The first auth amount is the amount minus gratuity, so 25.00 - 5.00 = 20.00. It
				// is written with Decimal.ToString, so its format follows the current culture. The
				// same value is used for both the first and the total auth amount.
				Decimal dFirstAuthAmt = tr.Req_GetDecimalAmount() - tr.Req_GetDecimalGratuityAmt();
				string sFirstAuthAmt  = dFirstAuthAmt.ToString();
				iso.t14.SetFirstAuthAmt	 ( sFirstAuthAmt );
				iso.t14.SetTotalAuthAmt	 ( sFirstAuthAmt );
				iso.bTable14 = true;
			}

			// The card type comes from the stored account number after Table 14 is prepared.
			// AddAVS then adds the ZIP field when the ZIP has five or more characters.
			sType = iso.GetCCType( tr.Req_GetAccountNumber() );
			iso.sCCtype = sType;
			sDate = AddAVS(tr, sDate);

			// Listed types set Table 14 and clear Tables 68 and 69. This sets bTable14 even on a
			// retry, which is why the retry check below must come after these blocks.
			if( sType == "VI" )
			{
				iso.bTable14 = true;

				iso.bTable68 = false;
				iso.bTable69 = false;

			}

			if( sType == "MC" )
			{
				iso.bTable14 = true;

				iso.bTable68 = false;
				iso.bTable69 = false;
			}

			if( sType == "DS" )
			{
				iso.bTable14 = true;

				iso.bTable68 = false;
				iso.bTable69 = false;
			}

			if( sType == "AX" )
			{
				iso.bTable14 = true;

				iso.bTable68 = false;
				iso.bTable69 = false;
			}

			if( sType == "DN" )
			{
				iso.bTable14 = true;

				iso.bTable68 = false;
				iso.bTable69 = false;
			}

			if( sType == "JC" )
			{
				iso.bTable14 = true;

				iso.bTable68 = false;
				iso.bTable69 = false;
			}

			// Runs last, so that a retry always goes out without Table 14, overriding the true set
			// above.
			if( bRetryVoid )
			{
				iso.bTable14 = false;
			}

			iso.bCapture = false;
			iso.FormatRecord();
			iso.DumpRecord( 128 );
			if( bRetryVoid )
			{
				iso.LogTransactions( "TIMEOUT Credit Void" );
			}
			else
			{
				iso.LogTransactions( "Request:Void" );
			}
			return true;
		}

		/// <summary>
		/// Builds an 0100 request like FormatSale but with acquirer reference 0. On the non-track
		/// path, POS condition 71 is always sent, whatever AddAVS finds.
		/// </summary>
		public bool FormatPreAuth( TerminalRecord.CTerminalRec tr, RegRead.CRegRead regread )
		{
			iso.Initialize();

			// Start of message.
			iso.sOrderNumber = tr.Req_GetOrderNumber();
			iso.SetMessageTypeID( "0100" );
			iso.AddField( iso.Processing_Code, "000000" );
			iso.AddField( iso.Merchant_ID, regread.GetMid() );
			iso.AddField( iso.Terminal_ID, regread.GetTid() );
			iso.AddField( iso.Merchant_ZIP_Postal_Code, regread.GetMerchantZip() );
			iso.AddField( iso.Merchant_Category_Code, regread.GetMerchantMCC() );
			iso.AddField( iso.Network_International_ID_NII, "001" );
			iso.AddField( iso.POS_Condition_Code, "00" );
			iso.AddField( iso.Amount_of_Transaction, tr.Req_GetAmount() );
			iso.AddField( iso.System_Trace, tr.Req_GetFolioNo().Trim().PadLeft(6, '0') );
			iso.AddField( iso.Retrieval_Reference_Number, tr.Req_GetAcqRefData() );

			iso.AddField( iso.Acquirer_Reference_Data, "0" );

			string sDate, sType;
			if( !tr.Req_GetCardUse() )
			{
				iso.AddField( iso.Primary_Account_Number, tr.Req_GetAccountNumber() );

				sDate = tr.Req_GetExpirationDate();
				sType = iso.GetCCType( tr.Req_GetAccountNumber() );
				if( sDate.Length == 4 )
				{
					iso.AddField( iso.Expiration_Date,
						tr.Req_GetExpirationDate().Substring( 0, 2) +
						tr.Req_GetExpirationDate().Substring( 2, 2) );
				}


				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "011" );
				iso.AddField( iso.POS_Condition_Code, "71" );
				sDate = AddAVS(tr, sDate);

				string sCvv = tr.Req_GetCVV().Trim();
				if( sCvv.Length > 0 )
				{
					iso.t49.SetCCV(sCvv);
					iso.bTable49 = true;
				}
			}
			else
			{
				iso.AddField( iso.Track_2_Data, tr.Req_GetTrack2() );
				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "901" );
				iso.AddField( iso.Primary_Account_Number,
					iso.PrimaryAcctFromTrack2( tr.Req_GetTrack2() ) );
				sType = iso.GetCCType( tr.Req_GetTrack2() );
			}
			iso.sCCtype = sType;
			iso.t14.SetAuth(sType);
			iso.tVI.SetTableVI("");

			// Uses the same table choice as FormatSale: Tables 14, 68 and 69 for all six types,
			// plus the VI, MC or DS table by type.
			if( sType == "VI" )
			{
				iso.bTable14 = true;
				iso.bTable68 = true;
				iso.bTable69 = true;
				iso.bTableVI = true;
			}

			if( sType == "MC" )
			{
				iso.bTable14 = true;
				iso.bTable68 = true;
				iso.bTable69 = true;
				iso.bTableMC = true;
			}

			if( sType == "DS" )
			{
				iso.bTable14 = true;
				iso.bTable68 = true;
				iso.bTable69 = true;
				iso.bTableDS = true;
			}

			if( sType == "AX" )
			{
				iso.bTable14 = true;
				iso.bTable68 = true;
				iso.bTable69 = true;
			}

			if( sType == "DN" )
			{
				iso.bTable14 = true;
				iso.bTable68 = true;
				iso.bTable69 = true;
				iso.bTableDS = true;
			}

			if( sType == "JC" )
			{
				iso.bTable14 = true;
				iso.bTable68 = true;
				iso.bTable69 = true;
				iso.bTableDS = true;
			}

			iso.bCapture = false;
			iso.FormatRecord();
			iso.DumpRecord( 128 );
			iso.LogTransactions( "Request:PreAuth" );
			return true;
		}


		/// <summary>
		/// Ignores the incoming string and reads the record's ZIP instead. A trimmed ZIP of five or
		/// more characters is right-padded with spaces to 29 and prefixed with "99", giving 31
		/// characters, and is added as the Additional Data field. PadRight never shortens, so a ZIP
		/// longer than 29 passes through at full length. A shorter ZIP adds nothing and is returned
		/// trimmed; FormatSale uses the returned length to tell which happened.
		/// </summary>
		private string AddAVS(TerminalRecord.CTerminalRec tr, string s)
		{
			s = tr.Req_GetZipCode().Trim();
			if( s.Length >= 5 )
			{
				s = s.PadRight(29, ' ');
				s = "99" + s;
				iso.AddField( (int)FieldNumber.fAdditionalData, s );
			}
			return s;
		}


		/// <summary>
		/// Builds an 0100 capture with bCapture set to true. It resends the Table 14 text from the
		/// record, with amounts that depend on the card type.
		/// </summary>
		public bool FormatCapture( TerminalRecord.CTerminalRec tr, RegRead.CRegRead regread )
		{
			iso.Initialize();
			string sDate, sType;

			// Start of message.
			iso.sOrderNumber = tr.Req_GetOrderNumber();
			iso.SetMessageTypeID( "0100" );
			iso.AddField( iso.Processing_Code, "000000" );
			iso.AddField( iso.Merchant_ID, regread.GetMid() );
			iso.AddField( iso.Terminal_ID, regread.GetTid() );
			iso.AddField( iso.Merchant_ZIP_Postal_Code, regread.GetMerchantZip() );
			iso.AddField( iso.Merchant_Category_Code, regread.GetMerchantMCC() );
			iso.AddField( iso.Network_International_ID_NII, "001" );
			iso.AddField( iso.POS_Condition_Code, "00" );
			iso.AddField( iso.Amount_of_Transaction, tr.Req_GetAmount() );
			iso.AddField( iso.System_Trace, tr.Req_GetFolioNo().Trim().PadLeft(6, '0') );
			iso.AddField( iso.Retrieval_Reference_Number, tr.Req_GetAcqRefData() );
			iso.AddField( iso.Acquirer_Reference_Data, "2" );
			iso.AddField( iso.Authorization_Identification_Response, tr.Req_GetAuthorizationCode() );
			iso.AddField( iso.Primary_Account_Number, tr.Req_GetAccountNumber() );

			sDate = tr.Req_GetExpirationDate();
			if( sDate.Length == 4 )
			{
				iso.AddField( iso.Expiration_Date,
					tr.Req_GetExpirationDate().Substring( 0, 2) +
					tr.Req_GetExpirationDate().Substring( 2, 2) );
			}

			if( !tr.Req_GetCardUse() )
			{
				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "011" );
			}
			else
			{
				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "901" );
			}


			// The capture sends back the Table 14 that the authorization's reply gave.
			iso.t14.SetTable14( tr.Req_GetTable14().Substring(2) );
			sType = iso.GetCCType( tr.Req_GetAccountNumber() );
			iso.sCCtype = sType;
			// VI sends both first and total auth amounts, each the amount minus gratuity, plus the
			// record's VI table. MC, DS, DN and JC send only the total, and AX sends neither.
			// Every listed type sets Table 14 and clears Table 68; Table 69 is not touched here.
			if( sType == "VI" )
			{
				iso.bTable14 = true;
				iso.bTableVI = true;
				iso.bTable68 = false;
				Decimal dFirstAuthAmt = tr.Req_GetDecimalAmount() - tr.Req_GetDecimalGratuityAmt();
				string sFirstAuthAmt  = dFirstAuthAmt.ToString();
				iso.t14.SetFirstAuthAmt	 ( sFirstAuthAmt );
				iso.t14.SetTotalAuthAmt	 ( sFirstAuthAmt );
				iso.tVI.SetTableVI		 ( tr.Req_GetTableVI() );
			}

			if( sType == "MC" )
			{
				iso.bTable14 = true;
				Decimal dCTotalAuthAmt = tr.Req_GetDecimalAmount() - tr.Req_GetDecimalGratuityAmt();
				string sCTotalAuthAmt  = dCTotalAuthAmt.ToString();
				iso.t14.SetTotalAuthAmt	 ( sCTotalAuthAmt );
				iso.bTable68 = false;
			}

			if( sType == "DS" )
			{
				iso.bTable14 = true;
				Decimal dCTotalAuthAmt = tr.Req_GetDecimalAmount() - tr.Req_GetDecimalGratuityAmt();
				string sCTotalAuthAmt  = dCTotalAuthAmt.ToString();
				iso.t14.SetTotalAuthAmt	 ( sCTotalAuthAmt );
				iso.bTable68 = false;
			}

			if( sType == "AX" )
			{
				iso.bTable14 = true;
				iso.bTable68 = false;
			}

			if( sType == "DN" )
			{
				iso.bTable14 = true;
				Decimal dCTotalAuthAmt = tr.Req_GetDecimalAmount() - tr.Req_GetDecimalGratuityAmt();
				string sCTotalAuthAmt  = dCTotalAuthAmt.ToString();
				iso.t14.SetTotalAuthAmt	 ( sCTotalAuthAmt );
				iso.bTable68 = false;
			}

			if( sType == "JC" )
			{
				iso.bTable14 = true;
				Decimal dCTotalAuthAmt = tr.Req_GetDecimalAmount() - tr.Req_GetDecimalGratuityAmt();
				string sCTotalAuthAmt  = dCTotalAuthAmt.ToString();
				iso.t14.SetTotalAuthAmt	 ( sCTotalAuthAmt );
				iso.bTable68 = false;
			}

			iso.bCapture = true;
			iso.FormatRecord();
			iso.DumpRecord( 128 );
			iso.LogTransactions( "Request:Capture" );
			return true;
		}


		/// <summary>
		/// Builds an 0200 debit return with processing code 209000 and acquirer reference 2. Like
		/// FormatDebitAuth, it always uses track 2 and sends the PIN block and key serial data, but
		/// its date and time are not wrapped in a try.
		/// </summary>
		public bool FormatDebitReturn( TerminalRecord.CTerminalRec tr, RegRead.CRegRead regread )
		{
			iso.Initialize();

			// Start of message.
			iso.sOrderNumber = tr.Req_GetOrderNumber();
			// The minus sign becomes a space, keeping the string length, so "-8.00" becomes "
			// 8.00".
			string sAmount = tr.Req_GetAmount().Replace('-',' ');
			string sMoneyBack = tr.Req_GetMoneyBack().Replace(".","").Trim().PadLeft(12,'0');
			iso.SetMessageTypeID( "0200" );
			iso.AddField( iso.Processing_Code, "209000" );
			iso.AddField( (int)FieldNumber.fLocalTime, tr.Req_GetTransactionTime() );
			iso.AddField( (int)FieldNumber.fLocalDate, tr.Req_GetTransactionDate().Substring(0, 4) );
			iso.AddField( iso.Merchant_ID, regread.GetMid() );
			iso.AddField( iso.Terminal_ID, regread.GetTid() );
			iso.AddField( iso.Merchant_Category_Code, regread.GetMerchantMCC() );
			iso.AddField( iso.Network_International_ID_NII, "001" );
			iso.AddField( iso.POS_Condition_Code, "00" );
			iso.AddField( iso.Amount_of_Transaction, sAmount );
			iso.AddField( iso.System_Trace, tr.Req_GetFolioNo().Trim().PadLeft(6, '0') );
			iso.AddField( iso.Retrieval_Reference_Number, tr.Req_GetAcqRefData() );
			iso.AddField( iso.Acquirer_Reference_Data, "2" );

			iso.AddField( iso.Encrypted_PIN_Data, tr.Req_GetPinPadBlock() );
			iso.AddField( iso.Primary_Account_Number,
				iso.PrimaryAcctFromTrack2( tr.Req_GetTrack2() ) );
			iso.AddField( iso.Track_2_Data, tr.Req_GetTrack2() );
			iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "901" );
			string sType = iso.GetCCType( tr.Req_GetTrack2() );
			iso.bTable33 = true;
			iso.t33.SetKeySer((tr.Req_GetPinPadKsn()+tr.Req_GetKsnX()).ToCharArray());

			iso.sCCtype = sType;
			iso.bCapture = false;
			iso.FormatRecord();
			iso.DumpRecord( 128 );
			iso.LogTransactions( "Request:Debit Return" );
			return true;
		}


		/// <summary>
		/// Builds an 0400 debit void with processing code 009000. The PIN field gets a constant of
		/// sixteen zeros instead of the record's PIN block, and the AVS field carries one of two
		/// fixed codes chosen by bRetryVoid.
		/// </summary>
		public bool FormatDebitVoid( TerminalRecord.CTerminalRec tr, RegRead.CRegRead regread, bool bRetryVoid )
		{
			iso.Initialize();

			// Start of message.
			iso.sOrderNumber = tr.Req_GetOrderNumber();
			iso.SetMessageTypeID( "0400" );
			iso.AddField( iso.Processing_Code, "009000" );
			iso.AddField( iso.Merchant_ID, regread.GetMid() );
			iso.AddField( iso.Terminal_ID, regread.GetTid() );
			iso.AddField( (int)FieldNumber.fLocalTime, tr.Req_GetTransactionTime() );
			iso.AddField( (int)FieldNumber.fLocalDate, tr.Req_GetTransactionDate().Substring(0, 4) );
			iso.AddField( iso.Merchant_Category_Code, regread.GetMerchantMCC() );
			iso.AddField( iso.Network_International_ID_NII, "001" );
			iso.AddField( iso.POS_Condition_Code, "00" );

			// Convert to positive amount
			string sAmount = tr.Req_GetAmount();
			sAmount  = sAmount.Replace( '-', ' ' );
			iso.AddField( iso.Amount_of_Transaction, sAmount );
			// As in FormatVoid, the original auth code is sent and the PAN and expiry come from
			// the record, not from track 2.
			iso.AddField( iso.Authorization_Identification_Response, tr.Req_GetAuthorizationCode() );
			iso.AddField( iso.System_Trace, tr.Req_GetFolioNo().Trim().PadLeft(6, '0') );
			iso.AddField( iso.Retrieval_Reference_Number, tr.Req_GetAcqRefData() );
			iso.AddField( iso.Acquirer_Reference_Data, "1" );
			iso.AddField( iso.Primary_Account_Number, tr.Req_GetAccountNumber() );

			string sDate = tr.Req_GetExpirationDate();
			if( sDate.Length == 4 )
			{
				iso.AddField( iso.Expiration_Date,
							  tr.Req_GetExpirationDate().Substring( 0, 2 ) +
							  tr.Req_GetExpirationDate().Substring( 2, 2 ) );
			}

			iso.AddField( iso.Encrypted_PIN_Data, "0000000000000000" );
			if( !tr.Req_GetCardUse() )
			{
				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "011" );
			}
			else
			{
				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "901" );
			}

			if( !bRetryVoid )
			{
				iso.AddField( iso.AVS, "254000" );
			}
			else
			{
				iso.AddField( iso.AVS, "254021" );
			}

			string sType = iso.GetCCType( tr.Req_GetAccountNumber() );
			iso.sCCtype = sType;
			// Tables 14, 68 and 69 are cleared for every card type, since this method never
			// compares the type code.
			iso.bTable14 = false;
			iso.bTable68 = false;
			iso.bTable69 = false;

			iso.bCapture = false;
			iso.FormatRecord();
			iso.DumpRecord( 128 );
			if( bRetryVoid )
			{
				iso.LogTransactions( "TIMEOUT DEBIT VOID" );
			}
			else
			{
				iso.LogTransactions( "Request:Debit Void" );
			}
			return true;
		}


		/// <summary>
		/// Builds an 0200 EBT return with the fixed processing code 209800. Only types F and V are
		/// accepted: F disables Table 62S, and V sends the voucher number in it. Any other type
		/// throws before the remaining fields are added.
		/// </summary>
		public bool FormatEBTReturn( TerminalRecord.CTerminalRec tr, RegRead.CRegRead regread )
		{
			char cEbtType = tr.Req_GetEBT_Type();
			iso.Initialize();

			// Start of message.
			iso.sOrderNumber = tr.Req_GetOrderNumber();
			string sAmount = tr.Req_GetAmount().Replace('-',' ');
			string sMoneyBack = tr.Req_GetMoneyBack().Replace(".","").Trim().PadLeft(12,'0');
			iso.SetMessageTypeID( "0200" );
			iso.AddField( iso.Processing_Code, "209800" );

			if( cEbtType == 'F' ) //Food Stamp on a No Voucher terminal.
			{
				iso.bTable62S = false;
			}
			else if( cEbtType == 'V' ) // Food Stamp with voucher.
			{
				iso.t62S.SetVoucherNumber( tr.Req_GetFoodStampVoucher() );
				iso.bTable62S = true;
			}
			else
				throw new Exception(String.Format("Invalid EBT type: {0}", cEbtType));

			iso.AddField( iso.Authorization_Identification_Response, tr.Req_GetAuthorizationCode() );
			iso.AddField( (int)FieldNumber.fLocalTime, tr.Req_GetTransactionTime() );
			iso.AddField( (int)FieldNumber.fLocalDate, tr.Req_GetTransactionDate().Substring(0, 4) );
			iso.AddField( iso.Merchant_ID, regread.GetMid() );
			iso.AddField( iso.Terminal_ID, regread.GetTid() );
			iso.AddField( iso.Merchant_Category_Code, regread.GetMerchantMCC() );
			iso.AddField( iso.Network_International_ID_NII, "001" );
			iso.AddField( iso.POS_Condition_Code, "00" );
			iso.AddField( iso.Amount_of_Transaction, sAmount );
			iso.AddField( iso.System_Trace, tr.Req_GetFolioNo().Trim().PadLeft(6, '0') );
			iso.AddField( iso.Retrieval_Reference_Number, tr.Req_GetAcqRefData() );
			iso.AddField( iso.Acquirer_Reference_Data, "2" );

			string sDate, sType;

			if( !tr.Req_GetCardUse() )
			{
				iso.AddField( iso.Primary_Account_Number, tr.Req_GetAccountNumber() );

				sDate = tr.Req_GetExpirationDate();
				sType = iso.GetCCType( tr.Req_GetAccountNumber() );
				if( sDate.Length == 4 )
				{
					iso.AddField( iso.Expiration_Date,
						tr.Req_GetExpirationDate().Substring( 0, 2 ) +
						tr.Req_GetExpirationDate().Substring( 2, 2 ) );
				}
				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "011" );
			}
			else
			{
				iso.AddField( iso.Track_2_Data, tr.Req_GetTrack2() );
				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "901" );
				iso.AddField( iso.Primary_Account_Number,
					iso.PrimaryAcctFromTrack2( tr.Req_GetTrack2() ) );
				sType = iso.GetCCType( tr.Req_GetTrack2() );
				// The PIN block and Table 33 key serial data are sent only on the track path.
				iso.AddField( iso.Encrypted_PIN_Data, tr.Req_GetPinPadBlock() );
				iso.bTable33 = true;
				iso.t33.SetKeySer((tr.Req_GetPinPadKsn()+tr.Req_GetKsnX()).ToCharArray());
			}

			iso.sCCtype = sType;


			iso.bCapture = false;
			iso.FormatRecord();
			iso.DumpRecord( 128 );
			iso.LogTransactions( "Request:EBT Return type " + cEbtType );

			return true;
		}

		/// <summary>
		/// Builds an 0400 EBT void in which types F and V give processing code 009800, C gives
		/// 009600, and any other type throws a SystemException. bRetryVoid changes only the log
		/// text.
		/// </summary>
		public bool FormatEBTVoid( TerminalRecord.CTerminalRec tr, RegRead.CRegRead regread, bool bRetryVoid )
		{
			iso.Initialize();

			// Start of message.
			iso.sOrderNumber = tr.Req_GetOrderNumber();
			char cEbtType = tr.Req_GetEBT_Type();
			iso.SetMessageTypeID( "0400" );

			if( cEbtType == 'F' ||	//"Food Stamp",
				cEbtType == 'V' )
				iso.AddField( iso.Processing_Code, "009800" );
			else 
				if( cEbtType == 'C' )
				iso.AddField( iso.Processing_Code, "009600" );
			else
				throw new SystemException(String.Format("Invalid EBT type code: {0}",cEbtType));

			iso.AddField( (int)FieldNumber.fLocalTime, tr.Req_GetTransactionTime() );
			iso.AddField( (int)FieldNumber.fLocalDate, tr.Req_GetTransactionDate().Substring(0, 4) );
			iso.AddField( iso.Merchant_ID, regread.GetMid() );
			iso.AddField( iso.Terminal_ID, regread.GetTid() );
			iso.AddField( iso.Merchant_Category_Code, regread.GetMerchantMCC() );
			iso.AddField( iso.Network_International_ID_NII, "001" );
			iso.AddField( iso.POS_Condition_Code, "00" );
			string sDate, sType;

			// Convert to positive amount
			string sAmount = tr.Req_GetAmount();
			sAmount  = sAmount.Replace( '-', ' ' );
			iso.AddField( iso.Amount_of_Transaction, sAmount );
			iso.AddField( iso.Authorization_Identification_Response, tr.Req_GetAuthorizationCode() );
			iso.AddField( iso.System_Trace, tr.Req_GetFolioNo().Trim().PadLeft(6, '0') );
			iso.AddField( iso.Retrieval_Reference_Number, tr.Req_GetAcqRefData() );
			iso.AddField( iso.Acquirer_Reference_Data, "2" );
			iso.AddField( iso.Primary_Account_Number, tr.Req_GetAccountNumber() );
			iso.AddField( iso.Encrypted_PIN_Data, "0000000000000000" );

			sDate = tr.Req_GetExpirationDate();
			if( sDate.Length == 4 )
			{
				iso.AddField( iso.Expiration_Date,
						 tr.Req_GetExpirationDate().Substring( 0, 2 ) +
						 tr.Req_GetExpirationDate().Substring( 2, 2 ) );
			}

			if( !tr.Req_GetCardUse() )
			{
				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "011" );
			}
			else
			{
				iso.AddField( iso.POS_Entry_Mode_PIN_Capability, "901" );
			}

			sType = iso.GetCCType( tr.Req_GetAccountNumber() );
			iso.sCCtype = sType;
			// As in FormatDebitVoid, the three table flags are cleared whatever the card type.
			iso.bTable14 = false;
			iso.bTable68 = false;
			iso.bTable69 = false;

			iso.bCapture = false;
			iso.FormatRecord();
			iso.DumpRecord( 128 );
			if( bRetryVoid )
			{
				iso.LogTransactions( "TIMEOUT EBT VOID " + cEbtType );
			}
			else
			{
				iso.LogTransactions( "Request:EBT void " + cEbtType );
			}
			return true;
		}


		/// <summary>
		/// Returns the builder's uRecord array as it stands. It should be read after a Format
		/// method has called FormatRecord, since the next Format call works on the same builder.
		/// </summary>
		public byte[] GetReqRecord()
		{
			return iso.uRecord;
		}
	}
}
