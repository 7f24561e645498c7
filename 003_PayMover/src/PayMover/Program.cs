/*
 * Runs one payment transaction per process. It reads a fixed-length request record from the input
 * file named on the command line, or with -b or -s builds a batch settle or totals request
 * instead, and takes the account token from the registry. One authorization-type character picks
 * the request kind and fills a credit, debit or batch request. TransactionClient.doTransaction
 * sends the request and the reply is logged. Credit and debit replies become a response record
 * marked AP or ER in the output file, while batch replies are only logged. Main sets the static
 * paths and logger before the two file helpers use them.
 */
using System;
using System.IO;

using Paygateway;
using TerminalRecord;
using RegRead;

namespace PayMover
{
    /// <summary>
    /// All state lives in static fields because Main and the two static file helpers share the
    /// paths and the logger.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Set only when the first argument does not start with '-', so in single-argument -b or -s
        /// mode both stay null and neither file helper is reached.
        /// </summary>
        static String sInputFile;
        static String sOutputFile;
        /// <summary>
        /// Main creates this before anything else, and both file helpers log through it, so they
        /// cannot run before Main has set it.
        /// </summary>
        static HLog log;
        /***************************/
        static void Main(string[] args)
        {
            log = new HLog();
            log.Append("--- Credit Card Client ---");

            // TranType starts as BATCH (0), which both switches below handle exactly like CREDIT;
            // BATCH_TRANS marks settle and totals requests, which send a BatchRequest and never
            // write a response record.
            const int TRANS_TYPE_BATCH = 0x00;
            const int TRANS_TYPE_CREDIT = 0x01;
            const int TRANS_TYPE_DEBIT = 0x02;
            const int TRANS_TYPE_BATCH_TRANS = 0x03;
            int TranType = TRANS_TYPE_BATCH;
            int i;
            // built_in means the request comes from the command line rather than a record file;
            // debug_flag makes the error exits and the normal end wait for a key press.
            bool built_in = false;
            bool debug_flag = false;
            // NUL maps to AUTH in the switch below; a record file overwrites this value, and -b or
            // -s set it directly.
            char authtype = '\0';
            string sAmount;
            // Settle passes this empty id to setBatchId.
            string batchid = "";

            // Filled first with the KSN and then with the PIN block, so each fill must be copied
            // into a string before the next one overwrites it.
            byte[] rec = new byte[16];                   //For pin information
            // Replaced by the file contents unless built_in, in which case CTerminalRec wraps this
            // unfilled buffer.
            byte[] requestRecord = new byte[CTerminalRec.RecordLength];  //the buffer that contains the request information

            // Request objects for all three kinds are created up front; only the one matching
            // TranType is filled and sent, and each response variable stays null unless its
            // doTransaction call returns.
            RegRead.CRegRead RegistryReader = new RegRead.CRegRead();
            CreditCardRequest CCReq = new CreditCardRequest();
            CreditCardResponse CCResp = null;

            DebitCardRequest DCReq = new DebitCardRequest();
            DebitCardResponse DCResp = null;

			BatchRequest BatchReq = new BatchRequest();
			BatchResponse BatchResp = null;

            String acct_token;
            // RegRead must run before GetAccountToken, which returns null until then; the token
            // goes with every doTransaction call.
            RegistryReader.RegRead();
            acct_token = RegistryReader.GetAccountToken();

            //using input output files
            if (args.Length >= 2 && !args[0].StartsWith("-"))
            {
                // The first argument is the request file and the second the response file, e.g.
                // 'req.dat resp.dat'.
                sInputFile = args[0];
                sOutputFile = args[1];
            }
            else if (args.Length == 1 && args[0] == "-b")
            {
                // -b alone settles the credit-card batch without reading any request file.
                built_in = true;
                batchid = "";
                authtype = 'b';
            }
            else if (args.Length == 1 && args[0] == "-s")
            {
                built_in = true;
                // -s alone asks for batch totals without reading any request file.
                authtype = 's';
            }
            // The third argument is checked no matter which branch ran, so 'in out -s' skips the
            // input file and asks for totals, while 'in out -debug' keeps file mode and turns on
            // the pauses.
            if (args.Length > 2)
            {
                if (args[2] == "-s")
                {
                    built_in = true;
                    authtype = 's';
                }
                else if(args[2] == "-debug")
                {
                    debug_flag = true;
                }
            }

            //Open the input file for reading
            if (!built_in)
            {
                //it is more safe to check return value from Req_GetTerminalRecord(), because
                //this value can be null and it should not crash the terminal's app
                if ((requestRecord = Req_GetTerminalRecord()) == null)
                {
                    // With unrecognised arguments sInputFile is null, and File.Exists returns
                    // false for null, so the run ends here with no response file and no pause.
                    log.Append("No Input File");
                    return; // failure
                }
            }
            
            // In built-in mode this wraps the unfilled buffer; the 'b' and 's' cases never call
            // its request getters.
            TerminalRecord.CTerminalRec TerminalRec = new TerminalRecord.CTerminalRec(requestRecord);
            // Starts empty and is filled by the Rsp_Put setters; its bytes reach the output file
            // only for credit and debit.
            TerminalRecord.CTerminalRec ResponseRec = new TerminalRecord.CTerminalRec();

            // Only TransactionProtocolException is caught while the request is built; anything
            // else thrown here, such as Substring on a short expiration field, propagates out of
            // Main.
            try
            {
                //read request to extract authorization type
                if (!built_in)
                {
                    // A character that matches no case below leaves TranType at BATCH, so the
                    // unfilled CCReq still goes down the credit path.
                    authtype = TerminalRec.Req_GetAuthorizationType();
                }

                switch (authtype)
                {
                    // NUL, space and 'C' all build a credit authorization with restaurant
                    // industry.
                    case '\x00':
                    case ' ':
                    case 'C':
                        TranType = TRANS_TYPE_CREDIT;
                        log.Append("AUTH");
                        CCReq.setOrderId(TerminalRec.Req_PPI_Order_Number());
                        CCReq.setChargeType(CreditCardRequest.AUTH);
                        sAmount = TerminalRec.Req_GetAmount();
                        // Trim removes '$' only at the ends, so '$12.50' becomes '12.50'; no other
                        // case strips it.
                        sAmount = sAmount.Trim('$');
                        CCReq.setChargeTotal(sAmount);
                        CCReq.setIndustry(CreditCardRequest.RESTAURANT);


                        //get manually keyed card number
                        if (!TerminalRec.Req_GetCardUse())
                        {
                            CCReq.setCreditCardNumber(TerminalRec.Req_GetAccountNumber());
                            // The expiration field is read as MMYY, so '0927' gives month '09' and
                            // year '2027'; fewer than four characters make Substring throw.
                            CCReq.setExpireMonth(TerminalRec.Req_GetExpirationDate().Substring(0, 2));
                            CCReq.setExpireYear("20" + TerminalRec.Req_GetExpirationDate().Substring(2, 2));
                            // CVV and postal code are sent only for keyed AUTH and SALE.
                            CCReq.setCreditCardVerificationNumber(TerminalRec.Req_GetCVV());
                            CCReq.setBillPostalCode(TerminalRec.Req_GetZipCode());
                            CCReq.setTransactionConditionCode(CreditCardRequest.TCC_CARDHOLDER_PRESENT_RETAIL_ORDER_KEYED);
                        }
                        //or the track 2 data
                        else
                        {
                            string sTrack2 = TerminalRec.Req_GetTrack2();

                            //as per PayLeap instructions, to work with paygateway sdk
                            //track2 must begin with ";" and end with "?"
                            sTrack2 = ";" + sTrack2; 
                            // A track read as 'ABC' is sent as ';ABC?'; the sentinels are added
                            // even if the record already holds them.
                            sTrack2 += "?";

                            CCReq.setTrack2(sTrack2);
                            // Swiped entry sets the condition code without the KEYED suffix and
                            // sends none of the keyed card fields.
                            CCReq.setTransactionConditionCode(CreditCardRequest.TCC_CARDHOLDER_PRESENT_RETAIL_ORDER);
                        }
                        break;
                    // SALE differs from AUTH in charge type and retail industry, and its amount is
                    // sent without trimming '$'.
                    case 'S':
                        TranType = TRANS_TYPE_CREDIT;
                        log.Append("SALE");
                        CCReq.setOrderId(TerminalRec.Req_PPI_Order_Number());
                        CCReq.setChargeType(CreditCardRequest.SALE);
                        sAmount = TerminalRec.Req_GetAmount();
                        CCReq.setChargeTotal(sAmount);
                        CCReq.setIndustry(CreditCardRequest.RETAIL);

                        //get manually keyed card number
                        if (!TerminalRec.Req_GetCardUse())
                        {
                            CCReq.setCreditCardNumber(TerminalRec.Req_GetAccountNumber());
                            CCReq.setExpireMonth(TerminalRec.Req_GetExpirationDate().Substring(0, 2));
                            CCReq.setExpireYear("20" + TerminalRec.Req_GetExpirationDate().Substring(2, 2));
                            CCReq.setCreditCardVerificationNumber(TerminalRec.Req_GetCVV());
                            CCReq.setBillPostalCode(TerminalRec.Req_GetZipCode());
                            CCReq.setTransactionConditionCode(CreditCardRequest.TCC_CARDHOLDER_PRESENT_RETAIL_ORDER_KEYED);
                        }
                        //or the track 2 data
                        else
                        {
                            string sTrack2 = TerminalRec.Req_GetTrack2();

                            //track2 must begin with ";" and end with "?"
                            sTrack2 = ";" + sTrack2;
                            sTrack2 += "?";

                            CCReq.setTrack2(sTrack2);
                            CCReq.setTransactionConditionCode(CreditCardRequest.TCC_CARDHOLDER_PRESENT_RETAIL_ORDER);
                        }
                        break;
                    // FORCE_AUTH carries the approval code from the request record; no industry,
                    // CVV or postal code is set.
                    case 'P':
                        TranType = TRANS_TYPE_CREDIT;
                        log.Append("FORCE_AUTH");
                        CCReq.setChargeType(CreditCardRequest.FORCE_AUTH);
                        CCReq.setOrderId(TerminalRec.Req_PPI_Order_Number());
                        sAmount = TerminalRec.Req_GetAmount();
                        CCReq.setChargeTotal(sAmount);
                        CCReq.setBankApprovalCode(TerminalRec.Req_GetAuthorizationCode());

                        //get manually keyed card number
                        if (!TerminalRec.Req_GetCardUse())
                        {
                            CCReq.setCreditCardNumber(TerminalRec.Req_GetAccountNumber());
                            CCReq.setExpireMonth(TerminalRec.Req_GetExpirationDate().Substring(0, 2));
                            CCReq.setExpireYear("20" + TerminalRec.Req_GetExpirationDate().Substring(2, 2));
                            CCReq.setTransactionConditionCode(CreditCardRequest.TCC_CARDHOLDER_PRESENT_RETAIL_ORDER_KEYED);
                            
                        }
                        //or the track 2 data
                        else
                        {
                            string sTrack2 = TerminalRec.Req_GetTrack2();

                            //as per PayLeap instructions, to work with paygateway sdk
                            //track2 must begin with ";" and end with "?"
                            sTrack2 = ";" + sTrack2;
                            sTrack2 += "?";

                            CCReq.setTrack2(sTrack2);
                            CCReq.setTransactionConditionCode(CreditCardRequest.TCC_CARDHOLDER_PRESENT_RETAIL_ORDER);
                        }
                        break;
                    // FORCE_SALE is built the same way as FORCE_AUTH apart from the charge type.
                    case 'Q':
                        TranType = TRANS_TYPE_CREDIT;
                        log.Append("FORCE_SALE");
                        CCReq.setChargeType(CreditCardRequest.FORCE_SALE);
                        CCReq.setOrderId(TerminalRec.Req_PPI_Order_Number());
                        sAmount = TerminalRec.Req_GetAmount();
                        CCReq.setChargeTotal(sAmount);
                        CCReq.setBankApprovalCode(TerminalRec.Req_GetAuthorizationCode());

                        //get manually keyed card number
                        if (!TerminalRec.Req_GetCardUse())
                        {
                            CCReq.setCreditCardNumber(TerminalRec.Req_GetAccountNumber());
                            CCReq.setExpireMonth(TerminalRec.Req_GetExpirationDate().Substring(0, 2));
                            CCReq.setExpireYear("20" + TerminalRec.Req_GetExpirationDate().Substring(2, 2));
                            CCReq.setTransactionConditionCode(CreditCardRequest.TCC_CARDHOLDER_PRESENT_RETAIL_ORDER_KEYED);
                        }
                        //or the track 2 data
                        else
                        {
                            string sTrack2 = TerminalRec.Req_GetTrack2();

                            //as per PayLeap instructions, to work with paygateway sdk
                            //track2 must begin with ";" and end with "?"
                            sTrack2 = ";" + sTrack2;
                            sTrack2 += "?";

                            CCReq.setTrack2(sTrack2);
                            CCReq.setTransactionConditionCode(CreditCardRequest.TCC_CARDHOLDER_PRESENT_RETAIL_ORDER);
                        }
                        break;
                    // CAPTURE sends no card data; the TxIDc field with trailing spaces trimmed
                    // becomes the reference id, so 'AB12   ' is sent as 'AB12'.
                    case 'F':
                        TranType = TRANS_TYPE_CREDIT;
                        log.Append("CAPTURE");
                        CCReq.setChargeType(CreditCardRequest.CAPTURE);
                        CCReq.setOrderId(TerminalRec.Req_PPI_Order_Number());
                        sAmount = TerminalRec.Req_GetAmount();
                        CCReq.setChargeTotal(sAmount);
                        CCReq.setReferenceId(TerminalRec.Req_GetTxIDc().TrimEnd());
                        CCReq.setIndustry(CreditCardRequest.RESTAURANT);

                        break;
                    // ADJUSTMENT is built exactly like CAPTURE except for the charge type.
                    case 'A':
                        TranType = TRANS_TYPE_CREDIT;
                        log.Append("ADJUSTMENT");
                        CCReq.setChargeType(CreditCardRequest.ADJUSTMENT);
                        CCReq.setOrderId(TerminalRec.Req_PPI_Order_Number());
                        sAmount = TerminalRec.Req_GetAmount();
                        CCReq.setChargeTotal(sAmount);
                        CCReq.setReferenceId(TerminalRec.Req_GetTxIDc().TrimEnd());
                        CCReq.setIndustry(CreditCardRequest.RESTAURANT);

                        break;
                    // The independent credit carries its own card data and approval code but sets
                    // no condition code or industry.
                    case 'R':
                        TranType = TRANS_TYPE_CREDIT;
                        log.Append("Independent CREDIT");
                        CCReq.setOrderId(TerminalRec.Req_PPI_Order_Number());
                        CCReq.setChargeType(CreditCardRequest.CREDIT);
                        // Replace swaps the minus sign for a space rather than removing it, so
                        // '-12.50' becomes ' 12.50'.
                        sAmount = TerminalRec.Req_GetAmount().Replace('-', ' ');
                        CCReq.setChargeTotal(sAmount);
                        CCReq.setBankApprovalCode(TerminalRec.Req_GetAuthorizationCode());
                        //get manually keyed card number
                        if (!TerminalRec.Req_GetCardUse())
                        {
                            CCReq.setCreditCardNumber(TerminalRec.Req_GetAccountNumber());
                            CCReq.setExpireMonth(TerminalRec.Req_GetExpirationDate().Substring(0, 2));
                            CCReq.setExpireYear("20" + TerminalRec.Req_GetExpirationDate().Substring(2, 2));
                        }
                        //or the track 2 data
                        else
                        {
                            string sTrack2 = TerminalRec.Req_GetTrack2();

                            //as per PayLeap instructions, to work with paygateway sdk
                            //track2 must begin with ";" and end with "?"
                            sTrack2 = ";" + sTrack2;
                            sTrack2 += "?";

                            CCReq.setTrack2(sTrack2);
                        }
                        break;

                    // The dependent credit sends only the order number and amount, with no card
                    // data, approval code or reference id.
                    case 'r':
                        TranType = TRANS_TYPE_CREDIT;
                        log.Append("Dependent CREDIT");
                        CCReq.setOrderId(TerminalRec.Req_PPI_Order_Number());
                        CCReq.setChargeType(CreditCardRequest.CREDIT);
                        sAmount = TerminalRec.Req_GetAmount().Replace('-', ' ');
                        CCReq.setChargeTotal(sAmount);
                        break;

					// VOID sends the order number and trimmed TxIDc but no amount.
					case 'V' :
						TranType = TRANS_TYPE_CREDIT;
                        log.Append("VOID");
						CCReq.setChargeType(CreditCardRequest.VOID);
                        CCReq.setOrderId(TerminalRec.Req_PPI_Order_Number());
                        CCReq.setReferenceId(TerminalRec.Req_GetTxIDc().TrimEnd());
						break;

					// Both credit queries send only the order number; the response switch formats
					// their state and amounts differently from other types.
					case '?':
                        TranType = TRANS_TYPE_CREDIT;
                        log.Append("QUERY_PAYMENT");
                        CCReq.setChargeType(CreditCardRequest.QUERY_PAYMENT);
						CCReq.setOrderId(TerminalRec.Req_PPI_Order_Number());
						break;

					case 'X':
						TranType = TRANS_TYPE_CREDIT;
                        log.Append("QUERY_CREDIT");
                        CCReq.setChargeType(CreditCardRequest.QUERY_CREDIT);
						CCReq.setOrderId(TerminalRec.Req_PPI_Order_Number());
						break;

					// The debit purchase sends the amount, the 16-byte KSN and PIN block, and then
					// either keyed or swiped card data.
					case 'D' :
                        TranType = TRANS_TYPE_DEBIT;                               //Flag the transaction to debit transaction
                        log.Append("Debit PURCHASE");
                        DCReq.setAccountType(DebitCardRequest.ACCOUNTTYPE_DEFAULT);
                        DCReq.setChargeType(DebitCardRequest.PURCHASE);
                        DCReq.setOrderId(TerminalRec.Req_PPI_Order_Number());
                        sAmount = TerminalRec.Req_GetAmount();
                        DCReq.setChargeTotal(sAmount);

                        TerminalRec.Req_GetPinPadKsn(rec);                                          //Get the KSN
                        // Each byte becomes one char of the same code, so 16 bytes always give a
                        // 16-character string; a 0 byte becomes a NUL char rather than ending the
                        // string.
                        for (i = 0, sAmount = ""; i < 16; i++)
						    sAmount = sAmount + (char) rec[i];
                        DCReq.setKeySerialNumber(sAmount);

                        // This call overwrites rec, so the KSN string had to be built first.
                        TerminalRec.Req_GetPinPadBlock(rec);                                        //Get the Encrypted PIN
                        for (i = 0, sAmount = ""; i < 16; i++)
						    sAmount	= sAmount + (char) rec[i];
                        DCReq.setEncryptedPIN(sAmount);
                        //get manually keyed card number
                        if (!TerminalRec.Req_GetCardUse())
                        {
                            DCReq.setPrimaryAccountNumber(TerminalRec.Req_GetAccountNumber());
                            DCReq.setExpireMonth(TerminalRec.Req_GetExpirationDate().Substring(0, 2));
                            DCReq.setExpireYear("20" + TerminalRec.Req_GetExpirationDate().Substring(2, 2));
                            // Debit uses the PIN_SUPPLIED condition codes, keyed or swiped, where
                            // credit uses the retail-order ones.
                            DCReq.setTransactionConditionCode(DebitCardRequest.TCC_CARDHOLDER_PRESENT_KEYED_PIN_SUPPLIED);
                        }
                        //or the track 2 data
                        else
                        {
                            string sTrack2 = TerminalRec.Req_GetTrack2();

                            //as per PayLeap instructions, to work with paygateway sdk
                            //track2 must begin with ";" and end with "?"
                            sTrack2 = ";" + sTrack2;
                            sTrack2 += "?";

                            DCReq.setTrack2(sTrack2);
                            DCReq.setTransactionConditionCode(DebitCardRequest.TCC_CARDHOLDER_PRESENT_SWIPED_PIN_SUPPLIED);
                        }
                        break;
					// The debit refund uses the same amount, PIN and card handling as the
					// purchase.
					case 'E' :
						log.Append("debit RETURN");
                        TranType = TRANS_TYPE_DEBIT;                               //Flag the transaction to debit transaction
						DCReq.setAccountType(DebitCardRequest.ACCOUNTTYPE_DEFAULT);
						DCReq.setChargeType(DebitCardRequest.REFUND);
                        DCReq.setOrderId(TerminalRec.Req_PPI_Order_Number());
						sAmount  = TerminalRec.Req_GetAmount();
						DCReq.setChargeTotal(sAmount);

						TerminalRec.Req_GetPinPadKsn(rec);                                      //Get the KSN
						for ( i = 0, sAmount = "" ; i < 16 ; i++ )
							sAmount = sAmount + (char) rec[i];
                        DCReq.setKeySerialNumber(sAmount);

						TerminalRec.Req_GetPinPadBlock( rec );                                  //Get the Encrypted PIN
						for ( i = 0, sAmount = ""; i < 16 ; i++) 
							sAmount	= sAmount + (char) rec[i];

                        DCReq.setEncryptedPIN(sAmount);
                        //get manually keyed card number
                        if (!TerminalRec.Req_GetCardUse())
                        {
                            DCReq.setPrimaryAccountNumber(TerminalRec.Req_GetAccountNumber());
                            DCReq.setExpireMonth(TerminalRec.Req_GetExpirationDate().Substring(0, 2));
                            DCReq.setExpireYear("20" + TerminalRec.Req_GetExpirationDate().Substring(2, 2));
                            DCReq.setTransactionConditionCode(DebitCardRequest.TCC_CARDHOLDER_PRESENT_KEYED_PIN_SUPPLIED);
                        }
                        //or the track 2 data
                        else
                        {
                            string sTrack2 = TerminalRec.Req_GetTrack2();

                            //as per PayLeap instructions, to work with paygateway sdk
                            //track2 must begin with ";" and end with "?"
                            sTrack2 = ";" + sTrack2;
                            sTrack2 += "?";

                            DCReq.setTrack2(sTrack2);
                            DCReq.setTransactionConditionCode(DebitCardRequest.TCC_CARDHOLDER_PRESENT_SWIPED_PIN_SUPPLIED);
                        }
                        break;

					// The balance inquiry sets no order number or amount, and keyed entry sends no
					// expiration date.
					case 'I' :
						log.Append("Debit Balance Inquiry");
                        TranType = TRANS_TYPE_DEBIT;                               //Flag the transaction to debit transaction
						DCReq.setAccountType(DebitCardRequest.ACCOUNTTYPE_DEFAULT);
						DCReq.setChargeType(DebitCardRequest.BALANCE_INQUIRY);

						TerminalRec.Req_GetPinPadKsn(rec);                                       //Get the KSN
						for ( i = 0, sAmount = ""; i < 16 ; i++ )
							sAmount = sAmount + (char) rec[i];
                        DCReq.setKeySerialNumber(sAmount);

						TerminalRec.Req_GetPinPadBlock( rec );                                  //Get the Encrypted PIN
						for ( i = 0, sAmount = ""; i < 16 ; i++) 
							sAmount	= sAmount + (char) rec[i];
                        DCReq.setEncryptedPIN(sAmount);
                        //get manually keyed card number
                        if (!TerminalRec.Req_GetCardUse())
                        {
                            DCReq.setPrimaryAccountNumber(TerminalRec.Req_GetAccountNumber());
                            DCReq.setTransactionConditionCode(DebitCardRequest.TCC_CARDHOLDER_PRESENT_KEYED_PIN_SUPPLIED);
                        }
                        //or the track 2 data
                        else
                        {
                            string sTrack2 = TerminalRec.Req_GetTrack2();

                            //as per PayLeap instructions, to work with paygateway sdk
                            //track2 must begin with ";" and end with "?"
                            sTrack2 = ";" + sTrack2;
                            sTrack2 += "?";

                            DCReq.setTrack2(sTrack2);
                            DCReq.setTransactionConditionCode(DebitCardRequest.TCC_CARDHOLDER_PRESENT_SWIPED_PIN_SUPPLIED);
                        }
                        break;

                    // Debit queries send only the order number and the default account type.
                    case 'x':
                        TranType = TRANS_TYPE_DEBIT;                               //Flag the transaction to debit transaction
                        log.Append("Debit QUERY_PURCHASE");
                        DCReq.setChargeType(DebitCardRequest.QUERY_PURCHASE);
                        DCReq.setOrderId(TerminalRec.Req_PPI_Order_Number());
                        DCReq.setAccountType(DebitCardRequest.ACCOUNTTYPE_DEFAULT);
                        break;

                    case 'y':
                        TranType = TRANS_TYPE_DEBIT;                               //Flag the transaction to debit transaction
                        log.Append("Debit QUERY_REFUND");
                        DCReq.setChargeType(DebitCardRequest.QUERY_REFUND);
                        DCReq.setOrderId(TerminalRec.Req_PPI_Order_Number());
                        DCReq.setAccountType(DebitCardRequest.ACCOUNTTYPE_DEFAULT);
                        break;

					// Settle and totals both target the credit-card batch; only settle sets a
					// batch id.
					case 'b' :
                        TranType = TRANS_TYPE_BATCH_TRANS;
						log.Append("SETTLE_ACTION");
						BatchReq.setBatchType( BatchRequest.CREDIT_CARD_BATCH_TYPE );
						BatchReq.setAction( BatchRequest.SETTLE_ACTION );
                        BatchReq.setBatchId(batchid);
						break;

                    case 's':
						TranType = TRANS_TYPE_BATCH_TRANS;
                        log.Append("TOTALS_ACTION");
						BatchReq.setBatchType( BatchRequest.CREDIT_CARD_BATCH_TYPE );
						BatchReq.setAction( BatchRequest.TOTALS_ACTION );
						break;
					
				}
				
			} 
			catch ( TransactionProtocolException exc )
			{
				// Build errors end the run with no response file; with -debug the console waits
				// first.
				log.Append("There was a problem setting credit card request data:");
				log.Append(exc.Message);
				log.Append(exc.StackTrace);
                if (debug_flag)
                    Console.ReadKey();
				return;
			}

            try //trying to perform the transaction    
			{
                // Each cast assumes the reply type matches the request kind; a failed cast throws
                // InvalidCastException, which the catch below logs like any other failure.
                switch ( TranType)
                {
                    case TRANS_TYPE_BATCH:
                    case TRANS_TYPE_CREDIT:
                        log.Append("Request  OrderID       : " + CCReq.getOrderId());
                        log.Append("Request  Reference ID  : " + CCReq.getReferenceId());
                        log.Append("Request  Charge Total  : " + CCReq.getChargeTotal());
                        // Every credit reply field is logged, including the query amounts that
                        // only '?' and 'X' use afterwards.
                        CCResp = (CreditCardResponse)TransactionClient.doTransaction(CCReq, acct_token);
                        log.Append("Response Code          : " + CCResp.getResponseCode());
                        log.Append("Response Text          : " + CCResp.getResponseCodeText());
                        log.Append("Timestamp              : " + CCResp.getTimeStamp());
                        log.Append("Retry Recommended      : " + CCResp.getRetryRecommended());
                        log.Append("Secondary Response Code: " + CCResp.getSecondaryResponseCode());
                        log.Append("Order ID               : " + CCResp.getOrderId());
                        log.Append("Reference ID           : " + CCResp.getReferenceId());
                        log.Append("ISO Code               : " + CCResp.getIsoCode());
                        log.Append("Bank Approval Code     : " + CCResp.getBankApprovalCode());
                        log.Append("Bank Transaction ID    : " + CCResp.getBankTransactionId());
                        log.Append("Batch ID               : " + CCResp.getBatchId());
                        log.Append("AVS Code               : " + CCResp.getAvsCode());
                        log.Append("CC Ver. Response       : " + CCResp.getCreditCardVerificationResponse());
                        log.Append("Query Response         : " + CCResp.getState());
                        log.Append("Query Authorized       : " + CCResp.getAuthorizedAmount());
                        log.Append("Query Captured         : " + CCResp.getCapturedAmount());
                        log.Append("Query Credited         : " + CCResp.getCreditedAmount());

                        break;
                    case TRANS_TYPE_DEBIT:
                        log.Append("Request  OrderID       : " + DCReq.getOrderId());
                        log.Append("Request  Reference ID  : " + DCReq.getReferenceId());
                        log.Append("Request  Charge Total  : " + DCReq.getChargeTotal());

                        DCResp = (DebitCardResponse)TransactionClient.doTransaction(DCReq, acct_token);

                        log.Append("Response Code          : " + DCResp.getResponseCode());
                        log.Append("Response Text          : " + DCResp.getResponseCodeText());
                        log.Append("Timestamp              : " + DCResp.getTimeStamp());
                        log.Append("Retry Recommended      : " + DCResp.getRetryRecommended());
                        log.Append("Secondary Response Code: " + DCResp.getSecondaryResponseCode());
                        log.Append("Order ID               : " + DCResp.getOrderId());
                        log.Append("Reference ID           : " + DCResp.getReferenceId());
                        log.Append("Batch ID               : " + DCResp.getBatchId());
                        log.Append("Query Response         : " + DCResp.getState());

                        break;
                    case TRANS_TYPE_BATCH_TRANS:
                        // For batch requests only the reply is logged, not the request fields.
                        BatchResp = (BatchResponse)TransactionClient.doTransaction(BatchReq, acct_token);

                        log.Append("Batch ID           " + BatchResp.getBatchId());
                        log.Append("Batch State        " + BatchResp.getBatchState());
                        log.Append("Batch Balance State " + BatchResp.getBatchBalanceState());
                        log.Append("Batch ID           " + BatchResp.getBatchId());
                        log.Append("Batch Payments     " + BatchResp.getNumberOfPayments() + "  " + BatchResp.getPaymentTotal());
                        log.Append("Batch Credits      " + BatchResp.getNumberOfCredits() + "  " + BatchResp.getCreditTotal());
                        log.Append("Batch OPened       " + BatchResp.getBatchOpenedTimestamp());
                        log.Append("Batch Closed       " + BatchResp.getBatchClosedTimestamp());

                        break;
                }


			}
			catch ( Exception exc)
			{
				// Any failure while sending or logging ends the run before a response record is
				// built, so no output file is written.
				log.Append("There was a problem performing the transaction:");
				log.Append(exc.Message);
				log.Append(exc.StackTrace);
                if (debug_flag)
                    Console.ReadKey();
				return;
			}
            // Only credit and debit replies get this header: the terminal number is copied back,
            // the message type is raised by 10 (5 becomes 15), and the status is set to 2.
            if (TranType < TRANS_TYPE_BATCH_TRANS)
            {
                ResponseRec.PutTerminalNumber(TerminalRec.GetTerminalNumber());
                ResponseRec.PutMessageType(TerminalRec.GetMessageType() + 10);
                ResponseRec.PutMessageStatus(0x02);
            }

			//Populate the response object    
			switch ( TranType)
            {
                case TRANS_TYPE_BATCH:
                case TRANS_TYPE_CREDIT:
                    // Response code 1 is the only code treated as approved; any other code, or a
                    // null reply, gives 'ER'.
                    if ((CCResp != null) && (CCResp.getResponseCode() == 1))
                    {
                        // AP and ER are the only authorization codes written.
                        ResponseRec.Rsp_PutAuthorizationCode("AP");

                        if (authtype == '?')
                        {
                            String sState;
                            sState = CCResp.getState();
                            // Keeps the text after the first underscore, so 'AB_CD' becomes 'CD';
                            // with no underscore IndexOf returns -1 and the whole state is kept.
                            sState = sState.Substring(sState.IndexOf("_") + 1).TrimStart();
                            // A state of 'CD' with 20.00 authorized and 15.00 captured gives 'CD
                            // A: 20.00 C: 15.00'.
                            ResponseRec.Rsp_PutAuthorizationMessage(sState + " A: " + CCResp.getAuthorizedAmount() + " C: " + CCResp.getCapturedAmount());
                        }
                        else if(authtype == 'X')
                        {
                            String sState;
                            sState = CCResp.getState();
                            sState = sState.Substring(sState.IndexOf("_") + 1).TrimStart();
                            ResponseRec.Rsp_PutAuthorizationMessage(sState + " C: " + CCResp.getCreditedAmount());
                        }
                        else
                        {
                            // Every other credit type passes the gateway's response text through
                            // as the message.
                            ResponseRec.Rsp_PutAuthorizationMessage(CCResp.getResponseCodeText());
                        }


                        // The reference id goes into both the auth response image and the TxIDc
                        // field; only credit also returns the order number.
                        ResponseRec.Rsp_PutAuthorizationNumber(CCResp.getBankApprovalCode());
                        ResponseRec.Rsp_PutAuthResponseImage(CCResp.getReferenceId());
                        ResponseRec.Rsp_PutTxIDc(CCResp.getReferenceId());
                        ResponseRec.Rsp_PutOrderNum(CCResp.getOrderId());


                        // Each credit or debit branch writes exactly one response file, approved
                        // or not.
                        Rsp_PutTerminalRecord(ResponseRec.GetTerminalRecord());
                    }
                    else
                    {
                        ResponseRec.Rsp_PutAuthorizationCode("ER");

                        if (CCResp == null)
                            ResponseRec.Rsp_PutAuthorizationMessage("null response object");					//I suppose you want to identigy the logical error to the user
                        else
                            ResponseRec.Rsp_PutAuthorizationMessage(CCResp.getResponseCodeText());			//I suppose you want to identigy the logical error to the user

                        Rsp_PutTerminalRecord(ResponseRec.GetTerminalRecord());
                    }
                    break;




                case TRANS_TYPE_DEBIT:
                    // Debit approval follows credit but has no query formatting and returns no
                    // order number.
                    if ((DCResp != null) && (DCResp.getResponseCode() == 1))
                    {
                        ResponseRec.Rsp_PutAuthorizationCode("AP");
                        ResponseRec.Rsp_PutAuthorizationMessage(DCResp.getResponseCodeText());
                        ResponseRec.Rsp_PutAuthorizationNumber(DCResp.getBankApprovalCode());
                        ResponseRec.Rsp_PutAuthResponseImage(DCResp.getReferenceId());
                        ResponseRec.Rsp_PutTxIDc(DCResp.getReferenceId());

                        Rsp_PutTerminalRecord(ResponseRec.GetTerminalRecord());
                    }
                    else
                    {
                        ResponseRec.Rsp_PutAuthorizationCode("ER");

                        if (DCResp == null)
                            ResponseRec.Rsp_PutAuthorizationMessage("null response object");					//I suppose you want to identigy the logical error to the user
                        else
                            ResponseRec.Rsp_PutAuthorizationMessage(DCResp.getResponseCodeText());			//I suppose you want to identigy the logical error to the user

                        Rsp_PutTerminalRecord(ResponseRec.GetTerminalRecord());
                    }
                    break;

                case TRANS_TYPE_BATCH_TRANS:
                    // Batch outcomes only go to the log; no response record is written for them.
                    if ((BatchResp == null) || (BatchResp.getResponseCode() != 1))
                    {
                        if (BatchResp == null)
                            log.Append("An error occurred while performing transaction: null response object.");
                        else
                            log.Append(BatchResp.getResponseCodeText());

                        if (debug_flag)
                            Console.ReadKey();

                    }
                    break;
			}


            // With -debug the normal end also waits for a key.
            if(debug_flag)
                Console.ReadKey();
        }

        /// <summary>
        /// Returns null when the file is missing or the read gives zero bytes; an empty file
        /// (PeekChar -1) or an access failure instead returns the unfilled full-length buffer,
        /// which Main treats as a record.
        /// </summary>
        public static byte[] Req_GetTerminalRecord () 
		{
			String lp_file_name;             //The name of the input file
			byte[] record = new byte[CTerminalRec.RecordLength];

			lp_file_name = sInputFile;
	
			
			if ( File.Exists (lp_file_name ) )
			{ // file exists then try and open it
				
				FileStream infile;
				try
				{
					// File.Open with only a mode asks for read-write access, so a read-only file
					// raises UnauthorizedAccessException here.
					infile = File.Open(lp_file_name,FileMode.Open);
				}
				catch(UnauthorizedAccessException ue)
				{
					log.Append("File Exception: " + ue);
					return (record);
				}
				
				BinaryReader reader = new BinaryReader(infile);
				try
				{
					// PeekChar decodes a character without consuming it; -1 means nothing is left
					// to read.
					if (reader.PeekChar()!= -1)
					{
						// ReadBytes returns fewer bytes at end of file, so a short file yields a
						// short array rather than an exception.
						record = reader.ReadBytes(CTerminalRec.RecordLength);
						int len = record.Length;
						if(len < 1)
						{
							return null;
						}
					}
					
					return (record);
				}
				catch(EndOfStreamException)
				{
					return (record);

				}
				finally
				{
					// Closing the reader also closes the underlying FileStream.
					reader.Close();
				}
			}

			return null;		//file was not found	// failure causes pos to ignore response
		}
        /// <summary>
        /// FileMode.Create replaces any existing output file; an IOException during the write is
        /// logged and not rethrown.
        /// </summary>
        public static void Rsp_PutTerminalRecord(byte[] rec)            //Writes Response File
		{
			//Build the file name
			String lp_file_name;

	
			lp_file_name = sOutputFile;

            using (BinaryWriter writer = new BinaryWriter(File.Open(lp_file_name, FileMode.Create)))
			{
				try
				{
					// Writes a fixed RecordLength byte count, whatever the length of rec.
					writer.Write(rec,0,CTerminalRec.RecordLength);
				}
				catch (IOException e)
				{
					log.Append("IO Error: " + e);
					log.Append("IO Error: " + e);

				}
				finally
				{
					writer.Close();
				}
			}
    }
	}
}
