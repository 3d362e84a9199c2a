/*
 * Keeps a merchant's shadow balance in step with card transactions and writes the matching AMS
 * records. ShadowBalanceCheckLimit runs before a transaction. It checks limits through
 * UpdateShadowBalance for the merchant, and then for its aggregator when the merchant is settled
 * by the aggregator. ShadowBalanceFail and ShadowBalanceSuccess run after the outcome is known,
 * and they mostly hand the work to Hangfire jobs (FailBalance, SuccessBalance, SuccessAggBalance,
 * StoreAggAms) or to an unawaited task (StoreAMS). The request's IsShadowUpdated flag links the
 * phases: the check sets it on its result, and the fail path only reverses when it is true. All
 * three entry points skip balance work for the message types that CheckTxnTypeForShadowBalance
 * filters out.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Message.BalanceManagement;
using Common.Message.Framework.core;
using Framework.Manager;
using Hangfire;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Framework.Core
{
    /// <summary>
    /// T and R only constrain the request and response types; every method builds its response with
    /// new R(), so any R used here needs a usable parameterless constructor.
    /// </summary>
    public class ValidateShadowBalance<T, R> : PBLOperationBase<T, R>
       where T : ValidateShadowBalanceReq, new()
       where R : ValidateShadowBalanceRes, new()
    {
        public override R ExecuteOperation(T requestParameter)
        {
            return default(R);
        }

        /// <summary>
        /// Undoes an earlier shadow update by queueing background reversals, in the same
        /// merchant-then-aggregator order and under the same settled-by-aggregator condition that
        /// ShadowBalanceCheckLimit used. It returns at once with a default result, because the
        /// reversal itself happens later in FailBalance. Filtered message types report success
        /// without any change.
        /// </summary>
        public ValidateShadowBalanceRes ShadowBalanceFail(ValidateShadowBalanceReq requestParameter)
        {
            R result = new R();

            if (!CheckTxnTypeForShadowBalance(requestParameter))
            {
                result.Success = true;
                return result;
            }

            if (requestParameter.IsShadowUpdated)
            {
                // MerchantRefId is widened to decimal only to fit UpdateShadowBalanceFail's
                // signature; FailBalance casts it back to int.
                UpdateShadowBalanceFail(requestParameter, (decimal)requestParameter.CurrentMerchant.MerchantRefId);

                if (requestParameter.CurrentMerchant.AggregatorId.HasValue
                    && requestParameter.CurrentMerchant.IsSettledByAggregator)
                {
                    UpdateShadowBalanceFail(requestParameter, (decimal)requestParameter.CurrentMerchant.AggregatorId);
                }

                // Clearing the flag on the caller's request means a second call with the same
                // object does not queue a second reversal.
                requestParameter.IsShadowUpdated = false;
            }
            return result;
        }

        public void UpdateShadowBalanceFail(ValidateShadowBalanceReq requestParameter, decimal merchantRefId)
        {
            // Hangfire stores the call and its arguments and runs FailBalance later on a worker,
            // so this returns before the balance changes. The job works on a deserialized copy of
            // the request, so nothing it changes reaches the caller, and its errors surface only
            // in Hangfire.
            BackgroundJob.Enqueue(() => this.FailBalance(requestParameter, merchantRefId));
        }

        public void FailBalance(ValidateShadowBalanceReq requestParameter, decimal merchantRefId)
        {
            try
            {
                // The lookup uses type 0 when TxnTypeId is null; the result decides both the
                // refund fee handling and the action sent below.
                var txnType = CacheManager.Instance.TransactionTypesList.FirstOrDefault(x => x.TransactionTypeId == requestParameter.TxnTypeId.GetValueOrDefault());

                // Total = amount + tip + fee, with an empty string read as 0; for example "100",
                // "" and "5" give 105. Text that is not a number throws here and goes to the catch
                // below.
                decimal txnAmount = System.Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.TxnAmount) ? "0"
                     : requestParameter.TxnAmount) + System.Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.TipAmount) ? "0"
                     : requestParameter.TipAmount) + System.Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.FeeAmount) ? "0"
                     : requestParameter.FeeAmount);

                // Refunds also move the acquirer fee, which is computed from TxnAmount alone. With
                // a total of 105, a fee of -3 gives 108 and a fee of 2 gives 107. A null fee
                // leaves the total at 105.
                if (txnType.IsRefund)
                {
                    var amsService = new AMSService();
                    var fees = amsService.GetAcquirerFees(System.Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.TxnAmount) ? "0"
                     : requestParameter.TxnAmount), requestParameter.CurrentMerchant.MerchantRefId, requestParameter.CurrentMerchant.BankId, requestParameter.TxnTypeId.Value, requestParameter.CurrencyId);

                    txnAmount += fees != null && fees < 0 ? (fees.Value * -1) : fees.GetValueOrDefault();
                    // if processing refund then balance should be decreased by fees
                    // convert it to positive value to add when decreasing
                }

                BalanceManagement balanceManagement = new BalanceManagement();
                // The same request serves merchant and aggregator reversals, because only
                // MerchantRefId comes from the argument; BankId and terminal always come from the
                // current merchant.
                balanceManagement.ExecuteOperation(new ShadowBalanceReq()
                {
                    MethodId = (int)OperationIds.UpdateBalance, //decrease shadow balance
                    TrxnAction = txnType.IsRefund ? (int)ProcessingCode.Transaction.Refund
                                                : (int)ProcessingCode.Transaction.Purchase,
                    TrxnAmount = txnAmount,
                    MerchantRefId = (int)merchantRefId,
                    TerminalId = requestParameter.TerminalId,
                    TransactionType = requestParameter.TxnTypeId.GetValueOrDefault(),
                    CurrencyId = requestParameter.CurrencyId,
                    BankId = requestParameter.CurrentMerchant.BankId
                });
            }
            catch (Exception ex)
            {
                // Logs, then rethrows so that Hangfire records the job as failed instead of
                // completed.
                LogManager.LogException(ex, 0);
                throw ex;
            }
        }

        /// <summary>
        /// Runs the limit check and shadow update for the merchant, then for the aggregator when
        /// the merchant passed and is settled by it. The result starts as a copy of the merchant
        /// outcome. When the aggregator step fails, the merchant's update is reversed in the
        /// background and the aggregator's outcome replaces the result. A request without
        /// CurrentMerchant gets back a new R with nothing set.
        /// </summary>
        public ValidateShadowBalanceRes ShadowBalanceCheckLimit(ValidateShadowBalanceReq requestParameter, bool excludeBalanceLimit = false, bool withoutBalanceUpdate = false)
        {
            R result = new R();

            if (!CheckTxnTypeForShadowBalance(requestParameter))
            {
                result.Success = true;
                return result;
            }

            if (requestParameter.CurrentMerchant != null)
            {
                var updateShadowResult = UpdateShadowBalance(requestParameter, requestParameter.CurrentMerchant.MerchantRefId, excludeBalanceLimit, withoutBalanceUpdate);
                result.ErrorMessage = updateShadowResult.ErrorMessage;
                result.TransactionLimitStatus = updateShadowResult.TransactionLimitStatus;
                result.Exception = updateShadowResult.Exception;
                result.IsShadowUpdated = updateShadowResult.IsShadowUpdated;
                result.Success = updateShadowResult.Success;

                // The aggregator step runs only after the merchant succeeded, so a merchant
                // failure never touches the aggregator balance.
                if (requestParameter.CurrentMerchant.AggregatorId.HasValue
                    && updateShadowResult.Success
                    && requestParameter.CurrentMerchant.IsSettledByAggregator)
                {
                    // The aggregator is always checked with excludeBalanceLimit set to true,
                    // whatever the caller passed; withoutBalanceUpdate is passed through
                    // unchanged.
                    var updateAggShadowResult = UpdateShadowBalance(requestParameter,
                                                                    requestParameter.CurrentMerchant.AggregatorId.GetValueOrDefault(),
                                                                    true,
                                                                    withoutBalanceUpdate);
                    if (!updateAggShadowResult.Success)
                    {
                        // Only the merchant is reversed, since the failed aggregator step reports
                        // no update; IsShadowUpdated is taken from that failed result, so a later
                        // ShadowBalanceFail on the returned state does not reverse again.
                        UpdateShadowBalanceFail(requestParameter, requestParameter.CurrentMerchant.MerchantRefId);
                        result.ErrorMessage = updateAggShadowResult.ErrorMessage;
                        result.Exception = updateAggShadowResult.Exception;
                        result.IsShadowUpdated = updateAggShadowResult.IsShadowUpdated;
                        result.Success = updateAggShadowResult.Success;
                        result.TransactionLimitStatus = updateAggShadowResult.TransactionLimitStatus;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Asks BalanceManagement to check limits for one merchant id, and to update the shadow
        /// balance too unless withoutBalanceUpdate is set. It then turns a rejected status into an
        /// error message. Success and IsShadowUpdated are set only when the call is valid and no
        /// message was chosen.
        /// </summary>
        private ValidateShadowBalanceRes UpdateShadowBalance(ValidateShadowBalanceReq requestParameter, int merchantRefId, bool excludeBalanceLimit = false, bool withoutBalanceUpdate = false)
        {
            R result = new R();

            decimal txnAmount = System.Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.TxnAmount) ? "0"
                                : requestParameter.TxnAmount) + System.Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.TipAmount) ? "0"
                                : requestParameter.TipAmount) + System.Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.FeeAmount) ? "0"
                                : requestParameter.FeeAmount);

            var txnType = CacheManager.Instance.TransactionTypesList.FirstOrDefault(x => x.TransactionTypeId == requestParameter.TxnTypeId.GetValueOrDefault());

            if (txnType.IsRefund)
            {
                var amsService = new AMSService();
                var fees = amsService.GetAcquirerFees(System.Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.TxnAmount) ? "0"
                 : requestParameter.TxnAmount), requestParameter.CurrentMerchant.MerchantRefId, requestParameter.CurrentMerchant.BankId, requestParameter.TxnTypeId.Value, requestParameter.CurrencyId);
                txnAmount += fees != null && fees < 0 ? (fees.Value * -1) : fees.GetValueOrDefault();
                // if processing refund then balance should be decreased by fees
                // convert it to positive value to add when decreasing
            }

            BalanceManagement balanceManagement = new BalanceManagement();
            // OriginalTrxnAmount and ExcludeBalanceLimit go to BalanceManagement unchanged; the
            // amount already includes tip, fee and, for refunds, the acquirer fee.
            var updateShadowResult = balanceManagement.ExecuteOperation(new ShadowBalanceReq()
            {
                MethodId = withoutBalanceUpdate ? (int)OperationIds.ValidateShadowBalanceAndCheckLimit : (int)OperationIds.ValidateShadowBalanceAndUpdateBalance, //check shadow balance limit and update balance
                TrxnAmount = txnAmount,
                TrxnAction = txnType.IsRefund ? (int)ProcessingCode.Transaction.Refund
                                                : (int)ProcessingCode.Transaction.Purchase,
                MerchantRefId = merchantRefId,
                TerminalId = requestParameter.TerminalId,
                TransactionType = requestParameter.TxnTypeId.GetValueOrDefault(),
                ExcludeBalanceLimit = excludeBalanceLimit,
                OriginalTrxnAmount = requestParameter.OriginalTxnAmount,
                CurrencyId = requestParameter.CurrencyId,
                BankId = requestParameter.CurrentMerchant.BankId
            });

            // Any rejected refund is reported as insufficient funds whatever its status; only
            // purchases get the status-specific messages below.
            if (!updateShadowResult.IsValid)
            {
                result.TransactionLimitStatus = updateShadowResult.TransactionLimitStatus;
                if (txnType.IsRefund)
                {
                    result.ErrorMessage = MwServerConstants.InsufficientFunds;
                }
                else
                {
                    // If a rejected purchase has a status that matches none of these branches,
                    // ErrorMessage stays empty, and the check below still leaves the result
                    // unsuccessful because IsValid is false.
                    if (updateShadowResult.TransactionLimitStatus == (int)RemainingBalanceValidation.MerchantMaximumBalanceLimitWouldExceed)
                    {
                        result.ErrorMessage = MwServerConstants.MerchantMaxBalanceLimitExceeded;
                    }
                    else if (updateShadowResult.TransactionLimitStatus == (int)OperationResults.MinTransactionLimit)
                    {
                        result.ErrorMessage = MwServerConstants.MinTransactionLimit;
                    }
                    else if (updateShadowResult.TransactionLimitStatus == (int)OperationResults.MaxTransactionLimit)
                    {
                        result.ErrorMessage = MwServerConstants.MaxTransactionLimit;
                    }
                    else if (updateShadowResult.TransactionLimitStatus == (int)OperationResults.ReachedMaxCountTransactionDaily)
                    {
                        result.ErrorMessage = MwServerConstants.ReachedMaxCountTransactionDaily;
                    }
                    else if (updateShadowResult.TransactionLimitStatus == (int)OperationResults.ReachedMaxAmountTransactionDaily)
                    {
                        result.ErrorMessage = MwServerConstants.ReachedMaxAmountTransactionDaily;
                    }
                    else if (updateShadowResult.TransactionLimitStatus == (int)OperationResults.ReachedMaxAmountTransactionMonthly)
                    {
                        result.ErrorMessage = MwServerConstants.ReachedMaxAmountTransactionMonthly;
                    }
                    else if (updateShadowResult.TransactionLimitStatus == (int)OperationResults.ReachedMaxBalanceAggTransactionMonthly)
                    {
                        result.ErrorMessage = MwServerConstants.ReachedMaxBalanceAgg;
                    }
                    else if (updateShadowResult.TransactionLimitStatus == (int)OperationResults.ReachedMaxAmountM2MTransactionDaily)
                    {
                        result.ErrorMessage = MwServerConstants.ReachedMaxAmountM2MTransactionDaily;
                    }
                    else if (updateShadowResult.TransactionLimitStatus == (int)OperationResults.ReachedMaxAmountM2MTransactionMonthly)
                    {
                        result.ErrorMessage = MwServerConstants.ReachedMaxAmountM2MTransactionMonthly;
                    }
                    else if (updateShadowResult.TransactionLimitStatus == (int)OperationResults.ReachedMaxAmountATMCashOutTransactionDaily)
                    {
                        result.ErrorMessage = MwServerConstants.ReachedMaxAmountATMCashOutTransactionDaily;
                    }
                    else if (updateShadowResult.TransactionLimitStatus == (int)OperationResults.ReachedMaxAmountATMCashOutTransactionMonthly)
                    {
                        result.ErrorMessage = MwServerConstants.ReachedMaxAmountATMCashOutTransactionMonthly;
                    }
                }
            }

            // Both conditions are needed; a valid call alone never marks the result, so the flags
            // default to unset on any rejection.
            if (updateShadowResult.IsValid && string.IsNullOrEmpty(result.ErrorMessage))
            {
                result.IsShadowUpdated = true;
                result.Success = true;
            }

            return result;
        }

        /// <summary>
        /// Confirms a completed transaction. It computes the total and transaction type now and
        /// queues SuccessBalance to post them. For types other than the three cash-out kinds, it
        /// also starts StoreAMS and queues the aggregator jobs. The method returns before any of
        /// this work finishes.
        /// </summary>
        public ValidateShadowBalanceRes ShadowBalanceSuccess(T requestParameter, bool excludeBalanceLimit = false)
        {
            R result = new R();

            if (!CheckTxnTypeForShadowBalance(requestParameter))
            {
                result.Success = true;
                return result;
            }

            // The same total as elsewhere (amount + tip + fee, empty as 0); refund acquirer fees
            // are added later inside SuccessBalance, not here.
            var txnAmount = System.Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.TxnAmount) ? "0"
                                : requestParameter.TxnAmount) + System.Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.TipAmount) ? "0"
                                : requestParameter.TipAmount) + System.Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.FeeAmount) ? "0"
                                : requestParameter.FeeAmount);

            var txnType = CacheManager.Instance.TransactionTypesList.FirstOrDefault(x => x.TransactionTypeId == requestParameter.TxnTypeId.GetValueOrDefault());

            // txnType and txnAmount are serialized with the job, so the job uses the values
            // computed at this moment, not a later cache lookup.
            BackgroundJob.Enqueue(() => this.SuccessBalance(requestParameter, txnAmount, txnType, excludeBalanceLimit));

            // Cash-out, mobile-money cash-out and agent cash-out only get the balance job; they
            // skip both the AMS record and all aggregator handling.
            if (
                requestParameter.TxnTypeId.GetValueOrDefault() != (int)TxnTypeConstants.CashOut
                && requestParameter.TxnTypeId.GetValueOrDefault() != (int)TxnTypeConstants.CashOutMM
                && requestParameter.TxnTypeId.GetValueOrDefault() != (int)TxnTypeConstants.CashOutAgent)
            {
                // The task is not awaited, so a failure in StoreAMS is never seen by this caller.
                // The lambda reads the request's fields when the task runs, not when it is
                // created. A null NetAmount is sent as 0.
                Task.Run(() => StoreAMS(requestParameter.TrxnId,
                              requestParameter.CurrentMerchant,
                              requestParameter.TxnTypeId,
                              requestParameter.TerminalId,
                              requestParameter.FeeAmount,
                              requestParameter.TipAmount,
                              requestParameter.TxnAmount,
                              requestParameter.Transaction.CurrencyId,
                              requestParameter.IsSetNetAmount,
                              requestParameter.NetAmount.GetValueOrDefault(),
                              requestParameter.MomoPayOrderTotalDeliveryAmount,
                              requestParameter.MomoPayCommissionAmount));

                // Aggregator handling runs whenever an aggregator id is set, even when the
                // merchant is not settled by it; SuccessAggBalance picks its branch from
                // IsSettledByAggregator.
                if (requestParameter.CurrentMerchant.AggregatorId.HasValue)
                {
                    #region for AggregatorAMS

                    var aggTxnTypeId = requestParameter.TxnTypeId.GetValueOrDefault();

                    Merchant aggregatorMerchant = null;

                    // The aggregator merchant is loaded synchronously here so that both queued
                    // jobs receive it as an argument instead of loading it themselves.
                    aggregatorMerchant = MerchantDBHelper.GetMerchant((long)requestParameter.CurrentMerchant.AggregatorId, true);

                    BackgroundJob.Enqueue(() => this.SuccessAggBalance(requestParameter, txnAmount, txnType, aggTxnTypeId, aggregatorMerchant));

                    if (requestParameter.CurrentMerchant.IsSettledByAggregator)
                    {
                        // Only settled merchants get this aggregator AMS record; for unsettled
                        // ones, SuccessAggBalance writes its own commission AMS record instead.
                        BackgroundJob.Enqueue(() => this.StoreAggAms(requestParameter, aggTxnTypeId, aggregatorMerchant));
                    }

                    #endregion
                }
            }

            // The result is returned with IsShadowUpdated cleared, whether or not any background
            // work was queued.
            result.IsShadowUpdated = false;

            return result;
        }

        /// <summary>
        /// Posts the aggregator's share of a successful transaction. The commission is the
        /// aggregator's MDR minus the merchant's MDR. When the merchant is not settled by the
        /// aggregator, the commission becomes a new type 998 transaction with its own shadow check
        /// and AMS record. Otherwise a net settlement amount is computed. Both paths end with an
        /// UpdateBalance on the aggregator id.
        /// </summary>
        public void SuccessAggBalance(T requestParameter, decimal txnAmount, TransactionTypes txnType, int aggTxnTypeId, Merchant aggregatorMerchant)
        {
            int sign = -1;
            try
            {
                decimal? originalAmount = 0;
                long originalTrxnId = 0;
                AMSReq amsReq;
                AMSService service = new AMSService();
                BalanceManagement balanceManagement = new BalanceManagement();

                // MDR for this transaction under the aggregator; if either MDR value is null, the
                // commission below is null.
                var merchantMDR = service.GetMDRValue(requestParameter.TrxnId, requestParameter.CurrentMerchant.AggregatorId);
                decimal? commission = merchantMDR - requestParameter.MDRValue;

                // Type 29 always ends with a positive commission: -4 and 4 both give 4. Other
                // types flip the sign: 4 gives -4 and -4 gives 4. originalAmount takes the same
                // value in both cases.
                if (txnType.TransactionTypeId == 29)
                {
                    originalAmount = commission = commission > 0 ? commission : commission * sign;
                }
                else
                {
                    originalAmount = commission = commission * sign;
                }

                if (!requestParameter.CurrentMerchant.IsSettledByAggregator)
                {
                    // In this branch the posted amount becomes the commission itself, with a null
                    // commission read as 0, and the type becomes 998 for both the lookup and the
                    // request below.
                    txnAmount = commission.GetValueOrDefault();
                    aggTxnTypeId = 998; //MDR
                    // The new transaction's id becomes TrxnId in the final balance update; in the
                    // settled branch it stays 0.
                    originalTrxnId = StoreTransaction(requestParameter.Transaction, aggregatorMerchant, commission);

                    // Because CurrentMerchant is the aggregator, ShadowBalanceCheckLimit checks
                    // the aggregator's own balance. The aggregator record's own aggregator
                    // settings then decide whether one further level is touched.
                    ValidateShadowBalanceReq validateShadowBalanceReq = new ValidateShadowBalanceReq
                    {
                        CurrentMerchant = aggregatorMerchant,
                        TxnAmount = txnAmount.ToString(),
                        TerminalId = requestParameter.TerminalId.ToString(),
                        TxnTypeId = aggTxnTypeId,
                        CurrencyId = requestParameter.Transaction.CurrencyId != null ? (int?)requestParameter.Transaction.CurrencyId : null
                    };
                    //ShadowBalanceCheckLimit have to be before StoreAMS because of we need UpdateShadowBalance operation.
                    //balances of aggregators will be decreased for commission then
                    ShadowBalanceCheckLimit(validateShadowBalanceReq, excludeBalanceLimit: true, withoutBalanceUpdate: false);

                    // Convert.ToInt64 rounds the decimal commission half to even, so 2.5 becomes
                    // 2; a null commission becomes 0.
                    amsReq = new AMSReq()
                    {
                        OriginalTrxnId = originalTrxnId,
                        Merchant = aggregatorMerchant,
                        TransactionTypeId = aggTxnTypeId,
                        TerminalID = requestParameter.TerminalId,
                        AmountTrxn = Convert.ToInt64(commission),
                        MDRCalcValue = 0, // will not be updated
                        CurrencyID = requestParameter.Transaction.CurrencyId != null ? (int?)requestParameter.Transaction.CurrencyId : null
                    };

                    service.ExecuteOperation(amsReq);
                }
                else
                {
                    // In the settled branch, txnAmount stays the full total and originalAmount
                    // keeps the sign-adjusted commission. The commission is replaced by the net
                    // settlement, which CalcNetSettlement computes from amount, tip, fee, acquirer
                    // fee, the aggregator MDR and the bank id.
                    var txnNetAmount = TransactionManager.CalcNetSettlement(requestParameter.TxnTypeId.GetValueOrDefault(),
                                                                System.Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.TxnAmount) ? "0"
                                                                : requestParameter.TxnAmount),
                                                                System.Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.TipAmount) ? "0"
                                                                : requestParameter.TipAmount),
                                                                System.Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.FeeAmount) ? "0"
                                                                : requestParameter.FeeAmount),
                                                                service.GetAcquirerFees(System.Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.TxnAmount) ? "0"
                                                                : requestParameter.TxnAmount), requestParameter.CurrentMerchant.MerchantRefId, requestParameter.CurrentMerchant.BankId, requestParameter.TxnTypeId.GetValueOrDefault(),
                                                                requestParameter.Transaction.CurrencyId != null ? (int?)requestParameter.Transaction.CurrencyId : null),
                                                                merchantMDR,
                                                                requestParameter.CurrentMerchant.BankId.GetValueOrDefault());

                    // Update Net settlement Amount = commission
                    commission = txnNetAmount;
                }

                // The type is looked up again because aggTxnTypeId may now be 998; it decides
                // whether the aggregator update is sent as a refund or a purchase.
                var txnType2 = CacheManager.Instance.TransactionTypesList.FirstOrDefault(x => x.TransactionTypeId == aggTxnTypeId);
                // Credits the aggregator id with txnAmount and the commission as net amount; the
                // returned response is not inspected.
                var shadowBalanceRes = balanceManagement.ExecuteOperation(new ShadowBalanceReq()
                {
                    MethodId = (int)OperationIds.UpdateBalance,
                    TrxnAction = txnType2.IsRefund ? (int)ProcessingCode.Transaction.Refund : (int)ProcessingCode.Transaction.Purchase,
                    TrxnId = originalTrxnId,
                    TrxnAmount = txnAmount,
                    MerchantRefId = requestParameter.CurrentMerchant.AggregatorId.Value,
                    TrxnNetAmount = commission,
                    TerminalId = requestParameter.TerminalId,
                    TransactionType = aggTxnTypeId,
                    OriginalTrxnAmount = originalAmount,
                    CurrencyId = requestParameter.CurrencyId,
                    BankId = requestParameter.CurrentMerchant.BankId
                });

            }
            catch (Exception ex)
            {
                // Logs, then rethrows so the Hangfire job is recorded as failed.
                LogManager.LogException(ex, 0);
                throw ex;
            }
        }

        /// <summary>
        /// Writes the aggregator's AMS record for a settled merchant, through AggregatorAMSService,
        /// using the full transaction amount. Convert.ToInt64 on the amount text turns null into 0
        /// but throws on decimal text such as "10.5". Any error is logged and rethrown to Hangfire.
        /// </summary>
        public void StoreAggAms(T requestParameter, int aggTxnTypeId, Merchant aggregatorMerchant)
        {
            try
            {
                var feeAmount = requestParameter.FeeAmount;
                var tipAmount = requestParameter.TipAmount;
                AggregatorAMSService service = new AggregatorAMSService();
                var amsReq = new AMSReq()
                {
                    OriginalTrxnId = requestParameter.TrxnId,
                    Merchant = aggregatorMerchant,
                    TransactionTypeId = aggTxnTypeId,
                    TerminalID = requestParameter.TerminalId,
                    FeeAmount = feeAmount,
                    TipAmount = tipAmount,
                    AmountTrxn = Convert.ToInt64(requestParameter.TxnAmount),
                    MDRCalcValue = 0,
                    CurrencyID = requestParameter.Transaction.CurrencyId != null ? (int?)requestParameter.Transaction.CurrencyId : null
                };

                service.ExecuteOperation(amsReq);
            }
            catch (Exception ex)
            {

                LogManager.LogException(ex, 0);
                throw ex;
            }
        }

        /// <summary>
        /// Builds and executes the merchant's AMS record from values passed in one by one.
        /// long.Parse throws on a null amount or on decimal text, and such errors end in the
        /// unobserved task started by ShadowBalanceSuccess.
        /// </summary>
        public void StoreAMS(long trxnId,
                                Merchant currentMerchant,
                                int? txnTypeId,
                                string terminalId,
                                string feeAmount,
                                string tipAmount,
                                string txnAmount,
                                int? currencyId,
                                bool isSetNetAmount,
                                decimal? txnNetAmount = null,
                                decimal momoPayOrderTotalDeliveryAmount = 0,
                                decimal momoPayCommissionAmount = 0)
        {
            try
            {
                AMSService service = new AMSService();

                var amsReq = new AMSReq()
                {
                    OriginalTrxnId = trxnId,
                    Merchant = currentMerchant,
                    TransactionTypeId = txnTypeId.GetValueOrDefault(),
                    TerminalID = terminalId,
                    FeeAmount = feeAmount,
                    TipAmount = tipAmount,
                    AmountTrxn = long.Parse(txnAmount),
                    CurrencyID = currencyId,
                    AMSTransactionNetAmount = txnNetAmount,
                    IsSetNetAmount = isSetNetAmount,
                    MomoPayOrderTotalDeliveryAmount = momoPayOrderTotalDeliveryAmount,
                    MomoPayCommissionAmount = momoPayCommissionAmount
                };

                service.ExecuteOperation(amsReq);
            }
            catch (Exception ex)
            {

                // Logs before rethrowing, since the rethrow only reaches the task that
                // ShadowBalanceSuccess never awaits.
                LogManager.LogException(ex, 0);
                throw ex;
            }
        }

        /// <summary>
        /// Hangfire job that posts the final merchant balance, adding the absolute acquirer fee for
        /// refunds in the same way as FailBalance. Unlike the check and fail paths, it takes
        /// currency from the request's Transaction and sends TrxnId and NetAmount.
        /// </summary>
        public void SuccessBalance(ValidateShadowBalanceReq requestParameter, decimal txnAmount, TransactionTypes txnType, bool excludeBalanceLimit)
        {
            try
            {
                BalanceManagement balanceManagement = new BalanceManagement();

                if (txnType.IsRefund)
                {
                    var amsService = new AMSService();
                    // For refunds, a missing TxnTypeId throws here through .Value, and the
                    // exception is logged and rethrown below.
                    var fees = amsService.GetAcquirerFees(System.Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.TxnAmount) ? "0"
                     : requestParameter.TxnAmount), requestParameter.CurrentMerchant.MerchantRefId, requestParameter.CurrentMerchant.BankId, requestParameter.TxnTypeId.Value,
                     requestParameter.Transaction.CurrencyId != null ? (int?)requestParameter.Transaction.CurrencyId : null);
                    txnAmount += fees != null && fees < 0 ? (fees.Value * -1) : fees.GetValueOrDefault();
                    // if processing refund then balance should be decreased by fees
                    // convert it to positive value to add when decreasing
                }
                ShadowBalanceReq shadowBalanceReq = new ShadowBalanceReq()
                {
                    MethodId = (int)OperationIds.UpdateBalance, //update balance
                    TrxnAction = txnType.IsRefund ? (int)ProcessingCode.Transaction.Refund
                                                : (int)ProcessingCode.Transaction.Purchase,
                    TrxnId = requestParameter.TrxnId,
                    TrxnAmount = txnAmount,
                    MerchantRefId = requestParameter.CurrentMerchant.MerchantRefId,
                    TrxnNetAmount = requestParameter.NetAmount.GetValueOrDefault(),
                    TerminalId = requestParameter.TerminalId,
                    TransactionType = requestParameter.TxnTypeId.GetValueOrDefault(),
                    ExcludeBalanceLimit = excludeBalanceLimit,
                    CurrencyId = requestParameter.Transaction.CurrencyId != null ? (int?)requestParameter.Transaction.CurrencyId : null,
                    BankId = requestParameter.CurrentMerchant.BankId,
                };

                // A null TxnTypeId compares unequal to both constants, so OriginalTrxnAmount is
                // only sent for the two bill-payment types.
                if (requestParameter.TxnTypeId == (int)TxnTypeConstants.POSBillPayment ||
                    requestParameter.TxnTypeId == (int)TxnTypeConstants.BP_GETPUB)
                {
                    shadowBalanceReq.OriginalTrxnAmount = requestParameter.OriginalTxnAmount;
                }

                balanceManagement.ExecuteOperation(shadowBalanceReq);
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex, 0);
                throw ex;
            }
        }

        /// <summary>
        /// Returns false only for the three listed message type ids; a null, empty or whitespace id
        /// counts as a transaction that needs shadow balance handling. Callers treat false as
        /// success and touch no balance.
        /// </summary>
        private bool CheckTxnTypeForShadowBalance(ValidateShadowBalanceReq requestParameter)
        {
            if (!string.IsNullOrWhiteSpace(requestParameter.MessageTypeID) && (requestParameter.MessageTypeID == MessageTypeConstants.MT0500
                    || requestParameter.MessageTypeID == MessageTypeConstants.MT0800 || requestParameter.MessageTypeID == MessageTypeConstants.MT0320))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Saves a commission transaction for the aggregator, built from the original transaction's
        /// fields, and returns the id it was stored under.
        /// </summary>
        private long StoreTransaction(Transaction originalTransaction, Merchant aggregatorMerchant, decimal? amount)
        {
            long transactionId = 0;
            Transaction transaction = originalTransaction;
            transaction.TxnTypeId = 998;
            transaction.Amount = amount;
            // This reads the original ID before ID is set to -1 below, so the two assignments must
            // stay in this order.
            transaction.OriginalTxnId = originalTransaction.ID;
            transaction.AggregatorId = null;
            transaction.MerchantRefId = aggregatorMerchant.MerchantRefId;
            transaction.MerchantId = aggregatorMerchant.MerchantId;
            transaction.ID = -1;

            // TerminalId still holds the original terminal here, so this finds the merchant's
            // terminal, whose type selects the aggregator terminal.
            var terminal = TerminalDBHelper.GetTerminalByTerminalId(transaction.TerminalId);
            // The first aggregator terminal of the same type is used; if none exists, the
            // transaction keeps the original terminal's node and id.
            var aggregatorNewTerminal = TerminalDBHelper.GetAllTerminalsByMerchantRefId(transaction.MerchantRefId.Value).Where(s => s.TerminalTypeId == terminal.TerminalTypeId).FirstOrDefault();
            if (aggregatorNewTerminal != null)
            {
                transaction.TerminalNodeId = aggregatorNewTerminal.NodeId;
                transaction.TerminalId = aggregatorNewTerminal.TerminalId;
            }

            // The branch always comes from the original terminal's node, even when an aggregator
            // terminal was chosen above.
            var terMerDetails = TerminalMerchantDBHelper.GetTerminalMerchantByNodeId(terminal.NodeId).FirstOrDefault();
            if (terMerDetails != null) transaction.MerchantBranchId = terMerDetails.MerchantBranchId;

            transactionId = TransactionDBHelper.SaveTransaction(transaction);

            return transactionId;
        }
    }
}
