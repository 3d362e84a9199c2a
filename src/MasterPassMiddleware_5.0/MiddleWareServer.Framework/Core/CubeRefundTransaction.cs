/*
 * Refunds a transaction that was originally successful, which is either a master transaction or
 * one of its child transactions. ExecuteOperation loads the transaction being refunded and its
 * master, then checks refund eligibility and that the merchant and terminal are active. It sends
 * the refund through ExecuteTransaction, using the master's card, terminal and host. A non-success
 * action code records a failed stage. A success on a child writes settlement refund rows, and when
 * sender and receiver totals match it also stores a master-level refund through StoreTransaction
 * and then StoreAMSTransaction. Each path serializes the response and saves a communication log,
 * including the exception path, which then rethrows.
 */
using System;
using System.Collections.Generic;
using System.Transactions;
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.Framework.core;
using Common.Message.CubeMessages;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using Newtonsoft.Json;
using Framework.Manager;
using Common.Message.BalanceManagement;
using Common.Message.MoMoPayManagement;
using System.Linq;
using Transaction = Common.DbPropertyLayer.Transaction;
using Resources = Common.Constants.Resources;

namespace Framework.Core
{
    public class CubeRefundTransaction<T, R> : PBLOperationBase<T, R>
        where T : CubeRefundReq, new()
        where R : CubeRefundRes, new()
    {
        /// <summary>
        /// Receives the id of the most recently saved communication log from
        /// SaveCommunicationLogsAndExceptionLogs; each save overwrites it.
        /// </summary>
        private long currCommunicationLogId = 0;

        public override R ExecuteOperation(T requestParameter)
        {
            // Created before the try block so the catch block can still serialize it; on early
            // failures it holds only default values.
            R cubeRef = new R();

            try
            {
                TransactionData txnDetails = null;

                // IsMaster selects which id names the transaction being refunded;
                // GetValueOrDefault turns a missing id into 0.
                if (requestParameter.IsMaster)
                {
                    txnDetails = TransactionDBHelper.GetTransaction(requestParameter.MasterTransactionId.GetValueOrDefault());
                }
                else
                {
                    txnDetails = TransactionDBHelper.GetTransaction(requestParameter.TransactionId.GetValueOrDefault());
                }

                if (txnDetails == null)
                {
                    throw new PBLSystemException(MwServerConstants.InvalidRequest);
                }

                // Only a stored response code of exactly 0 is refundable; a null code is rejected
                // as well.
                if (txnDetails.ResponseCode == null || txnDetails.ResponseCode != 0)
                {
                    throw new PBLBusinessException(MwServerConstants.TransactionIsNotValidToRefund);
                }
                #region Master Merchant and Master Terminal

                Merchant masterMerchant = MerchantDBHelper.GetMerchantByMerchantId(requestParameter.MerchantId, false);

                Terminal masterTerminal = TerminalDBHelper.GetOneDefaultTerminalByMerchantRefId(masterMerchant.MerchantRefId);

                int currDecimalFraction = CurrencyManagement.GetDecimalFraction(txnDetails.CurrencyId);

                #endregion

                // Always loaded by MasterTransactionId, even for a child refund; its host, card
                // number, terminal and receipt number drive the outgoing request, while txnDetails
                // supplies currency, URN and the eligibility data.
                TransactionData txnMaster = TransactionDBHelper.GetTransaction(requestParameter.MasterTransactionId.GetValueOrDefault());

                Host hostDet = HostsDBHelper.GetHost((long)txnMaster.HostRefId.GetValueOrDefault());
                if (hostDet != null)
                {
                    this.MessageFormatId = hostDet.CommunicationMessageFormatId.GetValueOrDefault();
                    this.MessageTypeId = hostDet.CommuncationMessageTypeId.GetValueOrDefault();
                }

                CheckTransactionForRefund checkTransaction = new CheckTransactionForRefund();

                // The return value is discarded, so this check can stop the refund only by
                // throwing. The requested amount is base plus delivery plus logistic fees, e.g.
                // 100 + 20 + 5 = 125, and it is passed alongside the original amount and the total
                // already refunded.
                checkTransaction.ExecuteOperation(new CheckTransactionForRefundReq()
                {
                    TransactionId = txnDetails.ID,
                    TxnTypeId = txnDetails.TxnTypeId,
                    Amount = requestParameter.TransactionAmount + requestParameter.TransactionDeliveryAmount.GetValueOrDefault() + requestParameter.TransactionLogisticFees.GetValueOrDefault(),
                    TransactionAmount = txnDetails.Amount.GetValueOrDefault(),
                    BankId = masterMerchant.BankId,
                    IsRefunded = txnDetails.IsRefunded,
                    TotalAmountRefunded = txnDetails.TotalAmountRefunded,
                    Merchant = masterMerchant,
                    HostRefId = txnDetails.HostRefId,
                    TxnDate = txnDetails.Date
                });

                // Finds the channel of the original transaction's type in the cached type list and
                // turns it into text for parsing below.
                string transactionChannelString = Framework.Manager.CacheManager.Instance.TransactionTypesList.Where(x => x.TransactionTypeId == txnDetails.TxnTypeId).Select(x => x.TransactionChannel).FirstOrDefault().ToString();

                TransactionChannel transactionChannel;

                // If parsing fails, transactionChannel is left at the enum's default value and the
                // activity check runs against that channel.
                Enum.TryParse(transactionChannelString, out transactionChannel);

                CheckActivityMerchantAndTerminal checkActivityMerchant = new CheckActivityMerchantAndTerminal();
                CheckActivityMerchantAndTerminalRes resCheck = checkActivityMerchant.ExecuteOperation(new CheckActivityMerchantAndTerminalReq()
                {
                    CurrentMerchant = masterMerchant,
                    CurrentTerminal = masterTerminal,
                    CheckForChannel = transactionChannel
                });

                // The merchant from the request and its default terminal must be active for the
                // original transaction's channel.
                if (!resCheck.IsValid)
                {
                    throw new PBLBusinessException(MwServerConstants.InActiveMerchantOrTerminal);
                }

                RefundTransactionDetails transactionDetails = new RefundTransactionDetails();
                // Supplies the fixed refund reason and source that are copied onto the request
                // after it is built.
                FillRefundTransactionDetails(transactionDetails);

                // AmountTrxn repeats the three-part sum used in the eligibility check.
                // SystemTraceNr is a random number from 0 to 9998 padded to four digits, e.g. 42
                // becomes "0042". The local time uses the yyMMddHHmmss format.
                ExecuteTransactionReq executeTrxnReq = new ExecuteTransactionReq
                {
                    PAN = txnMaster.CardNo,
                    AmountTrxn = (requestParameter.TransactionAmount + requestParameter.TransactionDeliveryAmount.GetValueOrDefault() + requestParameter.TransactionLogisticFees.GetValueOrDefault()).ToString(),
                    DateTimeLocalTrxn = DateTime.Now.ToString("yyMMddHHmmss"),
                    CardAcceptorTerminalID = txnMaster.TerminalId.ToString("0"),
                    CardAcceptorIDcode = txnMaster.MerchantId.GetValueOrDefault().ToString("0"),
                    SystemTraceNr = (new Random().Next(0, 9999)).ToString("D4"),
                    TransactionNo = txnMaster.ExternalReceiptNo,
                    CurrencyCodeTrxn = txnDetails.CurrencyId.GetValueOrDefault().ToString(),
                    HostID = (int)hostDet.HostId,
                    ProcessingCode = MiGSConstants.refundPC,
                    POSEntryMode = MwServerConstants.ManualEntryMode,
                    MessageTypeID = MiGSConstants.MTID,
                    IsWebRequest = true,
                    OriginalTransactionId = txnMaster.ID,
                    CardHolderName = txnMaster.CardHolderName,
                    MerchantReference = txnDetails.URN
                };

                // For hosts using the CUPGw message format, the receipt number is assigned again
                // through Convert.ToString.
                if (hostDet.CommunicationMessageFormatName == MessageFormat.CUPGw.ToString())
                {
                    executeTrxnReq.TransactionNo = Convert.ToString(txnMaster.ExternalReceiptNo);
                }

                executeTrxnReq.RefundReason = transactionDetails.RefundReason;
                executeTrxnReq.RefundSource = transactionDetails.RefundSource;
                // FillRefundTransactionDetails never sets RefundUserCreatorId, so this copies its
                // default value.
                executeTrxnReq.RefundUserCreatorId = transactionDetails.RefundUserCreatorId;

                ExecuteTransaction executeTransaction = new ExecuteTransaction();
                executeTransaction.AllowAnonymous = true;
                // The request and response are stored on the operation around the host call; if
                // the call throws, only the request has been set when the catch block logs.
                ExternalRequest = JsonConvert.SerializeObject(executeTrxnReq);
                ExecuteTransactionRes executeTransactionRes = executeTransaction.ExecuteOperation(executeTrxnReq);
                ExternalResponse = JsonConvert.SerializeObject(executeTransactionRes);
                // On a non-success action code the failure row keeps the request's TransactionId
                // and a reason naming the code. Execution then continues to the response mapping
                // below, so this path saves a second communication log there.
                if (executeTransactionRes.ActionCode != MiGSConstants.SuccessActionCode)
                {
                    MomoPayRefundTxnDetailsDbHelper.SaveMomoPayRefundTxnDetails(new MomoPayRefundTxnDetails()
                    {
                        MasterTransactionId = requestParameter.MasterTransactionId,
                        TransactionId = requestParameter.TransactionId,
                        MerchantRefId = masterMerchant.MerchantRefId,
                        TerminalNodeId = masterTerminal.NodeId,
                        Stage = (int)MomoPayFlowStage.ExecuteTransaction,
                        Status = (int)MomoPayFlowStatus.Failed,
                        Reason = "Execute transaction action code = " + executeTransactionRes.ActionCode,
                        DateTime = DateTime.Now,
                        TransactionAmount = requestParameter.TransactionAmount,
                        TransactionDeliveryAmount = requestParameter.TransactionDeliveryAmount,
                        TransactionLogisticFees = requestParameter.TransactionLogisticFees
                    });
                    InternalResponse = JsonConvert.SerializeObject(cubeRef);
                    CommunicationLog taskLogObj = FillCommunicationLogObj(requestParameter);
                    SaveCommunicationLogsAndExceptionLogs(taskLogObj, out currCommunicationLogId);
                }
                else
                {
                    // Only a child refund touches settlement-after-delivery data; a master refund
                    // goes straight to the success record.
                    if (!requestParameter.IsMaster)
                    {
                        // When the child has a settlement row, a refund row is written that links
                        // to it through OriginalId, carries the new host SystemReference and
                        // splits the refunded amount into base, delivery and logistic parts.
                        var settelment = MomoPaySettelmentAfterDeliveryDbHelper.GetByTxnIdAndMerchantRefId(requestParameter.TransactionId.GetValueOrDefault());
                        if (settelment != null)
                        {
                            MomoPaySettelmentAfterDelivery settelmentRefund = new MomoPaySettelmentAfterDelivery();
                            settelmentRefund.IsRefund = true;
                            settelmentRefund.OriginalId = settelment.Id;
                            settelmentRefund.TransactionId = executeTransactionRes.SystemReference;
                            settelmentRefund.TerminalNodeId = settelment.TerminalNodeId;
                            settelmentRefund.MerchantRefId = settelment.MerchantRefId;
                            settelmentRefund.MasterTransactionId = settelment.MasterTransactionId;
                            settelmentRefund.Amount = requestParameter.TransactionAmount;
                            settelmentRefund.DeliveryAmount = requestParameter.TransactionDeliveryAmount.GetValueOrDefault();
                            settelmentRefund.LogisticFeesAmount = requestParameter.TransactionLogisticFees.GetValueOrDefault();

                            MomoPaySettelmentAfterDeliveryDbHelper.SaveMomoPaySettelmentAfterDelivery(settelmentRefund);
                        }

                        // Reloads every settlement row under the master. This includes the refund
                        // row just saved, so it is counted among the receivers.
                        var merchantsWithSettelmentEntries = MomoPaySettelmentAfterDeliveryDbHelper.GetAllMasterTransactionSubMerchantsData(requestParameter.MasterTransactionId.GetValueOrDefault());
                        if (merchantsWithSettelmentEntries?.Any() == true)
                        {
                            var senders = merchantsWithSettelmentEntries.Where(x => x.DeliveryOriginalId.HasValue).ToList();
                            var receivers = merchantsWithSettelmentEntries.Where(x => x.OriginalId.HasValue).ToList();
                            // Senders are rows with DeliveryOriginalId and receivers are rows with
                            // OriginalId. The master-level refund is written only when their
                            // Amount totals are equal, e.g. senders 300 and receivers 200 + 100.
                            if (senders.Sum(x => x.Amount) == receivers.Sum(x => x.Amount))
                            {
                                var txnMasterMerchant = MerchantDBHelper.GetMerchant((long)txnMaster.MerchantRefId.GetValueOrDefault(), false);
                                var txnMasterTerminal = TerminalDBHelper.GetTerminal(txnMaster.TerminalNodeId.GetValueOrDefault());
                                // The master refund row sums the receivers' base, delivery and
                                // logistic amounts and uses the master's id as both its
                                // transaction and master reference.
                                var masterSettelmentRefund = MomoPaySettelmentAfterDeliveryDbHelper.SaveMomoPaySettelmentAfterDelivery(new MomoPaySettelmentAfterDelivery()
                                {
                                    IsRefund = true,
                                    LogisticFeesAmount = receivers.Sum(x => x.LogisticFeesAmount),
                                    Amount = receivers.Sum(x => x.Amount),
                                    DeliveryAmount = receivers.Sum(x => x.DeliveryAmount),
                                    MerchantRefId = txnMasterMerchant.MerchantRefId,
                                    TerminalNodeId = txnMasterTerminal.NodeId,
                                    MasterTransactionId = txnMaster.ID,
                                    TransactionId = txnMaster.ID
                                });

                                // The new transaction uses the master's full amount, not the
                                // receivers' sum. Convert.ToInt64 rounds a decimal to the nearest
                                // whole number with ties to even, so 124.5 becomes 124 and 125.5
                                // becomes 126.
                                var masterTransaction = StoreTransaction(txnMasterMerchant, txnMasterTerminal, Convert.ToInt64(txnMaster.Amount.GetValueOrDefault()), txnMaster.CurrencyId.GetValueOrDefault(), txnMaster.URN, hostDet.HostRefId);
                                // Passes the rounded stored amount as the transaction amount and
                                // the unrounded master amount as the net amount.
                                StoreAMSTransaction(txnMasterMerchant, txnMasterTerminal, masterTransaction, Convert.ToInt64(masterTransaction.Amount.GetValueOrDefault()), txnMaster.Amount.GetValueOrDefault());
                            }
                        }
                    }
                    // Unlike the failure record, the success record stores the host's
                    // SystemReference as TransactionId.
                    MomoPayRefundTxnDetailsDbHelper.SaveMomoPayRefundTxnDetails(new MomoPayRefundTxnDetails()
                    {
                        MasterTransactionId = requestParameter.MasterTransactionId,
                        TransactionId = executeTransactionRes.SystemReference,
                        MerchantRefId = masterMerchant.MerchantRefId,
                        TerminalNodeId = masterTerminal.NodeId,
                        Stage = (int)MomoPayFlowStage.ExecuteTransaction,
                        Status = (int)MomoPayFlowStatus.Success,
                        DateTime = DateTime.Now,
                        TransactionAmount = requestParameter.TransactionAmount,
                        TransactionDeliveryAmount = requestParameter.TransactionDeliveryAmount,
                        TransactionLogisticFees = requestParameter.TransactionLogisticFees
                    });
                }

                // The caller's response mirrors the host result on both the failure and success
                // paths.
                cubeRef.ActionCode = executeTransactionRes.ActionCode;
                cubeRef.Success = executeTransactionRes.Success;
                cubeRef.TransactionId = executeTransactionRes.SystemReference.ToString();

                InternalResponse = JsonConvert.SerializeObject(cubeRef);
                CommunicationLog taskLogObj1 = FillCommunicationLogObj(requestParameter);
                SaveCommunicationLogsAndExceptionLogs(taskLogObj1, out currCommunicationLogId);
                return cubeRef;
            }
            catch (Exception ex)
            {
                // The exception is recorded and logged together with whatever response state
                // exists, and then rethrown with throw so that its stack trace is preserved.
                ExceptionDetails exceptionDetails = new ExceptionDetails(ex);
                ListExceptionDetails.Add(exceptionDetails);
                InternalResponse = JsonConvert.SerializeObject(cubeRef);
                CommunicationLog taskLogObj = FillCommunicationLogObj(requestParameter);
                SaveCommunicationLogsAndExceptionLogs(taskLogObj, out currCommunicationLogId);
                throw;
            }
        }

        /// <summary>
        /// Sets only the reason text and the MomoPay source; the other fields of transactionDetails
        /// are left unchanged.
        /// </summary>
        private void FillRefundTransactionDetails(RefundTransactionDetails transactionDetails)
        {
            transactionDetails.RefundReason = "MomoPay Refund Transaction";
            transactionDetails.RefundSource = (int)TransactionSource.MomoPay;
        }

        /// <summary>
        /// Inserts a successful CubeRefund transaction marked IsRefund for the given merchant and
        /// terminal, and returns the object with its new ID and the MomoPay mobile number as
        /// CardNo. Test environments date it in the bank's time zone through GetDateTimeZone, and
        /// other environments use server local time.
        /// </summary>
        private Transaction StoreTransaction(Merchant merchant, Terminal terminal, long amountTxn, int currencyCode, string merchantReference, int hostRefID)
        {
            DateTime dateTime = Resources.PBL_App_GlobalResources.EnvironmentName == EnvironmentName.Test.ToString()
                ? GetDateTimeZone(bankId: merchant.BankId)
                : DateTime.Now;

            long transactionId = 0;
            Transaction newDBTransaction = null;
            // The insert, the account lookup and the channel fetch share one ReadCommitted scope,
            // so an exception from any of them leaves the scope without Complete and the ambient
            // transaction rolls back.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, new TransactionOptions
            {
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            }))
            {
                #region insert data to transactions
                newDBTransaction = new Transaction();
                newDBTransaction.Date = dateTime;
                newDBTransaction.Amount = Convert.ToDecimal(amountTxn);
                newDBTransaction.MerchantId = merchant.MerchantId;
                newDBTransaction.MerchantRefId = merchant.MerchantRefId;
                newDBTransaction.TerminalId = terminal.TerminalId;
                newDBTransaction.TerminalNodeId = terminal.NodeId;
                newDBTransaction.CurrencyId = (short)currencyCode;
                newDBTransaction.ResponseCode = Convert.ToInt32(MiGSConstants.SuccessActionCode);
                newDBTransaction.TxnTypeId = (int)PBLTransactionTypes.CubeRefund;
                newDBTransaction.MerchantName = merchant.MerchantName;
                newDBTransaction.AggregatorId = merchant.AggregatorId;
                newDBTransaction.IsRefund = true;
                newDBTransaction.HostRefId = hostRefID;
                newDBTransaction.URN = merchantReference;
                transactionId = TransactionDBHelper.SaveTransaction(newDBTransaction);
                // The id returned by SaveTransaction is copied back so that StoreAMSTransaction
                // can reference the new row.
                newDBTransaction.ID = transactionId;
                #endregion
                // CardNo is set after the save, so it is on the returned object; the
                // null-conditional gives null when no MomoPay account is found.
                newDBTransaction.CardNo = MomoPayAccountDbHelper.GetMomoPayAccount(merchant.MomoPayAccountId.GetValueOrDefault())?.MomoPayMobileNumber;


                #region Check information request
                FetchMerchantChannel fetchMerchantChannel = new FetchMerchantChannel();
                // The result is not read, so this call affects the outcome only by throwing, which
                // rolls back the insert.
                FetchMerchantChannelRes resMerchant = fetchMerchantChannel.ExecuteOperation
                                   (new FetchMerchantChannelReq()
                                   {
                                       Merchant = merchant
                                   });

                #endregion

                // Must stay the last step in the using block, because leaving the block without
                // Complete discards the insert.
                scope.Complete();
            }
            return newDBTransaction;

        }

        /// <summary>
        /// Updates shadow balances for the stored refund with zero MDR: first
        /// ShadowBalanceCheckLimit, then ShadowBalanceSuccess with the same values plus
        /// IsSetNetAmount.
        /// </summary>
        private void StoreAMSTransaction(Merchant merchant, Terminal terminal, Transaction transaction, long amount, decimal netAmount)
        {
            // A missing or unparsable NotAllowedForPts value for the bank leaves the flag false.
            Boolean.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.NotAllowedForPts, merchant.BankId), out var notAllowedForPts);
            if (notAllowedForPts)
            {
                // Drops the fractional part of the net amount, e.g. 125.75 becomes 125, while the
                // transaction amount stays unchanged.
                netAmount = Math.Floor(netAmount);
            }
            #region start shadow balance
            // The limit check runs before the success update on the same ValidateShadowBalance
            // instance; both calls build identical requests except for IsSetNetAmount.
            ValidateShadowBalance validateShadowBalanceBfr = new ValidateShadowBalance();
            validateShadowBalanceBfr.ShadowBalanceCheckLimit(new ValidateShadowBalanceReq
            {
                CurrencyId = (int?)transaction.CurrencyId,
                CurrentMerchant = merchant,
                MDRValue = (decimal)0,
                TxnAmount = amount.ToString(),
                NetAmount = netAmount,
                TerminalId = terminal.TerminalId.ToString(),
                Transaction = transaction,
                TrxnId = transaction.ID,
                TxnTypeId = (int)PBLTransactionTypes.CubeRefund,
            }, false, false);

            validateShadowBalanceBfr.ShadowBalanceSuccess(new ValidateShadowBalanceReq
            {
                CurrencyId = (int?)transaction.CurrencyId,
                CurrentMerchant = merchant,
                MDRValue = (decimal)0,
                TxnAmount = amount.ToString(),
                NetAmount = netAmount,
                TerminalId = terminal.TerminalId.ToString(),
                Transaction = transaction,
                TrxnId = transaction.ID,
                TxnTypeId = (int)PBLTransactionTypes.CubeRefund,
                IsSetNetAmount = true
            }, false);

            #endregion
        }
    }
}
