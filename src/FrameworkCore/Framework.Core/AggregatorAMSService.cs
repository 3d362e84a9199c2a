/*
 * Records a merchant's account transactions and keeps that merchant's running balance in step with
 * them. ExecuteOperation first sets the bank id and a per-bank flag on the instance, and the
 * private helpers read that flag when they sign MDR amounts, so those helpers must only run after
 * it. ExecuteAggregatorAMS then loads any stored AggAMSTransaction for the original transaction id
 * and stores or recomputes a row, or adds a separate withdrawal row. It then writes an encrypted
 * audit entry and applies a signed amount to the merchant's AMSBalance. UpdateMaxBalanceLimit is a
 * separate entry point that changes only a merchant's balance ceiling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PBL.Adapters;
using Common.Message.Framework.core;
using Common.DbPropertyLayer;
using Framework.Definitions;
using Common.Constants;
using Framework.Manager;

namespace Framework.Core
{
    /// <summary>
    /// Fixes the request and response types to the base AMSReq and AMSRes.
    /// </summary>
    public class AggregatorAMSService : AggregatorAMSService<AMSReq, AMSRes>
    {
    }

    /// <summary>
    /// The new() constraint on R is what lets ExecuteOperation create the response object itself.
    /// </summary>
    public class AggregatorAMSService<T, R> : PBLOperationBase<T, R>
        where T : AMSReq, new()
        where R : AMSRes, new()
    {
        /// <summary>
        /// Holds the current request's bank id; ExecuteOperation sets it again on every call.
        /// </summary>
        private long? BankId { get; set;}

        /// <summary>
        /// Read by StoreAMSTransactionInDB and ExecuteAggregatorAMS to decide the sign of MDR on
        /// refunds, so it must be set before either of them runs.
        /// </summary>
        private bool EnableBankTakeMDRWithRefund { get; set; }

        public override R ExecuteOperation(T requestParameter)
        {
            R response = new R();

            BankId = requestParameter.Merchant.BankId;
            // Only the text "true", in any letter case, turns the flag on. For example "True"
            // gives true, while "yes" or "1" give false.
            EnableBankTakeMDRWithRefund = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.TakeMDRWithRefund, this.BankId)
                .ToUpper()
                .Equals("TRUE");

            ExecuteAggregatorAMS(requestParameter);

            // Success is set only when nothing was thrown, because ExecuteAggregatorAMS logs and
            // rethrows every exception.
            response.Success = SuccessEnum.Success;

            return response;
        }

        private void ExecuteAggregatorAMS(T requestParameter)
        {
            try
            {
                // Returns null when no row has been stored yet for the original transaction id.
                AggAMSTransaction _AMSTxn = PBL.DBHelper.AggAMSTransactionsDBHelper.GetAggAMSTransactionByTxnId(requestParameter.OriginalTrxnId);

                bool isSettledTxn = _AMSTxn != null && _AMSTxn.IsSettled;
                var existingAMSTxn = _AMSTxn;

                ///not settled yet and update received
                if (!isSettledTxn && requestParameter.IsUpdate && !requestParameter.IsWithdrawalTransaction)
                {
                    _AMSTxn = StoreAMSTransactionInDB(requestParameter);
                }
                ///transaction not stored yet
                else if (_AMSTxn == null && !requestParameter.IsWithdrawalTransaction)
                {
                    _AMSTxn = StoreAMSTransactionInDB(requestParameter);
                }
                ///Settled withdrawal transaction with refund
                else if (isSettledTxn && requestParameter.IsWithdrawal && !requestParameter.IsWithdrawalTransaction)
                {
                    _AMSTxn = StoreAMSTransactionInDB(requestParameter);
                }
                ///withdrawal transaction
                if (requestParameter.IsWithdrawalTransaction)
                {
                    // Runs on its own, outside the chain above, and always adds a new withdrawal
                    // row for withdrawal transactions.
                    _AMSTxn = StoreAMSTransactionInDBWithdrawal(requestParameter);
                }

                // Runs on every call, even when no row was stored. Audit failures are caught
                // inside the method and never stop the balance update below.
                StoreAMSTransactionAuditInDB(requestParameter, _AMSTxn);

                int merchantRefID = requestParameter.Merchant.MerchantRefId;
                //if requestParameter.OriginalMerchantRefId is not null use it
                if (requestParameter.OriginalMerchantRefId != null)
                {
                    // A supplied OriginalMerchantRefId replaces the merchant's own id, so the
                    // balance of the original merchant is the one changed.
                    merchantRefID = (int)requestParameter.OriginalMerchantRefId;
                }
                AMSBalance amsBalance = PBL.DBHelper.AMSBalanceDBHelper.GetMerchantAMSBalance(merchantRefID);
                if (amsBalance == null)
                {
                    // When the merchant has no balance yet, the work starts from a new record with
                    // AMSBalanceId 0 and a zero balance and limit.
                    amsBalance = new AMSBalance()
                    {
                        AMSBalanceId = 0,
                        MerchantRefID = merchantRefID,
                        Balance = 0,
                        MaxBalanceLimit = 0,
                        LastUpdateDate = DateTime.Now
                    };
                }

                ///Update in balance with difference when amount updated
                if (requestParameter.IsUpdate && !isSettledTxn && _AMSTxn != null
                    && (long)requestParameter.AMSTransactionNetAmount.Value != (long)_AMSTxn.NetAmount)
                {
                    // Both amounts are cut to whole numbers before they are compared. For example,
                    // a recomputed NetAmount of 9800 and a request amount of 10000 give -200,
                    // which is added to the balance. AMSTransactionNetAmount must be set here, or
                    // .Value throws.
                    decimal updateDiffAmt = _AMSTxn.NetAmount - Convert.ToInt64(requestParameter.AMSTransactionNetAmount);
                    if (updateDiffAmt != 0)
                    {
                        amsBalance.AMSBalanceId = UpdateAMSBalance(amsBalance, Convert.ToInt64(updateDiffAmt));
                    }
                }
                ///Update in balance when settled
                if ((!requestParameter.IsUpdate && _AMSTxn != existingAMSTxn) || requestParameter.IsWithdrawalTransaction)
                {
                    decimal amsTxnNetAmount = _AMSTxn.NetAmount;
                    if (requestParameter.IsWithdrawalTransaction)
                    {
                        // A withdrawal moves the balance by the withdrawal row's NetAmount, the
                        // request amount as supplied, and then returns without any MDR or fee
                        // work.
                        amsBalance.AMSBalanceId = UpdateAMSBalance(amsBalance, Convert.ToInt64(amsTxnNetAmount));
                        return;
                    }
                    // The amounts are read from the AMSTransactions record, not from the
                    // aggregator row. A missing record makes the property reads below throw.
                    AMSTransactions amsTxn = PBL.DBHelper.AMSTransactionsDBHelper.GetAMSTransactionByTxnId(requestParameter.OriginalTrxnId);
                    // IsUpdate is always false at this point, because the update case never enters
                    // this block and withdrawals have already returned, so GetMDRValue only reads
                    // here and saves nothing.
                    var MDRValue = this.GetMDRValue(requestParameter.OriginalTrxnId, requestParameter.IsUpdate, merchantRefID) ?? 0;
                    //Do not charge MDR to merchant and bank wallet on refund
                    if (!this.EnableBankTakeMDRWithRefund && amsTxn.CRDRType == 0)
                        MDRValue = MDRValue > 0 ? MDRValue : - MDRValue;
                    else
                        MDRValue =  MDRValue > 0 ? - MDRValue : MDRValue;
                    // For example, Amount 10000, Tips 0, MDR -150, AcqFees -50 and ConvFees 0 give
                    // 9800. Convert.ToInt64 then rounds any fraction to the nearest whole number,
                    // with ties going to the even one.
                    amsTxnNetAmount = amsTxn.Amount + amsTxn.Tips + MDRValue + amsTxn.AcqFees + amsTxn.ConvFees;
                    amsBalance.AMSBalanceId = UpdateAMSBalance(amsBalance, Convert.ToInt64(amsTxnNetAmount));
                }
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex);
                // A bare throw rethrows the exception with its original stack trace after it has
                // been logged.
                throw;
            }
        }

        private AggAMSTransaction StoreAMSTransactionInDB(T requestParameter)
        {
            try
            {
                AggAMSTransaction _AMSTxn = new AggAMSTransaction();

                // On update the stored row is reloaded and only recomputed below. The insert
                // fields set in the else branch are not touched.
                if (requestParameter.IsUpdate)
                {
                    _AMSTxn = PBL.DBHelper.AggAMSTransactionsDBHelper.GetAggAMSTransactionByTxnId(requestParameter.OriginalTrxnId);
                }
                else
                {
                    // The transaction type must be in the cached list. If it is not,
                    // FirstOrDefault returns null and reading IsRefund throws.
                    TransactionTypes trxnType = CacheManager.Instance.TransactionTypesList.Where(x =>
                           x.TransactionTypeId == requestParameter.TransactionTypeId).FirstOrDefault();
                    _AMSTxn.MerchantRefID = requestParameter.Merchant.MerchantRefId;
                    _AMSTxn.TxnId = requestParameter.OriginalTrxnId;
                    _AMSTxn.TransactionTypeId = requestParameter.TransactionTypeId;
                    _AMSTxn.CreateDateTime = GetDateTimeZone(merchantId: null,
                                     requestParameter.Merchant.BankId);
                    _AMSTxn.CRDRType = trxnType.IsRefund ? 0 : 1;
                    // Refunds are stored as negative amounts. For example, a refund of 5000 is
                    // stored as -5000, while a sale of 5000 stays 5000.
                    _AMSTxn.Amount = _AMSTxn.CRDRType == 1 ? requestParameter.AmountTrxn : requestParameter.AmountTrxn * (-1);
                    // Blank tip or fee text counts as 0. Any other text is parsed with
                    // Convert.ToDecimal, which uses the current culture.
                    _AMSTxn.Tips = !string.IsNullOrWhiteSpace(requestParameter.TipAmount) ? Convert.ToDecimal(requestParameter.TipAmount) : 0;
                    _AMSTxn.ConvFees = !string.IsNullOrWhiteSpace(requestParameter.FeeAmount) ? Convert.ToDecimal(requestParameter.FeeAmount) : 0;
                    _AMSTxn.ConsumerAmount = _AMSTxn.Amount + _AMSTxn.Tips + _AMSTxn.ConvFees;
                }
                if (requestParameter.IsWithdrawal)
                {
                    // This only ever sets IsWithdrawal to true; a false request leaves any stored
                    // value as it is.
                    _AMSTxn.IsWithdrawal = requestParameter.IsWithdrawal;
                }
                _AMSTxn.UpdateDateTime = GetDateTimeZone(merchantId: null,
                                    requestParameter.Merchant.BankId);

                // A settled row keeps its amounts. Only its update time, and possibly its
                // withdrawal mark, change before it is saved again.
                if (!_AMSTxn.IsSettled)
                {
                    // A supplied MDR value is used as is, but made zero or negative, only for
                    // transaction type 998. AcqFees is not touched in this branch.
                    if (requestParameter.MDRCalcValue != null &&  requestParameter.TransactionTypeId == 998)
                    {
                        decimal mdrValue = requestParameter.MDRCalcValue.GetValueOrDefault();
                        _AMSTxn.MDRCalcValue = mdrValue > 0 ? mdrValue * -1 : mdrValue;
                    }
                    else
                    {
                        // No aggregator id is passed here. On an update this call also saves an
                        // MDR snapshot for the transaction.
                        _AMSTxn.MDRCalcValue = GetMDRValue(requestParameter.OriginalTrxnId, requestParameter.IsUpdate).GetValueOrDefault();
                        _AMSTxn.AcqFees = GetAcquirerFees(requestParameter.AmountTrxn,
                            requestParameter.Merchant.MerchantRefId, requestParameter.Merchant.BankId.GetValueOrDefault(),_AMSTxn.TransactionTypeId, requestParameter.CurrencyID).GetValueOrDefault() * -1;

                        //Do not charge MDR to merchant and bank wallet on refund
                        if (!this.EnableBankTakeMDRWithRefund && _AMSTxn.CRDRType == 0)
                        {
                            _AMSTxn.MDRCalcValue = _AMSTxn.MDRCalcValue > 0 ? _AMSTxn.MDRCalcValue : -(_AMSTxn.MDRCalcValue);
                            // AcqFees comes out zero or negative in both branches; only the sign
                            // of MDR depends on the flag and on CRDRType.
                            _AMSTxn.AcqFees = _AMSTxn.AcqFees > 0 ? -(_AMSTxn.AcqFees) : _AMSTxn.AcqFees;
                        }
                        else
                        {
                            _AMSTxn.MDRCalcValue = _AMSTxn.MDRCalcValue > 0 ? -(_AMSTxn.MDRCalcValue) : _AMSTxn.MDRCalcValue;
                            _AMSTxn.AcqFees = _AMSTxn.AcqFees > 0 ? -(_AMSTxn.AcqFees) : _AMSTxn.AcqFees;
                        }

                        // ConsumerAmount is refreshed only for rows not saved yet, so an updated
                        // row keeps the value it was stored with.
                        if (_AMSTxn.AMSTransactionId <= 0)
                        {
                            _AMSTxn.ConsumerAmount = _AMSTxn.Amount + _AMSTxn.Tips + _AMSTxn.ConvFees;
                        }
                    }

                    // For example, Amount -5000 on a refund with MDR +100, AcqFees -20, Tips 0 and
                    // ConvFees 0 gives -4920.
                    _AMSTxn.NetAmount = _AMSTxn.Amount + _AMSTxn.Tips + _AMSTxn.MDRCalcValue + _AMSTxn.AcqFees + _AMSTxn.ConvFees;
                    _AMSTxn.IsSettled = requestParameter.IsUpdate;
                }

                // The returned id is written back so that the audit entry and the caller refer to
                // the saved row.
                _AMSTxn.AMSTransactionId = PBL.DBHelper.AggAMSTransactionsDBHelper.SaveAggAMSTransaction(_AMSTxn);

                return _AMSTxn;
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex);
                throw;
            }
        }
        /// <summary>
        /// Every call adds a new settled debit row with TxnId 0, stamped with the last second of
        /// the settlement date, which is one day later minus one second.
        /// </summary>
        private AggAMSTransaction StoreAMSTransactionInDBWithdrawal(T requestParameter)
        {
            try
            {
                AggAMSTransaction _AMSTxn = new AggAMSTransaction();
                _AMSTxn.IsSettled = true;
                _AMSTxn.CRDRType = 0;
                _AMSTxn.UpdateDateTime = GetDateTimeZone(merchantId: null,
                                    requestParameter.Merchant.BankId);
                _AMSTxn.CreateDateTime = requestParameter.SettlementDate.GetValueOrDefault().AddDays(1).AddSeconds(-1);
                // Amount and NetAmount both take the request amount with the sign it was given,
                // and no MDR or fees are applied.
                _AMSTxn.Amount = requestParameter.AMSTransactionNetAmount.GetValueOrDefault();
                _AMSTxn.NetAmount = requestParameter.AMSTransactionNetAmount.GetValueOrDefault();
                _AMSTxn.TxnId = 0;
                _AMSTxn.MerchantRefID = requestParameter.Merchant.MerchantRefId;
                _AMSTxn.IsWithdrawal = true;
                _AMSTxn.TransactionTypeId = requestParameter.Merchant.IsSVAAccount ? 1000 : 999;
                _AMSTxn.AMSTransactionId = PBL.DBHelper.AggAMSTransactionsDBHelper.SaveAggAMSTransaction(_AMSTxn);
                return _AMSTxn;
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex);
                throw;
            }
        }
        private long UpdateAMSBalance(AMSBalance amsBalance, long trxnNetAmount)
        {
            amsBalance.LastUpdateDate = DateTime.Now;
            // Passes the signed change to SaveAMSBalance. Callers write the returned id back onto
            // their in-memory record.
            return PBL.DBHelper.AMSBalanceDBHelper.SaveAMSBalance(amsBalance, trxnNetAmount);
        }

        /// <summary>
        /// The result is 0 when no MDR information is found, so although the return type is
        /// nullable it is never null.
        /// </summary>
        public decimal? GetMDRValue(long txnId, bool isUpdate, int? AggregatorId = null)
        {
            decimal? mdrValue = 0;
            TransactionMDRInformation _MDRInfo = PBL.DBHelper.TransactionDBHelper.GetTransactionMDRInformation(txnId, AggregatorId);
            if (_MDRInfo != null)
            {
                mdrValue = _MDRInfo.MDRCalculateValue;
            }
            if (isUpdate)
            {
                // On update the MDR information must exist, because SaveTransactionMDR reads its
                // fields without a null check.
                SaveTransactionMDR(_MDRInfo, txnId);
            }
            return mdrValue.GetValueOrDefault();
        }

        private void SaveTransactionMDR(TransactionMDRInformation _MDRInfo, long transactionId)
        {
            AggTransactionMDR _transMDR = new AggTransactionMDR();

            _transMDR.TransactionId = transactionId;
            _transMDR.MDRValue = _MDRInfo.MDRValue;
            _transMDR.MDRCalculationMethod = _MDRInfo.MDRCalculationMethod;
            _transMDR.CalculatedValue = _MDRInfo.MDRCalculateValue;
            
            // Information tied to a template also copies its BIN, date and amount ranges and
            // TahweelScheme. Otherwise only the limits and the flat value are copied.
            if (_MDRInfo.MerchantMDRExpTemplateId != null)
            {
                _transMDR.BinFrom = _MDRInfo.BinFrom;
                _transMDR.BinTo = _MDRInfo.BinTo;
                _transMDR.DateFrom = _MDRInfo.DateFrom;
                _transMDR.DateTo = _MDRInfo.DateTo;
                _transMDR.AmountFrom = _MDRInfo.AmountFrom;
                _transMDR.AmountTo = _MDRInfo.AmountTo;
                _transMDR.MaxMDRLimits = _MDRInfo.MaxMDRLimits;
                _transMDR.MinMDRLimits = _MDRInfo.MinMDRLimits;
                _transMDR.MDRFlat = _MDRInfo.MDRFlat;
                _transMDR.TahweelScheme = _MDRInfo.TahweelScheme;
            }
            else
            {
                _transMDR.MaxMDRLimits = _MDRInfo.MaxMDRLimits;
                _transMDR.MinMDRLimits = _MDRInfo.MinMDRLimits;
                _transMDR.MDRFlat = _MDRInfo.MDRFlat;
            }

            _transMDR.AcqFees = _MDRInfo.AcqFees;
            PBL.DBHelper.AggTransactionMDRHelper.SaveTransactionMDR(_transMDR);
        }

        public decimal? GetAcquirerFees(decimal trxnAmount, int merchantRefId, long? bankId, int transactionType, int? currencyID)
        {
            int currencyFraction = CurrencyManagement.GetDecimalFraction(currencyID);
            if (!bankId.HasValue)
            {
                Merchant merchant = PBL.DBHelper.MerchantDBHelper.GetMerchant((long)merchantRefId, false);
                if (merchant != null)
                {
                    bankId = merchant.BankId;
                }
            }
            // A merchant that is not found leaves bankId null, and 0 is passed on.
            return TransactionManager.GetAcquirerFees(trxnAmount, bankId.GetValueOrDefault(), transactionType, currencyFraction);
        }

        private void StoreAMSTransactionAuditInDB(T requestParameter, AggAMSTransaction amsTrxn)
        {
            try
            {
                // The message is filled from the AMSConstants template and then encrypted. Any
                // failure, including a null transaction-type lookup or a null amsTrxn, goes to the
                // catch block.
                AMSTransactionsAudit _AMSTxnAudit = new AMSTransactionsAudit()
                {
                    AMSTxnID = amsTrxn.AMSTransactionId,
                    CreateDateTime = DateTime.Now,
                    AuditMessage = PBL.Security.RC5DataEncryption.
                    EncryptData(string.Format(AMSConstants.AMSTransactionAuditMessage,
                    amsTrxn.TxnId, requestParameter.IsUpdate ? "Update" : "Insert",
                    amsTrxn.AMSTransactionId, requestParameter.TerminalID,
                    requestParameter.Merchant.MerchantId,
                    requestParameter.Merchant.IsSVAAccount ? "SVA" : "BACC",
                    CacheManager.Instance.TransactionTypesList.Where(x =>
                        x.TransactionTypeId == requestParameter.TransactionTypeId).FirstOrDefault().DisplayName,
                    amsTrxn.Amount, amsTrxn.MDRCalcValue, amsTrxn.ConvFees, amsTrxn.AcqFees, amsTrxn.NetAmount, amsTrxn.MerchantRefID)),
                    TrxnId = requestParameter.OriginalTrxnId
                };
                PBL.DBHelper.AMSTransactionsAuditDBHelper.SaveAMSTransactionAudit(_AMSTxnAudit);
            }
            catch (Exception ex)
            {
                // The fallback entry has no AMSTxnID. The exception is logged and not rethrown,
                // but if this save fails too, that exception still reaches the caller.
                AMSTransactionsAudit _AMSTxnAudit = new AMSTransactionsAudit()
                {
                    CreateDateTime = DateTime.Now,
                    AuditMessage = PBL.Security.RC5DataEncryption.EncryptData("Exception while inserting AMS Transaction for TransactionId: " + requestParameter.OriginalTrxnId.ToString()),
                    TrxnId = requestParameter.OriginalTrxnId
                };
                PBL.DBHelper.AMSTransactionsAuditDBHelper.SaveAMSTransactionAudit(_AMSTxnAudit);

                LogManager.LogException(ex);
            }

        }

        public void UpdateMaxBalanceLimit(long? merchantRefId, decimal? maxBalanceLimit)
        {
            // The merchant must exist and have a BankId, because both are dereferenced without
            // checks.
            Merchant merchant = PBL.DBHelper.MerchantDBHelper.GetMerchant(merchantRefId.GetValueOrDefault(), false);

            int currencyFraction = CurrencyManagement.GetDecimalFraction(Convert.ToInt32(SysConfigurationManager.GetDefaultCurrency(merchant.BankId.Value).ParamValue));

            AMSBalance _amsBalance = PBL.DBHelper.AMSBalanceDBHelper.GetMerchantAMSBalance(merchantRefId.GetValueOrDefault());
            decimal oldMaxBalanceLimit = 0;
            if (_amsBalance == null)
            {
                _amsBalance = new AMSBalance()
                {
                    AMSBalanceId = 0,
                    MerchantRefID = Convert.ToInt32(merchantRefId),
                    Balance = 0,
                    LastUpdateDate = DateTime.Now,
                    MaxBalanceLimit = PBL.Utilities.AmountConverter.ConvertToPiaster(maxBalanceLimit.GetValueOrDefault(), currencyFraction)
                };
            }
            else
            {
                oldMaxBalanceLimit = _amsBalance.MaxBalanceLimit.GetValueOrDefault();
                // A fresh object keeps the stored id and balance, so only the limit and the update
                // time change.
                _amsBalance = new AMSBalance()
                {
                    AMSBalanceId = _amsBalance.AMSBalanceId,
                    MerchantRefID = Convert.ToInt32(merchantRefId),
                    Balance = _amsBalance.Balance,
                    LastUpdateDate = DateTime.Now,
                    MaxBalanceLimit = PBL.Utilities.AmountConverter.ConvertToPiaster(maxBalanceLimit.GetValueOrDefault(), currencyFraction)

                };
            }

            // A change of 0 saves the new limit without moving the balance.
            long balanceId = PBL.DBHelper.AMSBalanceDBHelper.SaveAMSBalance(_amsBalance, 0);

        }
    }
}
