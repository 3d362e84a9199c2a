/*
 * Processes a card refund against an earlier transaction, either by recording it locally or by
 * sending it to the NPS host as an ISO message, and then updates the merchant's shadow balance.
 * ValidateRequest runs first and fills the merchant, terminal, channel and decimal-fraction
 * fields; Execute, the shadow-balance helpers and StoreTransaction all read those fields, so they
 * must run on the same instance afterwards. Execute chooses an offline or online path, stores the
 * refund row through StoreTransaction, and reports to the shadow balance as success or failure. It
 * then queues NotificationHandling as a background job, which notifies the merchant user, the
 * merchant and aggregator endpoints, and the bank.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using Framework.Definitions;

namespace Framework.Core
{
    /// <summary>
    /// Refund operation for the NPS flow, built on TransactionOperationBase's validate-then-execute
    /// hooks, with request and response types bound to the NPS refund message pair.
    /// </summary>
    public class RefundSaleNPS<T, R> : TransformOperationBase<T, R>
    where T : Common.Message.NPSMessages.RefundSaleNPSReq, new()
    where R : Common.Message.NPSMessages.RefundSaleNPSRes, new()
    {
        /// <summary>
        /// ID of the refund row saved by StoreTransaction; ShadowBalanceSuccess and the queued
        /// notification both use it.
        /// </summary>
        private long trxnId;
        /// <summary>
        /// Loaded in ValidateRequest from the original transaction's MerchantRefId and read by
        /// nearly every later step.
        /// </summary>
        private Common.DbPropertyLayer.Merchant merchant { get; set; }
        /// <summary>
        /// Loaded in ValidateRequest from the original transaction's TerminalNodeId; its TerminalId
        /// and NodeId are written onto the refund row and the shadow-balance requests.
        /// </summary>
        private Common.DbPropertyLayer.Terminal terminal { get; set; }
        /// <summary>
        /// Set through the out parameter of StoreTransaction; it is returned in the response and
        /// passed to the background notification.
        /// </summary>
        private Common.DbPropertyLayer.Transaction currenTransaction = null;
        /// <summary>
        /// Currency decimal count used to convert the decimal request Amount with ConvertToPiaster;
        /// set in ValidateRequest and reused by Execute and CheckShadowBalanceLimit.
        /// </summary>
        private int decimalFraction;
        /// <summary>
        /// Holds the IsShadowUpdated flag from the most recent shadow-balance call, so
        /// ShadowBalanceFail can pass back what the limit check reported.
        /// </summary>
        private bool isShadowBalanceUpdate { get; set; }
        /// <summary>
        /// Channel settings fetched during validation; Execute only reads IsMeeza from it.
        /// </summary>
        private Common.Message.Framework.core.FetchMerchantChannelRes merchantChannel { get; set; }

        /// <summary>
        /// Rejects the request before any logging or host traffic, and loads the merchant, channel
        /// and terminal state that Execute depends on.
        /// </summary>
        protected override void ValidateRequest(T requestParameter)
        {
            // Computed before the null check, using the null-conditional operator, so the lookup
            // itself never dereferences a missing Transaction.
            decimalFraction = CurrencyManagement.GetDecimalFraction(requestParameter.Transaction?.CurrencyId);

            if (requestParameter.Transaction == null)
            {
                throw new Common.Exceptions.PBLSystemException(Common.Constants.BusinessExceptionConstants.InvalidRequest);
            }

            // The original's Amount holds converted units, because StoreTransaction saves the
            // ConvertToPiaster result, so the refund is converted the same way before comparing. A
            // refund larger than the original fails, and an equal one passes.
            if (requestParameter.Transaction.Amount < PBL.Utilities.AmountConverter.ConvertToPiaster(requestParameter.Amount, decimalFraction))
            {
                throw new Common.Exceptions.PBLBusinessException(Common.Constants.MwServerConstants.InvalidTransactionRefundAmount);
            }

            // A blank PAN or one failing the Luhn checksum is rejected before any lookups.
            if (string.IsNullOrWhiteSpace(requestParameter.PAN) || !PBL.Utilities.CardValidation.checkLuhn(requestParameter.PAN))
            {
                throw new Common.Exceptions.PBLBusinessException(Common.Constants.MwServerConstants.InvalidCardNumber);
            }

            bool Valid = true;
            // Only the length is checked, so any four characters pass; the value is later copied
            // unchanged into the online request.
            if (string.IsNullOrWhiteSpace(requestParameter.DateExpiration) || requestParameter.DateExpiration.Length != 4)
            {
                Valid = false;
            }
            if (!Valid)
            {
                throw new Common.Exceptions.PBLBusinessException(Common.Constants.MwServerConstants.InvalidDateExpiration);
            }

            // A null MerchantRefId becomes 0 through GetValueOrDefault, and any lookup miss ends
            // in the null check below.
            merchant = PBL.DBHelper.MerchantDBHelper.GetMerchant(requestParameter.Transaction.MerchantRefId.GetValueOrDefault(), false);
            if (merchant == null)
            {
                throw new Common.Exceptions.PBLSystemException(Common.Constants.MwServerConstants.InvalidRequest);
            }

            FetchMerchantChannel fetchMerchantChannel = new FetchMerchantChannel();
            // The result is kept in a field because Execute needs IsMeeza without fetching again.
            merchantChannel = fetchMerchantChannel.ExecuteOperation(new Common.Message.Framework.core.FetchMerchantChannelReq { Merchant = merchant });

            Common.DbPropertyLayer.BankConfiguration bankConfig = Manager.CacheManager.Instance.GetBankConfiguration(merchant.BankId.GetValueOrDefault());
            // The bank must have a configuration with both the e-commerce flag and the NPS
            // e-commerce flag on.
            if (bankConfig == null || bankConfig.IsEcommerce_NPS == false || bankConfig.IsEcommerce == false)
            {
                throw new Common.Exceptions.PBLSystemException(Common.Constants.MwServerConstants.InvalidRequest);
            }
            // Looked up by the original transaction's node ID, not by a terminal sent in the
            // request.
            terminal = PBL.DBHelper.TerminalDBHelper.GetTerminal(requestParameter.Transaction.TerminalNodeId.GetValueOrDefault());
            if (terminal == null)
            {
                throw new Common.Exceptions.PBLSystemException(Common.Constants.MwServerConstants.InvalidRequest);
            }

        }

        /// <summary>
        /// Called only on the online path, before the ISO message is built. It checks, in order,
        /// the listener config flag, the logoff state, and the connected and logged-in state, and
        /// throws a distinct business error for each.
        /// </summary>
        private void CheckNPSCommunicator()
        {
            bool NPSListnerEnabled = Manager.SysConfigurationManager.GetConfParamBool(Common.Constants.ConfParameterConstants.NPSListnerEnabled);
            if (!NPSListnerEnabled)
            {
                throw new Common.Exceptions.PBLBusinessException($"NPS host isn't configured at the system");
            }

            if (PBL.HostsCommunicatorEngine.NPSCommunicator.Instance.IsLogoff)
            {
                throw new Common.Exceptions.PBLBusinessException(Common.Constants.MwServerConstants.IssuerInoperative);
            }

            if (!PBL.HostsCommunicatorEngine.NPSCommunicator.Instance.Isconnected || !PBL.HostsCommunicatorEngine.NPSCommunicator.Instance.IsLoggedIn)
            {
                throw new Common.Exceptions.PBLBusinessException(Common.Constants.MwServerConstants.NPSNotConnect);
            }
        }

        /// <summary>
        /// Performs the refund after ValidateRequest has filled the instance fields. Every
        /// exception raised after the shadow-balance limit check passes first goes through
        /// ShadowBalanceFail before it propagates.
        /// </summary>
        protected override void Execute(T requestParameter, R responseParameter)
        {

            // Checked before anything is logged, so a non-Meeza merchant leaves no communication
            // log.
            if (!merchantChannel.IsMeeza)
            {
                throw new Common.Exceptions.PBLBusinessException("The Merchant isn't enabled for Meeza");
            }

            long customErrorMessageLogID = 0;
            // The request is logged only in its encrypted form; the returned log ID links later
            // log updates and the stored transaction to this entry.
            string request = PBL.Security.RC5DataEncryption.EncryptData(requestParameter.ToString());

            customErrorMessageLogID = SaveCommunicationLogs(customErrorMessageLogID, 6, 19, request);


            string state = string.Empty;
            string country = string.Empty;
            // A state or country that is unset or not in the cache leaves an empty string, which
            // still gets padded in the merchant name below.
            if (merchant.StateId.HasValue)
            {
                Common.DbPropertyLayer.State merchantState = Manager.CacheManager.Instance.StateList.FirstOrDefault(s => s.Id == merchant.StateId.GetValueOrDefault());
                if (merchantState != null)
                {
                    state = merchantState.Name;
                }
            }
            if (merchant.CountryId.HasValue)
            {
                Common.DbPropertyLayer.Country merchantCountry = Manager.CacheManager.Instance.CountryList.FirstOrDefault(s => s.Id == merchant.CountryId.GetValueOrDefault());
                if (merchantCountry != null)
                {
                    country = merchantCountry.Iso;
                }
            }

            // Builds a fixed-layout name block from merchant name, state, a blank gap and country
            // ISO code, with PadRightExact widths 22, 13, 3 and 2, giving 40 characters if each
            // call returns exactly its width.
            string merchantName = $"{PBL.Utilities.PBLExtensions.PadRightExact(Convert.ToString(merchant.MerchantName), 22, ' ')}{PBL.Utilities.PBLExtensions.PadRightExact(Convert.ToString(state), 13, ' ')}{PBL.Utilities.PBLExtensions.PadRightExact(string.Empty, 3, ' ')}{PBL.Utilities.PBLExtensions.PadRightExact(Convert.ToString(country), 2, ' ')}";
            Common.Message.CubeMessages.ExecuteTransactionRes CubeExecuteTransactionResponse = new Common.Message.CubeMessages.ExecuteTransactionRes();

            
            // Offline is the default. RefundV originals always go online; otherwise a refund goes
            // online only when the bank disables offline refunds and a settlement record shows the
            // original is already settled.
            bool isOffline = true;

            if (requestParameter.Transaction.TxnTypeId == (int)Common.Constants.TransactionTypeEnum.RefundV)
            {
                isOffline = false;
            }
            else
            {
                // bool.Parse throws on a missing value or on any text other than true or false, so
                // the bank needs this parameter set.
                bool isEnableOfflineRefund = bool.Parse(Manager.SysConfigurationManager.GetConfParameterValue(Common.Constants.ConfParameterConstants.IsEnableOfflineRefundNPS, merchant.BankId.GetValueOrDefault()));

                if (!isEnableOfflineRefund)
                {
                    Common.DbPropertyLayer.NPSSettlement nPSSettlement = PBL.DBHelper.NPSSettlementDBHelper.GetNPSSettlementGetLastPerBank(merchant.BankId.GetValueOrDefault());
                    if (nPSSettlement != null)
                    {
                        // The original counts as settled when its ID is at or below the last
                        // settled transaction ID. For example, with LastTransactionId 500,
                        // original 480 goes online and original 520 stays offline.
                        if (requestParameter.Transaction.ID <= nPSSettlement.LastTransactionId)
                        {
                            isOffline = false;
                        }
                    }
                }
            }

            // This type drives the shadow-balance calls and the notification. Offline gives
            // OfflineRefund; online gives Refund for a PreAuthorizationVoidC or
            // PreAuthorizationVoidD original and Online_Refund for anything else. StoreTransaction
            // derives the stored row's type separately, from the message type.
            int txnTypeId = isOffline ? (int)Common.Constants.TransactionTypeEnum.OfflineRefund :
                (requestParameter.Transaction.TxnTypeId == (int)Common.Constants.TransactionTypeEnum.PreAuthorizationVoidC || requestParameter.Transaction.TxnTypeId == (int)Common.Constants.TransactionTypeEnum.PreAuthorizationVoidD) ? (int)Common.Constants.TransactionTypeEnum.Refund :
                (int)Common.Constants.TransactionTypeEnum.Online_Refund;

            //use case is in off-line system and the fund isn't settled
            if (isOffline)
            {
                #region If the transaction is from offline NPS system, so we save it at first time

                //check the limit
                CheckShadowBalanceLimit(requestParameter, txnTypeId);
                // The limit check above sits outside this try, so a rejected limit throws without
                // calling ShadowBalanceFail; any failure from here on calls it before the rethrow.
                try
                {
                    // Only the production environment uses the bank's time zone through
                    // GetDateTimeZone; every other environment uses local server time.
                    DateTime dateTime = Common.Constants.Resources.PBL_App_GlobalResources.EnvironmentName == Common.Constants.EnvironmentName.Production.ToString() ? GetDateTimeZone(null, merchant.BankId) : DateTime.Now;
                    CubeExecuteTransactionResponse.DateTime = dateTime;
                    // The amount is formatted with no decimal places, since it is already in
                    // converted units.
                    CubeExecuteTransactionResponse.AmountTrxn = PBL.Utilities.AmountConverter.ConvertToPiaster(requestParameter.Amount, decimalFraction).ToString("0");
                    CubeExecuteTransactionResponse.CurrencyCode = requestParameter.Transaction.CurrencyId.ToString();
                    CubeExecuteTransactionResponse.ProcessingCode = Common.Constants.ProcessingCodeConstants.PC200000;
                    CubeExecuteTransactionResponse.MessageTypeID = requestParameter.Transaction.TxnTypeId == (int)Common.Constants.TransactionTypeEnum.PreAuthorizationVoidC || requestParameter.Transaction.TxnTypeId == (int)Common.Constants.TransactionTypeEnum.PreAuthorizationVoidD ? Common.Constants.MessageTypeConstants.MT0100 : // Preauth (0100) Completion()
                        Common.Constants.MessageTypeConstants.MT0200;

                    CubeExecuteTransactionResponse.MerchantName = merchantName;
                    // Random.Next excludes its upper bound, so the trace number is 0 to 9998,
                    // zero-padded to four digits, for example 7 becomes "0007".
                    CubeExecuteTransactionResponse.SystemTraceNr = (new Random()).Next(0, 9999).ToString("D4");
                    // The result is the last digit of the year, a three-digit day of year, a
                    // two-digit hour and the trace number. The trace number is a string, so the D6
                    // specifier does not apply, and day 45 at hour 09 with STAN "0007" gives the
                    // year digit followed by "045090007".
                    CubeExecuteTransactionResponse.RetrievalRefNr = string.Format("{0}{1:D3}{2:HH}{3:D6}", dateTime.Year % 10, dateTime.DayOfYear, dateTime, CubeExecuteTransactionResponse.SystemTraceNr);
                    CubeExecuteTransactionResponse.POSCondCode = requestParameter.Transaction.PosConditionCode;
                    // Marking the PIN valid makes StoreTransaction mark the original transaction
                    // as refunded even though no host reply exists on this path.
                    CubeExecuteTransactionResponse.isOfflinePinValid = true;
                    string NPSDatePattern = "MMdd";
                    string dateString = dateTime.ToString(NPSDatePattern);
                    bool isSameday = false;
                    // When the configured NPS cutover date (yyyyMMdd) is today, the capture date
                    // moves to tomorrow's MMdd. A value that cannot be parsed is logged and
                    // treated as not the cutover day.
                    Common.DbPropertyLayer.ConfigurationParameter cutoverPro = Manager.SysConfigurationManager.GetCutoverNPS();
                    if (cutoverPro != null && !string.IsNullOrWhiteSpace(cutoverPro.ParamValue))
                    {
                        try
                        {
                            DateTime cutoverPropTime = DateTime.ParseExact(cutoverPro.ParamValue, "yyyyMMdd", null);
                            // Compared with DateTime.Today in server time, not the bank-zone
                            // dateTime used for the capture date.
                            if (cutoverPropTime == DateTime.Today)
                            {
                                isSameday = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Manager.LogManager.LogMessage(ex.ToString());
                        }
                    }

                    CubeExecuteTransactionResponse.CaptureDate = isSameday ? dateTime.AddDays(1).ToString(NPSDatePattern) : dateString;

                    
                    // Encrypted so StoreTransaction can queue the NPS detail record, which it does
                    // only for a non-blank value.
                    string encryptedCardNo = PBL.Security.RC5DataEncryption.EncryptData(requestParameter.PAN);

                    trxnId = StoreTransaction(CubeExecuteTransactionResponse, requestParameter.Transaction, customErrorMessageLogID, encryptedCardNo, requestParameter.RefundTransactionDetails, out currenTransaction);
                }
                catch (Exception)
                {
                    // ShadowBalanceFail receives the flag set by the earlier limit check, then the
                    // original exception is rethrown unchanged.
                    ShadowBalanceFail(requestParameter, txnTypeId);
                    throw;
                }
                #endregion
            }
            else
            {
                #region Run NPS Execute Transaction Operation

                //ensure Listener Communicator is configured at the system and listen to the request
                CheckNPSCommunicator();
                // The adapter turns the internal execute request into the host's ISO format and
                // later maps the host reply back into CubeExecuteTransactionResponse.
                PBL.Adapters.NPSMessagesAdapter nPSMessagesAdapter = new PBL.Adapters.NPSMessagesAdapter();
                Common.Message.CubeMessages.ExecuteTransactionReq cubeExecuteTransactionRequest = new Common.Message.CubeMessages.ExecuteTransactionReq
                {
                    NPSAcquirerCode = Manager.CacheManager.Instance.GetBankConfiguration(merchant.BankId.GetValueOrDefault())?.NPSECommerceAcquirerCode,
                    MerchantName = merchantName,
                    AcquiringInstID = merchant.AcquirerId,
                    MerchantType = merchant.CategoryCodeId.GetValueOrDefault().ToString(),
                };

                // Uses the same message-type rule as the offline path: preauthorization-void
                // originals send MT0100 and everything else sends MT0200.
                cubeExecuteTransactionRequest.MessageTypeID = requestParameter.Transaction.TxnTypeId == (int)Common.Constants.TransactionTypeEnum.PreAuthorizationVoidC || requestParameter.Transaction.TxnTypeId == (int)Common.Constants.TransactionTypeEnum.PreAuthorizationVoidD ? Common.Constants.MessageTypeConstants.MT0100 : // Preauth (0100) Completion()
                    Common.Constants.MessageTypeConstants.MT0200;// Purchase sales (0200) Refund()

                cubeExecuteTransactionRequest.PAN = requestParameter.PAN;
                cubeExecuteTransactionRequest.ProcessingCode = Common.Constants.ProcessingCodeConstants.PC200000;// cash withdraw, refund are (0200)
                cubeExecuteTransactionRequest.AmountTrxn = PBL.Utilities.AmountConverter.ConvertToPiaster(requestParameter.Amount, decimalFraction).ToString("0");
                // Seeded with the current millisecond, 0 to 999; the trace number is 0 to 999999,
                // padded to six digits.
                Random rand = new Random(DateTime.Now.Millisecond);
                cubeExecuteTransactionRequest.SystemTraceNr = rand.Next(0, 1000000).ToString("D6");
                cubeExecuteTransactionRequest.DateExpiration = requestParameter.DateExpiration;
                // A null terminal ID on the original becomes "0".
                cubeExecuteTransactionRequest.CardAcceptorTerminalID = requestParameter.Transaction.TerminalId.GetValueOrDefault().ToString("0");
                cubeExecuteTransactionRequest.AcquiringInstID = requestParameter.Transaction.AcquirerId.GetValueOrDefault().ToString();
                cubeExecuteTransactionRequest.CurrencyCodeTrxn = requestParameter.Transaction.CurrencyId.ToString();
                cubeExecuteTransactionRequest.cvv2 = requestParameter.CVV;
                cubeExecuteTransactionRequest.PinBlock = requestParameter.PinBlock;
                cubeExecuteTransactionRequest.ICCardSystemRelatedData = requestParameter.ICCardSystemRelatedData;
                cubeExecuteTransactionRequest.Track2Data = requestParameter.Track2Data;
                cubeExecuteTransactionRequest.BankId = merchant.BankId.GetValueOrDefault().ToString();
                // The message type string is parsed to an int before the comparison, so "0200"
                // compares as 200. Only that type, with a non-blank acquirer terminal ID on the
                // terminal, uses that ID; every other case sends the terminal's own ID.
                if (int.Parse(cubeExecuteTransactionRequest.MessageTypeID) == Common.Constants.MessageTypeConstants.MT200 && !string.IsNullOrWhiteSpace(terminal.AcquirerTerminalId))
                {
                    cubeExecuteTransactionRequest.AcquirerTerminalId = terminal.AcquirerTerminalId;
                }
                else
                {
                    cubeExecuteTransactionRequest.AcquirerTerminalId = terminal.TerminalId.ToString("0");
                }

                // The cast assumes the adapter returns an IsoMessageReq when ISO format is
                // requested.
                Common.Message.IntegrationMessages.IsoMessageReq iSOMessageRequest = (Common.Message.IntegrationMessages.IsoMessageReq)nPSMessagesAdapter.ConvertToExternalRequest(cubeExecuteTransactionRequest, Common.Constants.MessageFormat.ISO);
                string request2 = PBL.Security.RC5DataEncryption.EncryptData(iSOMessageRequest.ToString());
                // The ID returned here replaces the earlier log ID, so the response log and
                // StoreTransaction attach to this ISO request entry.
                customErrorMessageLogID = Manager.LogManager.LogCommunicationMessage(null, null, request2, null, default, terminal.NodeId, merchant.MerchantRefId,
                    null, null, default, null, requestParameter.CurrentCommunicationLog);

                // The limit is checked after logging but before sending and outside the try, so a
                // refused limit sends nothing to the host and skips ShadowBalanceFail.
                CheckShadowBalanceLimit(requestParameter, txnTypeId);


                Common.Message.IntegrationMessages.ExternalResponseBase response = null;
                try
                {
                    // A null reply is treated as the issuer not responding, inside the try, so it
                    // also reaches ShadowBalanceFail.
                    response = PBL.HostsCommunicatorEngine.NPSCommunicator.Instance.SendMessage(iSOMessageRequest);

                    if (response != null)
                    {
                        string encryptedResponse = PBL.Security.RC5DataEncryption.EncryptData(response.ToString());

                        Manager.LogManager.LogCommunicationMessageAsync(null, null, null, encryptedResponse, default,
                            null, null, null, null, 0, null, customErrorMessageLogID);
                        // Copies the host's fields, including ActionCode, into the same response
                        // object that StoreTransaction reads.
                        nPSMessagesAdapter.ConvertFromExternalResponse(response, CubeExecuteTransactionResponse);

                        string encryptedCardNo = PBL.Security.RC5DataEncryption.EncryptData(requestParameter.PAN);

                        // Runs before the ActionCode check, so a declined reply still leaves a
                        // stored refund row. The original is marked refunded only when ActionCode
                        // is "00" or isOfflinePinValid is set.
                        trxnId = StoreTransaction(CubeExecuteTransactionResponse, requestParameter.Transaction, customErrorMessageLogID, encryptedCardNo, requestParameter.RefundTransactionDetails, out currenTransaction);

                        // Any code other than "00" is a decline. The cached response text is
                        // appended when one exists; otherwise the raw code is, for example
                        // "declined by NPS, Code: 05".
                        if (CubeExecuteTransactionResponse.ActionCode != "00")
                        {
                            string error = "declined by NPS";
                            string msg = Manager.CacheManager.Instance.GetTransactionResponse(CubeExecuteTransactionResponse.ActionCode, true);
                            if (!string.IsNullOrWhiteSpace(msg))
                            {
                                error = $"{error}, {msg}";
                            }
                            else
                            {
                                error = $"{error}, Code: {CubeExecuteTransactionResponse.ActionCode}";
                            }

                            throw new Common.Exceptions.PBLBusinessException(error);
                        }
                    }
                    else
                    {
                        throw new Common.Exceptions.PBLBusinessException(Common.Constants.MwServerConstants.IssuerNotResponding);
                    }
                }
                catch (Exception)
                {
                    // Catches declines, null replies, send failures and storage failures alike,
                    // releases the shadow balance, and rethrows the original exception.
                    ShadowBalanceFail(requestParameter, txnTypeId);
                    throw;
                }
                #endregion
            }

            // Reached only when one of the two paths stored the refund without throwing; it posts
            // the MDR-adjusted net amount to the shadow balance.
            ShadowBalanceSuccess(requestParameter, trxnId, txnTypeId);

            responseParameter.Transaction = currenTransaction;
            responseParameter.ExternalTxnId = trxnId.ToString();
            responseParameter.Success = SuccessEnum.Success;

            // A fresh request carrying only Amount and Transaction. Hangfire serializes the job
            // arguments, so card data such as PAN, CVV and PIN block is not stored with the job.
            T notificationRequest = new T { Amount = requestParameter.Amount, Transaction = requestParameter.Transaction };
            // Hangfire runs NotificationHandling later on a new instance, so every value it needs
            // is passed as an argument. The null context is replaced with the real PerformContext
            // when the job runs.
            Hangfire.BackgroundJob.Enqueue(() => NotificationHandling(notificationRequest, trxnId, txnTypeId, decimalFraction, merchant, terminal, currenTransaction, null));
        }

        /// <summary>
        /// Background job body: saves and pushes a user notification, notifies the merchant and
        /// aggregator URLs and records the combined status, then sends the bank notification. Any
        /// exception is logged and rethrown so the job can be retried.
        /// </summary>
        public void NotificationHandling(T requestParameter, long trxnId, int txnTypeId, int decimalFraction, Common.DbPropertyLayer.Merchant merchant, Common.DbPropertyLayer.Terminal terminal, Common.DbPropertyLayer.Transaction currenTransaction, Hangfire.Server.PerformContext context)
        {
            try
            {
                Common.DbPropertyLayer.UserNotification notification = new Common.DbPropertyLayer.UserNotification();
                notification.Date = DateTime.Now;
                notification.TransId = trxnId;
                notification.From = Convert.ToString(merchant.MerchantId);
                notification.FromName = merchant.MerchantName;
                notification.MerchantRefId = merchant.MerchantRefId;
                Common.DbPropertyLayer.UserProfile merchantUser = null;
                // Picks the first merchant user with a push token; if none exists, the
                // notification is still saved but no push is sent.
                merchantUser = PBL.DBHelper.UserProfileDBHelper.GetMerchantUserProfiles(merchant.MerchantRefId).Where(x => x.FBToken != null).FirstOrDefault();
                decimal amountSeperate;

                amountSeperate = 0;
                amountSeperate = Convert.ToDecimal(requestParameter.Amount);

                var cur = Manager.CacheManager.Instance.CurrencyList.Where(s => s.Id == Convert.ToInt64(requestParameter.Transaction.CurrencyId)).FirstOrDefault();

                string tempString;

                // Builds a numeric format such as "N2". With decimalFraction 2, an amount of
                // 1234.5 formats as "1,234.50" under the current culture, and FormatAmount then
                // puts the currency description in front.
                tempString = "N" + decimalFraction;
                // The resource template receives the formatted amount as {0} and the cardholder
                // name as {1}; a missing template yields an empty message.
                notification.Message = string.Format(GetNotificationMessage(Common.Constants.NotificationMessagesEnum.RefundRequest, Common.Constants.CUBELang.English), FormatAmount(string.Format("{0:" + tempString + "}", amountSeperate), cur.Describtion), requestParameter.Transaction.CardHolderName);
                notification.MessageAr = string.Format(GetNotificationMessage(Common.Constants.NotificationMessagesEnum.RefundRequest, Common.Constants.CUBELang.Arabic), FormatAmount(string.Format("{0:" + tempString + "}", amountSeperate), cur.DescriptionAr), requestParameter.Transaction.CardHolderName);

                // The recipient is the original transaction's card number and cardholder name.
                notification.To = requestParameter.Transaction.CardNo;
                notification.ToName = requestParameter.Transaction.CardHolderName;
                // The saved notification ID is passed to the push call so the push refers back to
                // this record.
                long notificationId = PBL.DBHelper.UserNotificationDBHelper.SaveNotification(notification);

                if (merchantUser != null)
                {
                    // The push channel is the TransactionChannel of the transaction type chosen in
                    // Execute, not of the stored row's type.
                    int transType = Manager.CacheManager.Instance.TransactionTypesList.Where(x => x.TransactionTypeId == txnTypeId).FirstOrDefault().TransactionChannel;
                    // Arabic text is chosen only when the user's Lang is set and differs from
                    // English; a null Lang gets English.
                    Manager.PushNotificationManager.NotifyAsync(merchantUser.FBToken, transType, (merchantUser.Lang != null && merchantUser.Lang != Common.Constants.CUBELang.English.ToString()) ? notification.MessageAr : notification.Message, notificationId, (merchantUser.Lang != null && merchantUser.Lang != Common.Constants.CUBELang.English.ToString()) ? Common.Constants.CUBELang.Arabic : Common.Constants.CUBELang.English, Convert.ToString(trxnId), null, "");
                }


                #region Nitify merchant with transaction response
                // A channel with no URL keeps 1, so it cannot raise the combined Reported value
                // computed below.
                int noitifyStatusCode = 1; //success
                int aggNoitifyStatusCode = 1; //success
                FetchMerchantChannel fetchMerchantChannel = new FetchMerchantChannel();
                // Fetched again here because the job runs on a new instance without the fields
                // ValidateRequest set.
                Common.Message.Framework.core.FetchMerchantChannelRes merchantChannelres = fetchMerchantChannel.ExecuteOperation(new Common.Message.Framework.core.FetchMerchantChannelReq { Merchant = merchant });

                // Reported is updated and the transaction saved again only when at least one of
                // the two URLs is set.
                bool isNotified = (!string.IsNullOrWhiteSpace(merchantChannelres.NotifyURL) || !string.IsNullOrWhiteSpace(merchantChannelres.AggNotifyURL));

                if (isNotified)
                {
                    if (!string.IsNullOrWhiteSpace(merchantChannelres.NotifyURL))
                    {
                        noitifyStatusCode = 2; // failed

                        string secretKey = string.Empty;
                        // A stored key is decrypted with RC4DataEncryption; otherwise the shared
                        // terminal secret constant signs the request.
                        if (!string.IsNullOrWhiteSpace(merchantChannelres.NotifySecretKey))
                        {
                            secretKey = PBL.Security.RC4DataEncryption.DecryptData(merchantChannelres.NotifySecretKey);
                        }
                        else
                        {
                            secretKey = Common.Constants.MwServerConstants.TerminalSecretKey;
                        }
                        // Both IDs pass through Math.Floor before ToString, so they are sent
                        // without a fractional part.
                        Common.Message.IntegrationMessages.NotifyPaymentReq requestmsg = new Common.Message.IntegrationMessages.NotifyPaymentReq
                        {
                            MerchantId = Math.Floor(merchant.MerchantId).ToString(),
                            TerminalId = Math.Floor(terminal.TerminalId).ToString(),
                            DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmss")
                        };
                        requestmsg.AuthorizationDateTime = currenTransaction.Date.GetValueOrDefault().ToString("yyyyMMddHHmmss");
                        requestmsg.TxnType = (PBL.Utilities.TransactionTypeLookup)currenTransaction.TxnTypeId;
                        requestmsg.Message = "Approved";
                        requestmsg.PaidThrough = Common.Constants.TransactionChannel.Card.ToString();
                        requestmsg.SystemReference = currenTransaction.ID.ToString();
                        requestmsg.NetworkReference = currenTransaction.ExternalReceiptNo.ToString();
                        requestmsg.Amount = currenTransaction.Amount.ToString();
                        requestmsg.Tip = currenTransaction.TipAmount.ToString();
                        requestmsg.AdditionalFees = currenTransaction.FeeAmount.ToString();
                        requestmsg.Currency = currenTransaction.CurrencyId.ToString();
                        requestmsg.PayerAccount = Convert.ToString(merchant.MerchantId);
                        requestmsg.PayerName = merchant.MerchantName;
                        requestmsg.ActionCode = Common.Constants.MiGSConstants.SuccessActionCode;
                        requestmsg.SID = terminal.SID;
                        requestmsg.Token = terminal.Token;
                        requestmsg.Status = "Success";
                        // An original ID that is null is sent as an empty string rather than
                        // omitted.
                        requestmsg.OriginalTxnId = currenTransaction.OriginalTxnId == null ? string.Empty : currenTransaction.OriginalTxnId.Value.ToString();

                        // Notifiy's return value replaces the preset failure code and becomes this
                        // channel's status.
                        noitifyStatusCode = SendNotificationToMerchant.Notifiy(requestmsg, merchantChannelres.NotifyURL, secretKey, merchant.MerchantRefId, terminal.NodeId, false);

                    }
                    if (!string.IsNullOrWhiteSpace(merchantChannelres.AggNotifyURL))
                    {
                        aggNoitifyStatusCode = 2; // failed

                        // The local channel object is reused for the aggregator by overwriting its
                        // URL and key; the payload below matches the merchant one field for field.
                        merchantChannelres.NotifyURL = merchantChannelres.AggNotifyURL;
                        merchantChannelres.NotifySecretKey = merchantChannelres.AggNotifySecretKey;
                        string aggSecretKey = string.Empty;

                        if (!string.IsNullOrWhiteSpace(merchantChannelres.NotifySecretKey))
                        {
                            aggSecretKey = PBL.Security.RC4DataEncryption.DecryptData(merchantChannelres.NotifySecretKey);
                        }
                        else
                        {
                            aggSecretKey = Common.Constants.MwServerConstants.TerminalSecretKey;
                        }
                        Common.Message.IntegrationMessages.NotifyPaymentReq aggRequestmsg = new Common.Message.IntegrationMessages.NotifyPaymentReq
                        {
                            MerchantId = Math.Floor(merchant.MerchantId).ToString(),
                            TerminalId = Math.Floor(terminal.TerminalId).ToString(),
                            DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmss")
                        };
                        aggRequestmsg.AuthorizationDateTime = currenTransaction.Date.GetValueOrDefault().ToString("yyyyMMddHHmmss");
                        aggRequestmsg.TxnType = (PBL.Utilities.TransactionTypeLookup)currenTransaction.TxnTypeId;
                        aggRequestmsg.Message = "Approved";
                        aggRequestmsg.PaidThrough = Common.Constants.TransactionChannel.Card.ToString();
                        aggRequestmsg.SystemReference = currenTransaction.ID.ToString();
                        aggRequestmsg.NetworkReference = currenTransaction.ExternalReceiptNo.ToString();
                        aggRequestmsg.Amount = currenTransaction.Amount.ToString();
                        aggRequestmsg.Tip = currenTransaction.TipAmount.ToString();
                        aggRequestmsg.AdditionalFees = currenTransaction.FeeAmount.ToString();
                        aggRequestmsg.Currency = currenTransaction.CurrencyId.ToString();
                        aggRequestmsg.PayerAccount = Convert.ToString(merchant.MerchantId);
                        aggRequestmsg.PayerName = merchant.MerchantName;
                        aggRequestmsg.ActionCode = Common.Constants.MiGSConstants.SuccessActionCode;
                        aggRequestmsg.SID = terminal.SID;
                        aggRequestmsg.Token = terminal.Token;
                        aggRequestmsg.Status = "Success";
                        aggRequestmsg.OriginalTxnId = currenTransaction.OriginalTxnId == null ? string.Empty : currenTransaction.OriginalTxnId.Value.ToString();

                        // The aggregator result is kept apart from the merchant result so both
                        // feed into the Reported value.
                        aggNoitifyStatusCode = SendNotificationToMerchant.Notifiy(aggRequestmsg, merchantChannelres.NotifyURL, aggSecretKey, merchant.MerchantRefId, terminal.NodeId, false);

                    }

                    //reported: 0 pending, 1 sucess, 2 failed, 3 aborted
                    currenTransaction.Reported = (noitifyStatusCode >= aggNoitifyStatusCode) ? noitifyStatusCode : aggNoitifyStatusCode;
                    // Reported takes the larger of the two codes, so a failure outranks a success:
                    // merchant 1 and aggregator 2 store 2. The row is then saved again.
                    PBL.DBHelper.TransactionDBHelper.SaveTransaction(currenTransaction);
                }

                #endregion Notify merchant
                // Runs whether or not any merchant URL was set.
                PBLOperationBase<RequestBase, ResponseBase>.SendTransactionBankNotification(merchant, terminal, currenTransaction?.Amount.GetValueOrDefault().ToString(), currenTransaction.ExternalReceiptNo, Common.Constants.BankNotificationManagementConstants.Refund);

            }
            catch (Exception ex)
            {
                // Hangfire's RetryCount job parameter is 0 on the first attempt. When it reaches
                // 10, the transaction's reported state is set to Aborted before the exception is
                // logged and rethrown.
                if (context.GetJobParameter<int>("RetryCount") == 10)
                {
                    PBL.DBHelper.TransactionDBHelper.UpdateTransactionReportedState(trxnId, (int)Common.Constants.TransactionReportedStateEnum.Aborted);
                }
                Manager.LogManager.LogException(ex);
                throw ex;
            }

        }

        /// <summary>
        /// Tells the shadow-balance service that the refund failed, passing the flag from the
        /// earlier limit check so it knows whether a balance change was recorded; the returned flag
        /// replaces the field.
        /// </summary>
        private void ShadowBalanceFail(T requestParameter, int txnTypeId)
        {
            // Recomputed from the original transaction's currency rather than read from the field.
            int decimalFraction = CurrencyManagement.GetDecimalFraction(requestParameter.Transaction.CurrencyId);

            ValidateShadowBalance validateShadowBalance = new ValidateShadowBalance();
            Common.Message.BalanceManagement.ValidateShadowBalanceRes validateShadowBalanceRes = validateShadowBalance.ShadowBalanceFail(new Common.Message.BalanceManagement.ValidateShadowBalanceReq
            {
                CurrentMerchant = merchant,
                TxnAmount = PBL.Utilities.AmountConverter.ConvertToPiaster(requestParameter.Amount, decimalFraction).ToString(),
                TerminalId = Convert.ToString(terminal.TerminalId),
                TxnTypeId = txnTypeId,
                CurrencyId = requestParameter.Transaction.CurrencyId,
                IsShadowUpdated = isShadowBalanceUpdate
            });

            isShadowBalanceUpdate = validateShadowBalanceRes.IsShadowUpdated;
        }

        /// <summary>
        /// Posts the completed refund to the shadow balance. The MDR value is fetched for the new
        /// transaction ID and combined with the acquirer fees in CalcNetSettlement to produce the
        /// net amount.
        /// </summary>
        private void ShadowBalanceSuccess(T requestParameter, long trxnId, int txnTypeId)
        {
            ValidateShadowBalance validateShadowBalance = new ValidateShadowBalance();
            AMSService aMSService = new AMSService();
            // Uses the stored refund row's currency, which StoreTransaction parsed from the
            // response currency code.
            int decimalFraction = CurrencyManagement.GetDecimalFraction(currenTransaction.CurrencyId);
            decimal? mdr = aMSService.GetMDRValue(trxnId);
            decimal amount = PBL.Utilities.AmountConverter.ConvertToPiaster(requestParameter.Amount, decimalFraction);

            Common.Message.BalanceManagement.ValidateShadowBalanceRes validateShadowBalanceRes = validateShadowBalance.ShadowBalanceSuccess(new Common.Message.BalanceManagement.ValidateShadowBalanceReq
            {
                TxnAmount = PBL.Utilities.AmountConverter.ConvertToPiaster(requestParameter.Amount, decimalFraction).ToString(),
                CurrentMerchant = merchant,
                TrxnId = trxnId,
                TerminalId = Convert.ToString(terminal.TerminalId),
                TxnTypeId = txnTypeId,
                NetAmount = Manager.TransactionManager.CalcNetSettlement(txnTypeId, PBL.Utilities.AmountConverter.ConvertToPiaster(requestParameter.Amount, decimalFraction), null, null,
                                                            aMSService.GetAcquirerFees(PBL.Utilities.AmountConverter.ConvertToPiaster(requestParameter.Amount, decimalFraction), merchant.MerchantRefId, merchant.BankId.GetValueOrDefault(), txnTypeId, requestParameter.Transaction.CurrencyId),
                                                            mdr, merchant.BankId.GetValueOrDefault()),
                MDRValue = mdr,
                Transaction = currenTransaction,
                CurrencyId = currenTransaction.CurrencyId

            }, false);

            isShadowBalanceUpdate = validateShadowBalanceRes.IsShadowUpdated;
        }

        /// <summary>
        /// Asks the shadow-balance service whether the refund amount fits the merchant's limit, and
        /// throws its error message when it does not.
        /// </summary>
        private void CheckShadowBalanceLimit(T requestParameter, int txnTypeId)
        {
            ValidateShadowBalance validateShadowBalance = new ValidateShadowBalance();

            Common.Message.BalanceManagement.ValidateShadowBalanceRes validateShadowBalanceres = validateShadowBalance.ShadowBalanceCheckLimit(new Common.Message.BalanceManagement.ValidateShadowBalanceReq
            {
                CurrentMerchant = merchant,
                TxnAmount = PBL.Utilities.AmountConverter.ConvertToPiaster(requestParameter.Amount, decimalFraction).ToString(),
                TerminalId = Convert.ToString(terminal.TerminalId),
                TxnTypeId = txnTypeId,
                CurrencyId = requestParameter.Transaction.CurrencyId
            }, false, false);
            // Stored before Success is tested, so the field reflects this call even when the
            // method throws.
            isShadowBalanceUpdate = validateShadowBalanceres.IsShadowUpdated;


            if (!validateShadowBalanceres.Success)
            {
                throw new Common.Exceptions.PBLBusinessException(validateShadowBalanceres.ErrorMessage);
            }
        }

        /// <summary>
        /// Saves the refund as a new transaction linked to the original, marks the original
        /// refunded when allowed, queues the NPS and refund detail records, and ties the
        /// communication log to the new ID. It returns the new ID and the saved object.
        /// </summary>
        private long StoreTransaction(Common.Message.CubeMessages.ExecuteTransactionRes response, Common.DbPropertyLayer.Transaction originalTransaction, long communicationLogId, string encryptedCardNo, Common.DbPropertyLayer.RefundTransactionDetails refundTransactionDetails, out Common.DbPropertyLayer.Transaction currentTransaction)
        {
            long id = 0;
            // The "N" format gives 32 hex digits with no hyphens.
            string receiptToken = Guid.NewGuid().ToString("N");


            Common.DbPropertyLayer.Transaction transaction = new Common.DbPropertyLayer.Transaction();
            // switch NPS refund transation type
            int txnType;
            // MT0200 always stores Online_Refund, even on the offline path. Any other type stores
            // OfflineRefund when isOfflinePinValid is set and Refund otherwise.
            if (response.MessageTypeID == Common.Constants.MessageTypeConstants.MT0200)
            {
                txnType = (int)Common.Constants.TransactionTypeEnum.Online_Refund;
            }
            else
            {
                txnType = response.isOfflinePinValid ? (int)Common.Constants.TransactionTypeEnum.OfflineRefund : (int)Common.Constants.TransactionTypeEnum.Refund;
            }

            transaction.Date = response.DateTime;
            // The response amount is already in converted units, so it is stored as is.
            transaction.Amount = Convert.ToDecimal(response.AmountTrxn);
            transaction.MerchantId = merchant.MerchantId;
            transaction.MerchantRefId = merchant.MerchantRefId;
            transaction.TerminalId = terminal.TerminalId;
            transaction.TerminalNodeId = terminal.NodeId;
            // Parsed from the currency code string set earlier from the original's CurrencyId; a
            // non-numeric code would throw here.
            transaction.CurrencyId = short.Parse(response.CurrencyCode);
            transaction.ResponseCode = 0;
            transaction.TxnTypeId = txnType;
            // Card number, cardholder name, host reference and acquirer are copied from the
            // original rather than taken from the response.
            transaction.CardNo = originalTransaction.CardNo;          // Return the transaction CardNo and CardHolderName as request message
            transaction.CardHolderName = originalTransaction.CardHolderName;
            transaction.MerchantName = response.MerchantName;// Return the merchant name for refund
            transaction.ExternalReceiptNo = response.RetrievalRefNr;
            transaction.HostRefId = originalTransaction.HostRefId;//Return the hostId as original for refund

            transaction.AcquirerId = originalTransaction.AcquirerId;

            transaction.STAN = response.SystemTraceNr;
            transaction.ReceiptToken = receiptToken;

            transaction.PosConditionCode = response.POSCondCode;
            transaction.IsOfflinePinValid = response.isOfflinePinValid;
            transaction.OriginalTxnId = originalTransaction.ID;
            transaction.AggregatorId = merchant.AggregatorId;


            // Only the first terminal-merchant link for the node is used, and the branch stays
            // unset when there is none.
            Common.DbPropertyLayer.TerminalMerchant terminalMerchantDetails = PBL.DBHelper.TerminalMerchantDBHelper.GetTerminalMerchantByNodeId(terminal.NodeId).FirstOrDefault();
            if (terminalMerchantDetails != null)
                transaction.MerchantBranchId = terminalMerchantDetails.MerchantBranchId;

            //Save the transaction at first stage, and then save the other related things (sync)
            transaction.ID = PBL.DBHelper.TransactionDBHelper.SaveTransaction(transaction);
            // The ID is read after the save assigns it, because the detail records and the log
            // update below need it.
            id = transaction.ID;
            currentTransaction = transaction;
            ////mark the original transaction is refunded
            if (response.isOfflinePinValid || response.ActionCode == "00")
            {
                originalTransaction.IsRefunded = true;
                // The original is saved again, so a later refund request sees IsRefunded already
                // set.
                PBL.DBHelper.TransactionDBHelper.SaveTransaction(originalTransaction);
            }

            //Add NPSRefund transaction details
            if (!string.IsNullOrWhiteSpace(encryptedCardNo))// encryption PAN as required
            {
                // Queued as a Hangfire job, so the detail row may be written after this method
                // returns; the object's values are serialized at enqueue time.
                Hangfire.BackgroundJob.Enqueue(() => PBL.DBHelper.NPSTransactionDetailsDBHelper.SaveNPSTransactionDetails(
                    new Common.DbPropertyLayer.NPSTransactionDetails
                    {
                        TransactionId = transaction.ID,
                        EncryptedCardNo = encryptedCardNo,
                        CaptureDate = response.CaptureDate,
                        ExternalReceiptToken = response.ExternalReceiptToken
                    }));
            }

            //Add RefundTransactionDetails
            if (refundTransactionDetails != null)
            {
                // OriginalTxnId on the details object is set to the new refund's ID before the
                // save is queued.
                refundTransactionDetails.OriginalTxnId = id;
                Hangfire.BackgroundJob.Enqueue(() => PBL.DBHelper.RefundTransactionDetailsDBHelper.SaveRefundTransactionDetails(refundTransactionDetails));
            }

            // Update the transaction id in communication logs table by the new transaction id that generated after saving transaction

            Manager.LogManager.LogCommunicationMessage(null, Newtonsoft.Json.JsonConvert.SerializeObject(response), null, null, transaction.ID, null, null,
                null, null, 0, null, communicationLogId);

            // The same value as currentTransaction.ID.
            return id;
        }

        /// <summary>
        /// Puts the currency text first, then a space, then the amount, for example "X 1,234.50".
        /// </summary>
        protected string FormatAmount(string amount, string currencyCode)
        {
            string currentAmount = string.Format("{0} {1}", currencyCode, amount);
            return currentAmount;
        }

        /// <summary>
        /// Loads the resource string named after the enum value in the culture from GetCulture, and
        /// returns an empty string when it is missing or blank.
        /// </summary>
        protected string GetNotificationMessage(Common.Constants.NotificationMessagesEnum messageKey, Common.Constants.CUBELang lang)
        {
            CultureInfo culture = GetCulture(lang);
            object str = Common.Constants.Resources.NotificationMessages.ResourceManager.GetObject(messageKey.ToString(), culture);
            if (str != null && !string.IsNullOrWhiteSpace(str.ToString()))
            {
                return str.ToString();
            }
            return string.Empty;
        }
    }
}
