/*
 * Posts a merchant's transaction to a ledger row and moves the merchant's stored balance.
 * ExecuteOperation reads the bank's take-MDR-with-refund setting into shared properties, then
 * ExecuteAMS decides whether to write a ledger row, writes a transaction audit, changes the
 * balance by the row's net amount or a correction, and writes a balance audit.
 * StoreAMSTransactionInDB builds the signed parts of the row (amount, tips, fees, MDR, acquirer
 * fee): non-refund rows are positive and refund rows negative. BankId and
 * EnableBankTakeMDRWithRefund are set per request and read by later private steps, so
 * ExecuteOperation must run first. Public helpers look up MDR and acquirer fees and set a
 * merchant's maximum balance limit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using Common.Constants;
using Common.Message.Framework.core;
using PBL.Operations;
using Common.Message;
using Common.DbPropertyLayer;
using PBL.Utilities;
using Framework.Definitions;
using Framework.Manager;
using Framework.Interfaces;
using PBL.DBHelper;
using PBL.Security;

namespace Framework.Core
{
    /// <summary>
    /// Generic over request and response types constrained to AMSReq and AMSRes, so each can be
    /// created with new().
    /// </summary>
    public class AMSService<T, R> : PBLOperationBase<T, R>
        where T : AMSReq, new()
        where R : AMSRes, new()
    {
        /// <summary>
        /// Bank of the request's merchant, set in ExecuteOperation; the MoMo Pay branch uses it to
        /// look up a bank commission merchant.
        /// </summary>
        private long? BankId { get; set; }
        /// <summary>
        /// Chooses the MDR sign rule used both when a row is built and when an aggregator's net is
        /// recomputed.
        /// </summary>
        private bool EnableBankTakeMDRWithRefund { get; set; }

        public override R ExecuteOperation(T requestParameter)
        {
            R response = new R();
            BankId = requestParameter.Merchant.BankId;
            // The value is upper-cased before the comparison, so "true", "True" and "TRUE" all
            // enable the setting and any other value disables it.
            EnableBankTakeMDRWithRefund = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.TakeMDRWithRefund, BankId).ToUpper().Equals("TRUE");
            ExecuteAMS(requestParameter);
            // Success is returned only when ExecuteAMS completes; its exceptions are rethrown, so
            // a failure reaches the caller instead of a response.
            response.Success = Framework.Definitions.SuccessEnum.Success;
            return response;
        }

        private void ExecuteAMS(T requestParameter)
        {
            try
            {
                // Existing ledger row for the original transaction, or null; its settled flag and
                // its identity decide which branch below writes a row.
                var amsTransaction = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(requestParameter.OriginalTrxnId);
                bool IsAMSTransactionSettled = amsTransaction != null && amsTransaction.IsSettled;
                // Kept as the row as it was before any write: StoreAMSTransactionInDB returns a
                // new or re-read object, so a reference comparison later tells whether a row was
                // written.
                var existingAMSTransaction = amsTransaction;

                // Non-withdrawal requests write a row in three cases: an update of a row that is
                // not settled, a first insert when no row exists, and a withdrawal flag on a
                // settled row. In any other case the existing row is kept as it is.
                if (!IsAMSTransactionSettled && requestParameter.IsUpdate && !requestParameter.IsWithdrawalTransaction)
                {
                    amsTransaction = StoreAMSTransactionInDB(requestParameter);
                }
                else if (amsTransaction == null && !requestParameter.IsWithdrawalTransaction)
                {
                    amsTransaction = StoreAMSTransactionInDB(requestParameter);
                }
                else if (IsAMSTransactionSettled && requestParameter.IsWithdrawal && !requestParameter.IsWithdrawalTransaction)
                {
                    amsTransaction = StoreAMSTransactionInDB(requestParameter);
                }
                // A withdrawal transaction always gets its own new settled row, which replaces
                // whatever row the checks above picked.
                if (requestParameter.IsWithdrawalTransaction)
                {
                    amsTransaction = StoreAMSTransactionInDBWithdrawal(requestParameter);
                }

                // The audit step catches and logs its own errors, so a failed audit does not stop
                // the balance update.
                StoreAMSTransactionAuditInDB(requestParameter, amsTransaction);

                var amsBalance = AMSBalanceDBHelper.GetMerchantAMSBalance(requestParameter.Merchant.MerchantRefId);
                // A merchant with no balance row starts from zero with id 0; AMSBalanceId is later
                // replaced by the id returned from UpdateAMSBalance.
                if (amsBalance == null)
                    amsBalance = new AMSBalance
                    {
                        AMSBalanceId = 0,
                        MerchantRefID = requestParameter.Merchant.MerchantRefId,
                        Balance = 0,
                        LastUpdateDate = DateTime.Now,
                        MaxBalanceLimit = decimal.Zero
                    };

                // Read before any change so the balance audit can show both the old and the new
                // balance.
                var merchantOldBalance = amsBalance.Balance;

                // For an update of a row that was not settled, the balance moves only when the
                // requested net differs from the re-saved row's net, with both truncated to long;
                // a net supplied through IsSetNetAmount makes them equal, so nothing moves.
                if (requestParameter.IsUpdate && !IsAMSTransactionSettled && amsTransaction != null && (long)requestParameter.AMSTransactionNetAmount.Value != (long)amsTransaction.NetAmount)
                {
                    // Stored net minus requested net. Example: stored 1000 and requested 900 give
                    // a change of 100, which is passed to SaveAMSBalance.
                    var netChangeAmount = amsTransaction.NetAmount - Convert.ToInt64(requestParameter.AMSTransactionNetAmount);
                    if (netChangeAmount != decimal.Zero)
                    {
                        amsBalance.AMSBalanceId = UpdateAMSBalance(amsBalance, Convert.ToInt64(netChangeAmount));
                    }
                }

                // A fresh insert that is not an update adds the row's net amount, and so does a
                // withdrawal. A non-update request that left an existing row untouched adds
                // nothing, so repeating it does not change the balance.
                if ((!requestParameter.IsUpdate && amsTransaction != existingAMSTransaction) || requestParameter.IsWithdrawalTransaction)
                {
                    decimal netAmountTrxn = amsTransaction.NetAmount;
                    // For aggregator merchants the net is rebuilt from the row's parts, using an
                    // MDR looked up without an aggregator id, in place of the stored NetAmount.
                    if (requestParameter.Merchant.AggregatorId != null)
                    {
                        var mdrValue = GetMDRValue(requestParameter.OriginalTrxnId, null) ?? 0;

                        // Same sign rule as in StoreAMSTransactionInDB. Example: an MDR of 5 or -5
                        // becomes 5 in the first branch and -5 in the second.
                        if ((!EnableBankTakeMDRWithRefund && amsTransaction.CRDRType == decimal.Zero) || requestParameter.TransactionTypeId == 29)
                            mdrValue = mdrValue > 0 ? mdrValue : mdrValue * -1; // mdr must be takenn always
                        else
                            mdrValue = mdrValue > 0 ? mdrValue * -1 : mdrValue; // mdr must be reversed when the refund transactions

                        // Amount, Tips and ConvFees already carry the row's sign, and AcqFees was
                        // forced to zero or below when the row was built.
                        netAmountTrxn = (amsTransaction.Amount + amsTransaction.Tips + mdrValue + amsTransaction.AcqFees + amsTransaction.ConvFees);
                    }

                    // Convert.ToInt64 rounds the decimal net to the nearest whole minor unit, with
                    // ties going to the even value, before it reaches the balance.
                    amsBalance.AMSBalanceId = UpdateAMSBalance(amsBalance, Convert.ToInt64(netAmountTrxn));
                }

                // Runs on every path, including when the balance did not change.
                StoreAMSBalanceAudit(amsBalance.AMSBalanceId, amsTransaction, requestParameter, Convert.ToString(merchantOldBalance));
            }
            catch (Exception ex)
            {
                // Writes a failure audit tied to the original transaction, then logs and rethrows.
                AMSTransactionsAudit amsAudit = new AMSTransactionsAudit
                {
                    CreateDateTime = DateTime.Now,
                    AuditMessage = RC5DataEncryption.EncryptData("Excption during execution for TransactionId: " + requestParameter.OriginalTrxnId.ToString()),
                    TrxnId = requestParameter.OriginalTrxnId
                };
                AMSTransactionsAuditDBHelper.SaveAMSTransactionAudit(amsAudit);
                LogManager.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Builds a new row or re-reads the stored one, then saves it and returns it carrying the
        /// id from the save. Fees, MDR and net are filled in only while the row is unsettled. A
        /// settled row that is re-read is saved again with only its update time and withdrawal flag
        /// changed.
        /// </summary>
        private AMSTransactions StoreAMSTransactionInDB(T requestParameter)
        {
            try
            {
                AMSTransactions amsTransaction = new AMSTransactions();
                // First cached type with the request's type id; its refund flag and id drive the
                // signs below.
                var transactionType = CacheManager.Instance.TransactionTypesList.Where(x => x.TransactionTypeId == requestParameter.TransactionTypeId).FirstOrDefault();

                // Updates start from the stored row, so amount, tips and fees keep their inserted
                // values; only inserts compute them from the request.
                if (requestParameter.IsUpdate)
                {
                    amsTransaction = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(requestParameter.OriginalTrxnId);
                }
                else
                {
                    amsTransaction.MerchantRefID = requestParameter.Merchant.MerchantRefId;
                    amsTransaction.TxnId = requestParameter.OriginalTrxnId;
                    amsTransaction.TransactionTypeId = requestParameter.TransactionTypeId;
                    amsTransaction.CreateDateTime = GetDateTimeZone(null, requestParameter.Merchant.BankId);
                    // Refund types get CRDRType 0 and negated amounts; all other types get 1 and
                    // keep positive amounts.
                    amsTransaction.CRDRType = transactionType.IsRefund ? 0 : 1;

                    // Blank tip and fee strings give 0. Otherwise the value is positive only on a
                    // credit row whose type id is not 7, and negative on refunds and on type 7.
                    // Example: TipAmount "50" on a refund row gives -50.
                    decimal tipAmount = string.IsNullOrWhiteSpace(requestParameter.TipAmount) ? 0 : (amsTransaction.CRDRType == 1 && transactionType.TransactionTypeId != 7) ? Convert.ToDecimal(requestParameter.TipAmount) : Convert.ToDecimal(requestParameter.TipAmount) * -1;
                    decimal convFees = string.IsNullOrWhiteSpace(requestParameter.FeeAmount) ? 0 : (amsTransaction.CRDRType == 1 && transactionType.TransactionTypeId != 7) ? Convert.ToDecimal(requestParameter.FeeAmount) : Convert.ToDecimal(requestParameter.FeeAmount) * -1;

                    amsTransaction.Amount = amsTransaction.CRDRType == 1 ? requestParameter.AmountTrxn : requestParameter.AmountTrxn * -1;
                    amsTransaction.Tips = tipAmount;
                    amsTransaction.ConvFees = convFees;
                    amsTransaction.ConsumerAmount = amsTransaction.Amount + amsTransaction.Tips + amsTransaction.ConvFees;
                }

                // The withdrawal flag is only ever set here and never cleared, so a re-read row
                // keeps a true flag.
                if (requestParameter.IsWithdrawal)
                {
                    amsTransaction.IsWithdrawal = requestParameter.IsWithdrawal;
                }

                amsTransaction.UpdateDateTime = GetDateTimeZone(null, requestParameter.Merchant.BankId);
                // A settled row keeps its stored fees, MDR and net amount.
                if (!amsTransaction.IsSettled)
                {
                    // Computed from the request amount, with a missing fee taken as 0, and negated
                    // so it lowers the net.
                    amsTransaction.AcqFees = (GetAcquirerFees(requestParameter.AmountTrxn, requestParameter.Merchant.MerchantRefId, requestParameter.Merchant.BankId.GetValueOrDefault(), amsTransaction.TransactionTypeId, requestParameter.CurrencyID) ?? 0) * (-1);

                    // Type 14 carries no MDR. Otherwise an MDR on the request wins, then the
                    // looked-up value. The aggregator id is passed only for merchants settled by
                    // their aggregator.
                    if (requestParameter.TransactionTypeId == 14)
                        amsTransaction.MDRCalcValue = 0;
                    else
                        amsTransaction.MDRCalcValue = requestParameter.MDRCalcValue ?? GetMDRValue(requestParameter.OriginalTrxnId, requestParameter.Merchant.IsSettledByAggregator ? requestParameter.Merchant.AggregatorId : (int?)null) ?? 0;

                    // Both branches force AcqFees to zero or below; they differ only in the MDR
                    // sign.
                    if ((!EnableBankTakeMDRWithRefund && amsTransaction.CRDRType == decimal.Zero) || requestParameter.TransactionTypeId == 29)
                    {
                        amsTransaction.MDRCalcValue = amsTransaction.MDRCalcValue > 0 ? amsTransaction.MDRCalcValue : amsTransaction.MDRCalcValue * -1;     // mdr must be taken always. if mdr is positive or negative then make it negative always
                        amsTransaction.AcqFees = amsTransaction.AcqFees > 0 ? amsTransaction.AcqFees * -1 : amsTransaction.AcqFees;  
                    }
                    else
                    {
                        amsTransaction.MDRCalcValue = amsTransaction.MDRCalcValue > 0 ? amsTransaction.MDRCalcValue * -1 : amsTransaction.MDRCalcValue;    // this case handles client requirment. mdr must be reversed when its refund transaction. if mdr is is positive or negative then make it reversed as it is
                        amsTransaction.AcqFees = amsTransaction.AcqFees > 0 ? amsTransaction.AcqFees * -1 : amsTransaction.AcqFees;
                    }

                    // A net amount supplied by the caller skips all the calculation below,
                    // including the ConsumerAmount refresh.
                    if (requestParameter.IsSetNetAmount)
                    {
                        amsTransaction.NetAmount = requestParameter.AMSTransactionNetAmount.GetValueOrDefault();
                    }
                    else
                    {
                        #region Transaction from MOMO Pay
                        
                        // MoMo Pay non-refund sales with an account id use a delivery and
                        // commission formula; every other transaction uses the sum of its parts.
                        if (requestParameter.Merchant.IsMoMoPay && requestParameter.Merchant.MomoPayAccountId.HasValue && !transactionType.IsRefund)
                        {
                            decimal consumerAmount = amsTransaction.Amount - requestParameter.MomoPayOrderTotalDeliveryAmount;
                            decimal momoBalance = amsTransaction.Amount + requestParameter.MomoPayCommissionAmount;
                            // When BankId is null the net amount is left as it was, which is 0 on
                            // a new row.
                            if (BankId.HasValue)
                            {
                                var bankCommissionMerchant = MerchantDBHelper.GetBankCommissionMerchant(BankId.GetValueOrDefault());
                                // Without a bank commission merchant the net reduces to the
                                // commission; with one it reduces to zero. Example: amount 1000,
                                // delivery 100, commission 50 give 1150 - 100 - 900 = 50, or 1150
                                // - 100 - 50 - 900 = 0.
                                if (bankCommissionMerchant == null)
                                    amsTransaction.NetAmount = momoBalance - requestParameter.MomoPayOrderTotalDeliveryAmount - consumerAmount;
                                else
                                    amsTransaction.NetAmount = momoBalance - requestParameter.MomoPayOrderTotalDeliveryAmount - requestParameter.MomoPayCommissionAmount - consumerAmount;
                            }

                            bool notAllowedForPts;
                            // A missing or unparseable setting leaves notAllowedForPts false, so
                            // no rounding happens.
                            bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.NotAllowedForPts, requestParameter.Merchant.BankId), out notAllowedForPts);
                            if (notAllowedForPts)
                            {
                                // Removes fractional minor units: Floor for refunds, Ceiling
                                // otherwise. Example: 12.3 becomes 12 or 13.
                                amsTransaction.NetAmount = transactionType.IsRefund ? Math.Floor(amsTransaction.NetAmount) : Math.Ceiling(amsTransaction.NetAmount);
                            }
                        }
                        else
                        {
                            // Example: sale 1000, tips 0, MDR -20, acquirer fee -5 and fees 10
                            // give 985.
                            amsTransaction.NetAmount = amsTransaction.Amount + amsTransaction.Tips + amsTransaction.MDRCalcValue + amsTransaction.AcqFees + amsTransaction.ConvFees;
                        }

                        #endregion

                        // Only a row not yet saved, with an id of 0 or less, refreshes
                        // ConsumerAmount.
                        if (amsTransaction.AMSTransactionId <= 0)
                        {
                            amsTransaction.ConsumerAmount = amsTransaction.Amount + amsTransaction.Tips + amsTransaction.ConvFees;
                        }
                    }

                    // For type 998, when the row amount differs from the request amount, the
                    // source transaction's amount is overwritten with the row amount.
                    if (requestParameter.TransactionTypeId == 998 && amsTransaction.Amount != requestParameter.AmountTrxn)
                    {
                        UpdateAggTransaction(requestParameter.OriginalTrxnId, amsTransaction.Amount);
                    }

                    // The row is marked settled exactly when the request is an update, so a later
                    // update finds it settled and skips recalculation.
                    amsTransaction.IsSettled = requestParameter.IsUpdate;
                }
                // The id returned by the save is stored on the row, and both audits later
                // reference it.
                amsTransaction.AMSTransactionId = AMSTransactionsDBHelper.SaveAMSTransaction(amsTransaction);

                return amsTransaction;
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Builds a new settled withdrawal row with TxnId 0, using the requested net as both Amount
        /// and NetAmount; no fee or MDR is computed.
        /// </summary>
        private AMSTransactions StoreAMSTransactionInDBWithdrawal(T requestParameter)
        {
            try
            {
                AMSTransactions amsTransaction = new AMSTransactions();
                amsTransaction.IsSettled = true;
                amsTransaction.CRDRType = 0;
                amsTransaction.UpdateDateTime = GetDateTimeZone(null, requestParameter.Merchant.BankId);
                // Dated one second before the day after the settlement date, so a date at midnight
                // gives 23:59:59 of that day; a missing date becomes DateTime.MinValue first.
                amsTransaction.CreateDateTime = requestParameter.SettlementDate.GetValueOrDefault().AddDays(1).AddSeconds(-1);
                amsTransaction.Amount = requestParameter.AMSTransactionNetAmount.GetValueOrDefault();
                amsTransaction.NetAmount = requestParameter.AMSTransactionNetAmount.GetValueOrDefault();
                amsTransaction.TxnId = 0;
                amsTransaction.MerchantRefID = requestParameter.Merchant.MerchantRefId;
                amsTransaction.IsWithdrawal = true;
                // A type id of 0 is replaced on the request itself, so the later audits look up
                // the chosen type: 1000 for SVA or aggregator-settled merchants, 999 otherwise.
                if (requestParameter.TransactionTypeId == 0)
                    requestParameter.TransactionTypeId = requestParameter.Merchant.IsSVAAccount || requestParameter.Merchant.IsSettledByAggregator ? 1000 : 999;
                amsTransaction.TransactionTypeId = requestParameter.TransactionTypeId;

                amsTransaction.AMSTransactionId = AMSTransactionsDBHelper.SaveAMSTransaction(amsTransaction);

                return amsTransaction;
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Writes one transaction audit row. Any error is logged and recorded as a short failure
        /// audit, and nothing is rethrown.
        /// </summary>
        private void StoreAMSTransactionAuditInDB(T requestParameter, AMSTransactions amsTrxn)
        {
            try
            {
                AMSTransactionsAudit amsAudit = new AMSTransactionsAudit
                {
                    AMSTxnID = amsTrxn.AMSTransactionId,
                    CreateDateTime = DateTime.Now,
                    AuditMessage = RC5DataEncryption.EncryptData(string.Format(AMSConstants.AMSTransactionAuditMessage,
                            amsTrxn.TxnId,
                            requestParameter.IsUpdate ? "Update" : "Insert",
                            amsTrxn.AMSTransactionId,
                            requestParameter.TerminalID,
                            requestParameter.Merchant.MerchantId,
                            requestParameter.Merchant.IsSVAAccount ? "SVA" : "BACC",
                            CacheManager.Instance.TransactionTypesList.Where(x => x.TransactionTypeId == requestParameter.TransactionTypeId).FirstOrDefault().DisplayName,
                            amsTrxn.Amount, amsTrxn.MDRCalcValue,
                            amsTrxn.ConvFees, amsTrxn.AcqFees, amsTrxn.NetAmount, amsTrxn.MerchantRefID)),
                    TrxnId = requestParameter.OriginalTrxnId
                };
                AMSTransactionsAuditDBHelper.SaveAMSTransactionAudit(amsAudit);
            }
            catch (Exception ex)
            {
                AMSTransactionsAudit amsAudit = new AMSTransactionsAudit
                {
                    CreateDateTime = DateTime.Now,
                    AuditMessage = RC5DataEncryption.EncryptData("Exception while inserting AMS Transaction for TransactionId: " + requestParameter.OriginalTrxnId.ToString()),
                    TrxnId = requestParameter.OriginalTrxnId
                };
                AMSTransactionsAuditDBHelper.SaveAMSTransactionAudit(amsAudit);
                LogManager.LogException(ex);
            }
        }

        /// <summary>
        /// Sets the update time and passes the signed change to SaveAMSBalance, returning the
        /// balance id it gives back; the in-memory Balance is not changed here.
        /// </summary>
        private long UpdateAMSBalance(AMSBalance amsBalance, long trxnNetAmount)
        {
            amsBalance.LastUpdateDate = DateTime.Now;
            return AMSBalanceDBHelper.SaveAMSBalance(amsBalance, trxnNetAmount);
        }

        /// <summary>
        /// Audit amounts are converted from minor units with the currency's decimal fraction;
        /// errors are only logged.
        /// </summary>
        public void StoreAMSBalanceAudit(long amsBalanceId, AMSTransactions amsTrxn, T requestParameter, string merchantOldBalance)
        {
            try
            {
                var decimalFraction = CurrencyManagement.GetDecimalFraction(requestParameter.CurrencyID);

                // Computed rather than read back: the old balance plus the row's NetAmount rounded
                // to long. Example: old 5000 and net 985 give 5985.
                long merchantNewBalance = Convert.ToInt64(merchantOldBalance) + Convert.ToInt64(amsTrxn.NetAmount);

                AMSBalanceAudit amsBalanceAudit = new AMSBalanceAudit
                {
                    AMSBalanceId = amsBalanceId,
                    CreateDate = DateTime.Now,
                    AuditMessage = RC5DataEncryption.EncryptData(string.Format(AMSConstants.AMSBalanceAuditMessage,
                                amsTrxn.TxnId,
                                requestParameter.IsUpdate ? "Update Net Transaction" : "Insert Transaction",
                                amsTrxn.AMSTransactionId,
                                requestParameter.TerminalID,
                                requestParameter.Merchant.MerchantId,
                                requestParameter.Merchant.IsSVAAccount ? "SVA" : "BACC",
                                CacheManager.Instance.TransactionTypesList.Where(x => x.TransactionTypeId == requestParameter.TransactionTypeId).FirstOrDefault().DisplayName,
                                AmountConverter.ConvertFromPiaster(amsTrxn.Amount, decimalFraction),
                                AmountConverter.ConvertFromPiaster(amsTrxn.MDRCalcValue, decimalFraction),
                                AmountConverter.ConvertFromPiaster(amsTrxn.ConvFees, decimalFraction),
                                AmountConverter.ConvertFromPiaster(amsTrxn.AcqFees, decimalFraction),
                                AmountConverter.ConvertFromPiaster(amsTrxn.NetAmount, decimalFraction),
                                AmountConverter.ConvertFromPiaster(Convert.ToDecimal(merchantOldBalance), decimalFraction),
                                AmountConverter.ConvertFromPiaster(merchantNewBalance, decimalFraction)))
                };
                AMSBalanceAuditDBHelper.SaveAMSBalanceLog(amsBalanceAudit);

            }
            catch (Exception ex)
            {
                LogManager.LogException(ex);
            }
        }

        /// <summary>
        /// Returns 0 for a partial refund while some of the payment, plus its tips, is still
        /// unrefunded. Otherwise it returns the stored MDR for the transaction and optional
        /// aggregator, or 0 when none is stored.
        /// </summary>
        public decimal? GetMDRValue(long txnId, int? AggregatorId = null)
        {
            decimal? MDRCalculateValue = 0;
            var txn = TransactionDBHelper.GetTransaction(txnId);

            if (txn.IsRefund && txn.OriginalTxnId.HasValue)
            {
                // the below mentioned logic is the client's requirement. we are deducting payment mdr for the refund transaction based on cumulative amount of amounts and not the percentage way.
                //For the example Payment amount of 200 and MDR of 1%, and refund amount 100, we must deduct 2 of payment MDR and 1 of refund MDR.

                var paymentTransaction = TransactionDBHelper.GetTransaction(txn.OriginalTxnId.Value);

                // Only a refund smaller than its payment is checked; other refunds go straight to
                // the stored MDR.
                if (paymentTransaction.Amount > txn.Amount)
                {
                    var amountRefundedSoFar = TransactionDBHelper.GetTotalAmountRefundForTransaction(txn.OriginalTxnId.Value);

                    // Example: payment 200 with 100 refunded so far and tips 0 leaves 100 pending,
                    // so 0 is returned.
                    var pendingPaymentRefundAmount = paymentTransaction.Amount - amountRefundedSoFar;

                    var paymentAMS = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(txn.OriginalTxnId.Value);

                    if (paymentAMS != null)
                        pendingPaymentRefundAmount += paymentAMS.Tips;
                    
                    if (pendingPaymentRefundAmount > 0)
                        return MDRCalculateValue;
                }
            }

            var txnMDRInfo = TransactionDBHelper.GetTransactionMDRInformation(txnId, AggregatorId);
            if (txnMDRInfo != null)
            {
                MDRCalculateValue = txnMDRInfo.MDRCalculateValue;
            }

            return MDRCalculateValue.GetValueOrDefault();
        }

        /// <summary>
        /// Takes the bank from the merchant when none is given, then delegates to
        /// TransactionManager with the currency's decimal fraction; a bank that is still unknown is
        /// passed as 0.
        /// </summary>
        public decimal? GetAcquirerFees(decimal trxnAmount, int merchantRefId, long? bankId, int transactionType, int? currencyID)
        {
            var decimalFraction = CurrencyManagement.GetDecimalFraction(currencyID);
            var transactionTypeInfo = CacheManager.Instance.TransactionTypesList.Where(x => x.TransactionTypeId == transactionType).FirstOrDefault();

            if (!bankId.HasValue)
            {
                var merchant = MerchantDBHelper.GetMerchant(merchantRefId, false);
                if (merchant != null)
                {
                    bankId = merchant.BankId;
                }
            }

            return TransactionManager.GetAcquirerFees(trxnAmount, bankId.GetValueOrDefault(), transactionType, decimalFraction);
        }

        /// <summary>
        /// Sets a merchant's maximum balance limit in minor units of the bank's default currency,
        /// keeping any existing balance, saves it with a zero change and writes a limit audit.
        /// </summary>
        public void UpdateMaxBalanceLimit(long? merchantRefId, long? bankId, decimal? maxBalanceLimit)
        {
            // bankId must have a value, since .Value is read; the default currency parameter is
            // parsed as an integer.
            var decimalFraction = CurrencyManagement.GetDecimalFraction(Convert.ToInt32(SysConfigurationManager.GetDefaultCurrency(bankId.Value).ParamValue));
            decimal oldMaxLimit = 0;
            var amsBalance = AMSBalanceDBHelper.GetMerchantAMSBalance(merchantRefId.GetValueOrDefault());
            if (amsBalance == null)
                amsBalance = new AMSBalance
                {
                    AMSBalanceId = 0,
                    MerchantRefID = (int)merchantRefId.GetValueOrDefault(),
                    Balance = 0,
                    LastUpdateDate = DateTime.Now,
                    MaxBalanceLimit = AmountConverter.ConvertToPiaster(maxBalanceLimit.GetValueOrDefault(), decimalFraction)
                };
            else
            {
                // The old limit is kept only for the audit message; the new object copies the id
                // and the balance.
                oldMaxLimit = amsBalance.MaxBalanceLimit.GetValueOrDefault();
                amsBalance = new AMSBalance
                {
                    AMSBalanceId = amsBalance.AMSBalanceId,
                    MerchantRefID = (int)merchantRefId.GetValueOrDefault(),
                    Balance = amsBalance.Balance,
                    LastUpdateDate = DateTime.Now,
                    MaxBalanceLimit = AmountConverter.ConvertToPiaster(maxBalanceLimit.GetValueOrDefault(), decimalFraction)
                };
            }
            // A change of 0 is passed, so only the limit and the update time are saved.
            AMSBalanceDBHelper.SaveAMSBalance(amsBalance, 0);
            try
            {
                AMSBalanceAudit amsBalanceAudit = new AMSBalanceAudit
                {
                    AMSBalanceId = amsBalance.AMSBalanceId,
                    CreateDate = DateTime.Now,
                    AuditMessage = RC5DataEncryption.EncryptData(string.Format(AMSConstants.AMSBalanceLimitAuditMessage,
                                "Update Balance Limit",
                                merchantRefId.GetValueOrDefault().ToString(),
                                oldMaxLimit.ToString(),
                                amsBalance.MaxBalanceLimit
                            ))
                };
                AMSBalanceAuditDBHelper.SaveAMSBalanceLog(amsBalanceAudit);
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex);
            }
        }

        /// <summary>
        /// Loads the source transaction and saves it again with the given amount.
        /// </summary>
        private void UpdateAggTransaction(long txnId, decimal? amount)
        {
            long retValue = 0;

            Transaction objTransaction = TransactionDBHelper.GetTransaction(txnId);
            objTransaction.Amount = amount;
            retValue = TransactionDBHelper.SaveTransaction(objTransaction);
        }
    }
}
