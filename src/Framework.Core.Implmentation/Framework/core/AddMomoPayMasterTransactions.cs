/*
 * Records the settlement of a MomoPay master payment that is split across sub-merchants, after
 * validating the request and resolving a host. For each sub-merchant entry, the delivery,
 * commission and logistic-fee amounts can each be posted as a purchase on the bank's matching fee
 * merchant, and the resulting settlement record ids are linked into the sub-merchant's own
 * settlement record. When the master account is flagged IsMaster, a new purchase with
 * shadow-balance updates and merchant and aggregator notifications is created per sub-merchant;
 * otherwise the existing master transaction id is reused. The host, decimal fraction and
 * fee-account list are set once per call and read by the helpers. A communication log is written
 * on both success and failure.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.BalanceManagement;
using Common.Message.CubeMessages;
using Common.Message.Framework.core;
using Common.Message.IntegrationMessages;
using Framework.Manager;
using Newtonsoft.Json;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.Security;
using PBL.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Transaction = Common.DbPropertyLayer.Transaction;

namespace Framework.Core
{
    /// <summary>
    /// ExecuteOperation is the entry point; the private helpers read fields that ExecuteOperation
    /// sets before it calls them.
    /// </summary>
    public class AddMomoPayMasterTransactions<T, R> : PBLOperationBase<T, R> where T : AddMomoPayMasterTransactionsServiceReq, new() where R : AddMomoPayMasterTransactionsServiceRes, new()
    {
        /// <summary>
        /// StoreTransaction copies this host's HostRefId into each new transaction without a null
        /// check; it is only reached inside the host != null branch of ExecuteOperation.
        /// </summary>
        public HostsCommunicator host { get; set; }
        /// <summary>
        /// Number of decimal places of the request currency, used to convert each decimal amount to
        /// integer minor units.
        /// </summary>
        private int decimalFraction { get; set; }

        /// <summary>
        /// Bank-wide accounts flagged as master, delivery, commission or logistic fees; each Save
        /// helper takes the first entry that carries its own flag.
        /// </summary>
        private List<MomoPayAccount> masterDeliveryCommissionLogisticMomoPayAccounts { get; set; }

        /// <summary>
        /// Receives the id of the communication log written at the end of ExecuteOperation, on both
        /// the success path and the error path.
        /// </summary>
        private long currCommunicationLog = 0;

        

        public override R ExecuteOperation(T requestParameter)
        {
            R result = new R();
            try
            {
                // The raw request is serialized before validation, so the communication log still
                // holds it when validation throws.
                InternalRequest = JsonConvert.SerializeObject(requestParameter);
                AddMomoPayMasterTransactionsServiceReq request = (AddMomoPayMasterTransactionsServiceReq)requestParameter;

                // Throws InvalidRequest when the request or its sub-merchant wrapper is null or
                // the list is empty; the catch block below still writes the log.
                if (request?.MomoPaySubMerchantsData?.SubMerchantsData.Any() != true)
                {
                    throw new PBLSystemException(MwServerConstants.InvalidRequest);
                }

                // An explicit HostRefId picks the host directly; otherwise the first IBFT-format
                // host of the request bank is used. Either lookup can yield null, and then no
                // transactions are recorded but the call still logs and returns.
                if (requestParameter.HostRefId != null)
                {
                    host = MWServer.Instance?.HostsFactory?.HostsList?.Where(s => s.HostRefId == requestParameter.HostRefId.Value).FirstOrDefault();
                }
                else
                {
                    host = MWServer.Instance?.HostsFactory?.HostsList?.Where(s => s.MessageFormat == MessageFormat.IBFT)?.Where(s => s.BankId == requestParameter.BankId).FirstOrDefault();
                }

                // Convert.ToInt32 of a null host field gives 0, so a missing host leaves both ids
                // at 0 instead of throwing.
                MessageTypeId = Convert.ToInt32(host?.MessageType);
                MessageFormatId = Convert.ToInt32(host?.MessageFormat);
                decimalFraction = CurrencyManagement.GetDecimalFraction(requestParameter.CurrencyCodeId);

                // Loaded once per request and shared by the three Save helpers that run for each
                // sub-merchant.
                masterDeliveryCommissionLogisticMomoPayAccounts = MomoPayAccountDbHelper.solranex_GetIsMasterOrIsDeliveryOrIsLogisticFeesMerchantsInBank(requestParameter.BankId);

                if (host != null)
                {
                    // Decides for the whole call whether each sub-merchant gets a new transaction
                    // (IsMaster) and whether settlement is tagged Manual with a Ready transfer
                    // status (EnableMomoQRGenerator).
                    MomoPayAccount masterMerchantAccount = MomoPayAccountDbHelper.GetMomoPayAccount(requestParameter.MasterMerchantMomoPayAccountId);

                    foreach (var item in request.MomoPaySubMerchantsData?.SubMerchantsData)
                    {
                        // Each decimal amount is converted to minor units with the currency's
                        // decimal fraction, and the cast to long drops any fraction left over.
                        long LogisticFeesAmountTxn = (long)AmountConverter.ConvertToPiaster(item.LogisticFees, decimalFraction);
                        long commissionAmountTxn = (long)AmountConverter.ConvertToPiaster(item.CommissionAmount, decimalFraction);
                        long deliveryAmountTxn = (long)AmountConverter.ConvertToPiaster(item.DeliveryAmount, decimalFraction);


                        // Fee postings run before the sub-merchant's own record so their
                        // settlement ids can be linked into it; each returns null when its fee
                        // account, merchant or default terminal is missing.
                        long? deliveryOriginalId = SaveDeliveryAmount(requestParameter, item, deliveryAmountTxn);
                        long? commissionOriginalId = SaveCommissionAmount(requestParameter, item, commissionAmountTxn);
                        long? logisticFeesOriginalId = SaveLogisticFees(requestParameter, item, LogisticFeesAmountTxn);

                        // MerchantId and TerminalId arrive as strings; long.Parse throws on
                        // non-numeric input, which ends the request through the catch block.
                        Merchant merchant = MerchantDBHelper.GetMerchantByMerchantId(long.Parse(item.MerchantId));
                        Terminal terminal = TerminalDBHelper.GetTerminalByTerminalId(long.Parse(item.TerminalId));
                        long amountTxn = (long)AmountConverter.ConvertToPiaster(item.Amount, decimalFraction);
                        long txnId = 0;

                        // Master accounts get a fresh purchase per sub-merchant, with net equal to
                        // gross minus commission; for example, amountTxn 10000 and commission 500
                        // give a net of 9500.
                        if (masterMerchantAccount.IsMaster)
                        {
                            Transaction transaction = StoreTransaction(merchant, terminal, amountTxn, requestParameter.CurrencyCodeId, 
                                requestParameter.MerchantReference, requestParameter.MasterTransactionRRN, requestParameter.MasterTransactionExternalReceiptNo);
                            StoreAMSTransaction(merchant, terminal, transaction, amountTxn, (decimal)(amountTxn - commissionAmountTxn));
                            txnId = transaction.ID;
                        }
                        else
                        {
                            // Non-master accounts attach the settlement to the existing master
                            // transaction instead of creating a new one.
                            txnId = requestParameter.MasterTransactionId;
                        }

                        // Links the sub-merchant amounts, the three fee settlement ids and the
                        // transaction id; source is Manual when the QR generator is enabled and
                        // API otherwise.
                        MomoPaySettelmentAfterDelivery momoPaySettelmentAfterDelivery = new MomoPaySettelmentAfterDelivery()
                        {
                            Amount = amountTxn,
                            DeliveryAmount = deliveryAmountTxn,
                            CommissionAmount = commissionAmountTxn,
                            MasterTransactionId = requestParameter.MasterTransactionId,
                            MerchantRefId = merchant.MerchantRefId,
                            TerminalNodeId = terminal.NodeId,
                            DeliveryOriginalId = deliveryOriginalId,
                            TransactionId = txnId,
                            CommissionOriginalId = commissionOriginalId,
                            LogisticFeesAmount= LogisticFeesAmountTxn,
                            LogisticFeesOriginalId = logisticFeesOriginalId,
                            source = masterMerchantAccount.EnableMomoQRGenerator ? Common.Constants.Source.Manual : Common.Constants.Source.API
                        };

                        MomoPaySettelmentAfterDeliveryDbHelper.SaveMomoPaySettelmentAfterDelivery(momoPaySettelmentAfterDelivery);

                        #region MomoPayTransferStatus
                        // Only QR-generator accounts get a transfer status row. It is created as
                        // Ready, with the full gross amount as NetAmount and the current local
                        // time.
                        if (masterMerchantAccount.EnableMomoQRGenerator)
                        {
                            MomoPayTransferAfterDeliveryStatusDbHelper.SaveMomoPayTransfetAfterDeliveryStatus(new MomoPayTransferAfterDeliveryStatus()
                            {
                                BankId = merchant.BankId.GetValueOrDefault(),
                                CurrencyId = requestParameter.CurrencyCodeId,
                                MerchantRefId = merchant.MerchantRefId,
                                NetAmount = amountTxn,
                                Status = Common.Constants.MomoPayTransferAfterDeliveryStatusEum.Ready,
                                TransactionId = txnId,
                                SettelmentDateTime = DateTime.Now
                            });
                        }
                        #endregion

                        #region MomoPayTransactionCommission
                        // Stores the raw decimal commission multiplied by 100 rather than
                        // commissionAmountTxn; for example, 12.5 is stored as 1250. Zero or
                        // negative commission stores nothing.
                        if (item.CommissionAmount > 0)
                        {
                            MomoPayTransactionCommissionDbHelper.SaveMomoPayTransactionCommission(new MomoPayTransactionCommission()
                            {
                                TransactionId = txnId,
                                CommissionAmount = (item.CommissionAmount * 100)
                            });
                        }
                        #endregion
                    }
                }


                InternalResponse = JsonConvert.SerializeObject(result);


                // On success the log is built from the master merchant and the master transaction,
                // not from any sub-merchant.
                CommunicationLog commLog = FillCommunicationLogObj(requestParameter);
                SaveCommunicationLogsAndExceptionLogs(commLog, out currCommunicationLog);
            }
            catch (Exception ex)
            {
                // The error path repeats the success logging, adds the exception details so they
                // are saved with the log, then rethrows with the original stack trace.
                InternalResponse = JsonConvert.SerializeObject(result);
                ListExceptionDetails.Add(new ExceptionDetails(ex));
                CommunicationLog commLog = FillCommunicationLogObj(requestParameter);
                SaveCommunicationLogsAndExceptionLogs(commLog, out currCommunicationLog);
                throw;
            }
            return result;
        }



        /// <summary>
        /// Posts the logistic-fee amount to the bank's logistic-fee merchant on its default
        /// terminal and returns the id of a settlement record for it. Unlike delivery and
        /// commission, any nonzero amount, negative included, gets a transaction; a zero amount
        /// still saves a settlement record with a null TransactionId.
        /// </summary>
        private long? SaveLogisticFees(T requestParameter, MomoPaySubMerchantData item, long LogisticFeesAmountTxn)
        {
            Transaction txn = null;
            MomoPayAccount logisticFeesAccount = masterDeliveryCommissionLogisticMomoPayAccounts?.FirstOrDefault(x => x.IsLogisticFees);
            if (logisticFeesAccount != null)
            {
                // The fee merchant is found through its MomoPay account id; a missing merchant or
                // default terminal makes the helper return null without saving anything.
                Merchant masterMerchant = MerchantDBHelper.GetMerchantByMoMoPayAccountId(logisticFeesAccount.Id);
                if(masterMerchant != null)
                {
                    Terminal defaultTerminal = TerminalDBHelper.GetOneDefaultTerminalByMerchantRefId(masterMerchant.MerchantRefId);
                    if(defaultTerminal != null)
                    {
                        if (LogisticFeesAmountTxn != 0)
                        {
                            txn = StoreTransaction(masterMerchant, defaultTerminal, LogisticFeesAmountTxn,
                                requestParameter.CurrencyCodeId, requestParameter.MerchantReference,
                                requestParameter.MasterTransactionRRN, requestParameter.MasterTransactionExternalReceiptNo);

                            // Fee postings pass the same value as gross and net, so no deduction
                            // is applied on the fee merchant.
                            StoreAMSTransaction(masterMerchant, defaultTerminal, txn, LogisticFeesAmountTxn, LogisticFeesAmountTxn);
                        }
                        
                        // Saved even when no transaction was posted; the returned id becomes
                        // LogisticFeesOriginalId on the sub-merchant's record.
                        MomoPaySettelmentAfterDelivery logisticFeesAfterSettlment = new MomoPaySettelmentAfterDelivery()
                        {
                            Amount = LogisticFeesAmountTxn,
                            MasterTransactionId = requestParameter.MasterTransactionId,
                            MerchantRefId = masterMerchant.MerchantRefId,
                            TerminalNodeId = defaultTerminal.NodeId,
                            TransactionId = txn?.ID,
                        };
                        return MomoPaySettelmentAfterDeliveryDbHelper.SaveMomoPaySettelmentAfterDelivery(logisticFeesAfterSettlment);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Follows the same steps as SaveLogisticFees for the commission account, except that a
        /// transaction is posted only for a positive amount; the returned id becomes
        /// CommissionOriginalId.
        /// </summary>
        private long? SaveCommissionAmount(T requestParameter, MomoPaySubMerchantData item, long commissionAmountTxn)
        {
            Transaction txn = null;
            MomoPayAccount commissionAccount = masterDeliveryCommissionLogisticMomoPayAccounts.FirstOrDefault(x => x.IsCommission);
            if (commissionAccount != null)
            {
                Merchant masterMerchant = MerchantDBHelper.GetMerchantByMoMoPayAccountId(commissionAccount.Id);
                if (masterMerchant != null)
                {
                    Terminal defaultTerminal = TerminalDBHelper.GetOneDefaultTerminalByMerchantRefId(masterMerchant.MerchantRefId);
                    if (defaultTerminal != null)
                    {
                        // Zero or negative commission skips the posting and leaves TransactionId
                        // null on the settlement record below.
                        if (commissionAmountTxn > 0)
                        {
                            txn = StoreTransaction(masterMerchant, defaultTerminal, commissionAmountTxn,
                                requestParameter.CurrencyCodeId, requestParameter.MerchantReference,
                                requestParameter.MasterTransactionRRN, requestParameter.MasterTransactionExternalReceiptNo);

                            StoreAMSTransaction(masterMerchant, defaultTerminal, txn, commissionAmountTxn, commissionAmountTxn);
                        }
                        

                        MomoPaySettelmentAfterDelivery commissionAfterSettlment = new MomoPaySettelmentAfterDelivery()
                        {
                            Amount = commissionAmountTxn,
                            MasterTransactionId = requestParameter.MasterTransactionId,
                            MerchantRefId = masterMerchant.MerchantRefId,
                            TerminalNodeId = defaultTerminal.NodeId,
                            TransactionId = txn?.ID,
                        };
                        return MomoPaySettelmentAfterDeliveryDbHelper.SaveMomoPaySettelmentAfterDelivery(commissionAfterSettlment);
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Follows the same steps for the delivery account; only a positive amount posts a
        /// transaction, and the settlement id is returned as DeliveryOriginalId.
        /// </summary>
        private long? SaveDeliveryAmount(T requestParameter, MomoPaySubMerchantData item, long deliveryAmountTxn)
        {
            Transaction txn = null;
            MomoPayAccount deliveryAccount = masterDeliveryCommissionLogisticMomoPayAccounts?.FirstOrDefault(x => x.IsDelivery);
            if (deliveryAccount != null)
            {
                Merchant masterMerchant = MerchantDBHelper.GetMerchantByMoMoPayAccountId(deliveryAccount.Id);
                if (masterMerchant != null)
                {
                    Terminal defaultTerminal = TerminalDBHelper.GetOneDefaultTerminalByMerchantRefId(masterMerchant.MerchantRefId);
                    if (defaultTerminal != null)
                    {
                        if (deliveryAmountTxn > 0)
                        {
                            txn = StoreTransaction(masterMerchant, defaultTerminal, deliveryAmountTxn,
                                             requestParameter.CurrencyCodeId, requestParameter.MerchantReference,
                                             requestParameter.MasterTransactionRRN, requestParameter.MasterTransactionExternalReceiptNo);

                            StoreAMSTransaction(masterMerchant, defaultTerminal, txn, deliveryAmountTxn, deliveryAmountTxn);
                        }
                        

                        MomoPaySettelmentAfterDelivery deliveryAfterSettlment = new MomoPaySettelmentAfterDelivery()
                        {
                            Amount = deliveryAmountTxn,
                            MasterTransactionId = requestParameter.MasterTransactionId,
                            MerchantRefId = masterMerchant.MerchantRefId,
                            TerminalNodeId = defaultTerminal.NodeId,
                            TransactionId = txn?.ID,
                        };
                        return MomoPaySettelmentAfterDeliveryDbHelper.SaveMomoPaySettelmentAfterDelivery(deliveryAfterSettlment);
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Runs the shadow-balance limit check and then the success update for a purchase that is
        /// already stored, both with zero MDR.
        /// </summary>
        private void StoreAMSTransaction(Merchant merchant, Terminal terminal, Transaction transaction, long amount, decimal netAmount)
        {
            bool allowDecimalPart;
            // TryParse leaves the flag false when the bank's parameter is missing or not a
            // boolean, so only an explicit true turns on rounding.
            _ = bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.NotAllowedForPts, merchant.BankId), out allowDecimalPart);

            if (allowDecimalPart)
            {
                // Rounds the net amount up to a whole unit; for example, 9499.5 becomes 9500.
                netAmount = Math.Ceiling(netAmount);
            }
            ValidateShadowBalance validateShadowBalance = new ValidateShadowBalance();

            // The limit check runs before ShadowBalanceSuccess. Both calls get a request built the
            // same way from the stored transaction, and the second one also sets IsSetNetAmount.
            validateShadowBalance.ShadowBalanceCheckLimit(new ValidateShadowBalanceReq()
            {
                CurrencyId = transaction.CurrencyId == null ? (int?)null : transaction.CurrencyId,
                CurrentMerchant = merchant,
                MDRValue = 0,
                TxnAmount = amount.ToString(),
                NetAmount = netAmount,
                TerminalId = terminal.TerminalId.ToString(),
                Transaction = transaction,
                TrxnId = transaction.ID,
                TxnTypeId = TransactionTypes.Purchase,
            }, false, false);

            validateShadowBalance.ShadowBalanceSuccess(new ValidateShadowBalanceReq()
            {
                CurrencyId = transaction.CurrencyId == null ? (int?)null : transaction.CurrencyId,
                CurrentMerchant = merchant,
                MDRValue = 0,
                TxnAmount = amount.ToString(),
                NetAmount = netAmount,
                TerminalId = terminal.TerminalId.ToString(),
                Transaction = transaction,
                TrxnId = transaction.ID,
                TxnTypeId = TransactionTypes.Purchase,
                IsSetNetAmount = true
            }, false);
        }


        /// <summary>
        /// Saves a successful purchase and notifies the merchant and aggregator, all inside one
        /// ReadCommitted TransactionScope that commits only if Complete is reached.
        /// </summary>
        private Transaction StoreTransaction(Merchant merchant, Terminal terminal, long amountTxn, int currencyCode, string merchantReference, decimal? rrn, string externalReceiptNo)
        {
            // In the Development environment the date comes from GetDateTimeZone for the
            // merchant's bank; other environments use local server time.
            DateTime txnDate = (Common.Constants.Resources.PBL_App_GlobalResources.EnvironmentName == EnvironmentName.Development.ToString()) ? GetDateTimeZone(null, merchant.BankId) : DateTime.Now;
            long txnId = 0;
            Transaction txn = null;

            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, new TransactionOptions { IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted }))
            {
                txn = new Transaction();
                txn.Date = txnDate;
                txn.Amount = Convert.ToDecimal(amountTxn);
                txn.MerchantId = merchant.MerchantId;
                txn.MerchantRefId = merchant.MerchantRefId;
                txn.TerminalId = terminal.TerminalId;
                txn.TerminalNodeId = terminal.NodeId;
                txn.CurrencyId = (short)currencyCode;
                txn.ResponseCode = Convert.ToInt32(MiGSConstants.SuccessActionCode);
                txn.TxnTypeId = TransactionTypes.Purchase;
                txn.MerchantName = merchant.MerchantName;
                txn.AggregatorId = merchant.AggregatorId;
                txn.HostRefId = host.HostRefId;
                txn.URN = merchantReference;
                txn.RRN = rrn;
                txn.ExternalReceiptNo = externalReceiptNo;
                // The first save returns the new id, which is copied onto the object so the
                // notifications and the later re-save carry it.
                txnId = TransactionDBHelper.SaveTransaction(txn);
                txn.ID = txnId;
                txn.CardNo = MomoPayAccountDbHelper.GetMomoPayAccount(merchant.MomoPayAccountId.GetValueOrDefault())?.MomoPayMobileNumber;

                #region NotifyPaymentReq
                // Fetches the notify URLs and secret keys of the merchant and the aggregator,
                // which decide whether any notification is sent.
                FetchMerchantChannel fetchMerchantChannel = new FetchMerchantChannel();
                var fetchMerchantNotifyResponse = fetchMerchantChannel.ExecuteOperation(new FetchMerchantChannelReq()
                {
                    Merchant = merchant

                });
                // Notification codes start at 1 and are raised to 2 before each attempt, then
                // replaced by the code that Notifiy returns.
                int aggErrCode = 1;
                int merchErrCode = 1;
                if (!string.IsNullOrWhiteSpace(fetchMerchantNotifyResponse.NotifyURL) || !string.IsNullOrWhiteSpace(fetchMerchantNotifyResponse.AggNotifyURL))
                {
                    if (!string.IsNullOrWhiteSpace(fetchMerchantNotifyResponse.NotifyURL))
                    {
                        merchErrCode = 2;
                        // A stored key is RC4-decrypted; an empty key falls back to
                        // MwServerConstants.TerminalSecretKey.
                        string merchSecretKey = !string.IsNullOrWhiteSpace(fetchMerchantNotifyResponse.NotifySecretKey)
                                                    ? RC4DataEncryption.DecryptData(fetchMerchantNotifyResponse.NotifySecretKey)
                                                    : MwServerConstants.TerminalSecretKey;

                        // Timestamps use the yyyyMMddHHmmss format, and the ids are floored before
                        // formatting so no fractional part is sent.
                        NotifyPaymentReq notifyPaymentReq = new NotifyPaymentReq
                        {
                            MerchantId = Math.Floor(merchant.MerchantId).ToString(),
                            TerminalId = Math.Floor(terminal.TerminalId).ToString(),
                            DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmss"),
                            AuthorizationDateTime = txn.Date.GetValueOrDefault().ToString("yyyyMMddHHmmss"),
                            Message = "Approved",
                            PaidThrough = TransactionChannel.Phone.ToString(),
                            SystemReference = txnId.ToString(),
                            Amount = amountTxn.ToString(),
                            Tip = txn.TipAmount.GetValueOrDefault().ToString(),
                            Currency = currencyCode.ToString(),
                            Status = "Success",
                            ActionCode = MiGSConstants.SuccessActionCode,

                        };
                        merchErrCode = SendNotificationToMerchant.Notifiy(notifyPaymentReq, merchant.NotifyURL, merchSecretKey, merchant.MerchantRefId, terminal.NodeId, false);
                    }

                    if (!string.IsNullOrWhiteSpace(fetchMerchantNotifyResponse.AggNotifyURL))
                    {
                        aggErrCode = 2;
                        // Overwrites the fetched merchant URL and key with the aggregator's, so
                        // the same decrypt-and-send steps apply.
                        fetchMerchantNotifyResponse.NotifyURL = fetchMerchantNotifyResponse.AggNotifyURL;
                        fetchMerchantNotifyResponse.NotifySecretKey = fetchMerchantNotifyResponse.AggNotifySecretKey;
                        string aggSecretKey = !string.IsNullOrWhiteSpace(fetchMerchantNotifyResponse.NotifySecretKey)
                                                ? RC4DataEncryption.DecryptData(fetchMerchantNotifyResponse.NotifySecretKey)
                                                : MwServerConstants.TerminalSecretKey;

                        NotifyPaymentReq notifyPaymentReq = new NotifyPaymentReq
                        {
                            MerchantId = Math.Floor(merchant.MerchantId).ToString(),
                            TerminalId = Math.Floor(terminal.TerminalId).ToString(),
                            DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmss"),
                            AuthorizationDateTime = txn.Date.GetValueOrDefault().ToString("yyyyMMddHHmmss"),
                            Message = "Approved",
                            PaidThrough = TransactionChannel.Phone.ToString(),
                            SystemReference = txnId.ToString(),
                            Amount = amountTxn.ToString(),
                            Tip = txn.TipAmount.GetValueOrDefault().ToString(),
                            Currency = currencyCode.ToString(),
                            Status = "Success",
                            ActionCode = MiGSConstants.SuccessActionCode,

                        };
                        aggErrCode = SendNotificationToMerchant.Notifiy(notifyPaymentReq, fetchMerchantNotifyResponse.NotifyURL, aggSecretKey, merchant.MerchantRefId, terminal.NodeId, false);
                    }
                    // Reported keeps the larger of the two codes; for example, merchant code 3
                    // with no aggregator URL (code 1) gives 3. When neither URL is set, Reported
                    // stays unset and the second save does not happen.
                    txn.Reported = (merchErrCode >= aggErrCode) ? merchErrCode : aggErrCode;
                    txn.ID = txnId;

                    TransactionDBHelper.SaveTransaction(txn);

                }
                #endregion

                // Without this call, disposing the scope rolls the work back, so an exception from
                // saving or notifying also undoes the transaction.
                scope.Complete();
            }
            return txn;
        }

        /// <summary>
        /// Builds the log entry from the master merchant's account and its default terminal, with
        /// null ids when either is missing. ExecuteOperation calls it on both the success path and
        /// the error path.
        /// </summary>
        public override CommunicationLog FillCommunicationLogObj(T request)
        {
            Merchant masterMerchant = MerchantDBHelper.GetMerchantByMoMoPayAccountId(request.MasterMerchantMomoPayAccountId);
            Terminal defaultTerminal = masterMerchant != null
                ? TerminalDBHelper.GetOneDefaultTerminalByMerchantRefId(masterMerchant.MerchantRefId)
                : null;

            return new CommunicationLog
            {
                RequestDateTime = DateTime.Now.ToString(),
                MerchantRefId = masterMerchant?.MerchantRefId,
                TerminalNodeId = defaultTerminal?.NodeId,
                TransactionLogId = request.MasterTransactionId
            };
        }
    }
}
